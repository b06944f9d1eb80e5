using System;
using System.Text;
using System.Collections;
using System.Threading;
using RemotingTypes;

namespace TextUtilities
{
	//	An instance of an AreaFlatCounter is used to count flat
	//	length of either source text or individual comparison
	//	results in a very simple way (which is actually very
	//	resource-hungry, but simple and justified in our case).
	//
	//	You should call Add() function a few times with a
	//	constantly-increasing text areas and the result
	//	of your work will then be shown in FlatLength
	//	property which returns the total length of the
	//	flat area, excluding gaps.
	//
	//	Used by Analyzer class below.
	public class AreaFlatCounter
	{
		//	Flat length calculation uses the following algorithm:
		//	Call Add(...) once or a few times with monotonously increasing
		//	values of Begin and End.
		//	Get the final result via FlatLength property.
		//	If you want to tell the difference between text and 
		//	gap, data members MergedAreaBegin and MergedAreaEnd
		//	are accessible explicitly.

		public int MergedAreaBegin = 0;
		/// <summary>
		/// Starting with an empty area (end one below begin) makes FlatLength 0 before any Add, and
		/// lets the first Add with a non-negative Begin open a new area while adding nothing.
		/// </summary>
		public int MergedAreaEnd = -1;
		private int InternalFlatLength = 0;

		/// <summary>
		/// End is inclusive. Begin must not decrease between calls, because it is only compared
		/// with the current area's end. Example: Add(0,4), Add(3,7), Add(10,12) gives areas 0..7
		/// and 10..12, so FlatLength is 8 + 3 = 11.
		/// </summary>
		public void Add ( int Begin, int End )
		{
			// Begin equal to End + 1 also starts a new area; the total is the same as merging,
			// since no gap lies between them.
			if ( Begin > MergedAreaEnd )
			{
				InternalFlatLength += MergedAreaEnd - MergedAreaBegin + 1;
				MergedAreaBegin = Begin;
				MergedAreaEnd = End;
			}
			else
			{
				MergedAreaEnd = Math.Max ( MergedAreaEnd, End );
				return;
			}
		}
		public int FlatLength
		{
			// The open area is not yet in InternalFlatLength, so it is added here on every read.
			get { return InternalFlatLength + MergedAreaEnd - MergedAreaBegin + 1;}
		}
	}
	/// <summary>
	/// Orders areas by StartIndex ascending and, for equal starts, by EndIndex descending, so the
	/// longer of two areas starting together comes first. This gives AreaFlatCounter the
	/// non-decreasing starts it needs.
	/// </summary>
	public class CommonAreaPositionComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			CommonArea Ca = x as CommonArea;
			CommonArea Cb = y as CommonArea;
			int Result = Ca.StartIndex-Cb.StartIndex;
			if (Result==0)
			{
				Result = Cb.EndIndex-Ca.EndIndex;
			}
			return Result;
		}
	}
	public class Analyzer
	{
		public const int	NoiseTreshold	= 0;
		public const int	MaximalRareness	= 1;
		/// <summary>
		/// Returns MaximalRareness for every word; neither argument is read.
		/// </summary>
		public static int GetWordRareness(string sWord, bool bCheckWordForms)
		{
			return MaximalRareness;
		}
		
		public static int GetWordRareness(string sWord)
		{
			return GetWordRareness(sWord, false);
		}
                  
    public static void GetCombinedCoverage(ArrayList CommonAreaSets, out int FullCoverage, out int QuotedCoverage)
    {
      // This function takes ArrayList of CommonArea[] arrays and finds
      // total length of common areas simply using the following
      // algorithm:
      // a) merge all CommonArea[] sets into one (assuming that every set
      //    has the same text length!). Actually it memcopies all data
      //    into single ArrayList object.
      // b) sort new ArrayList using CommonAreaPositionComparer object
      // c) take each item from list one-by-one one and add it to
      //    AreaFlatCounter1
      // d) take each item from list one-by-one one and add it to
      //    AreaFlatCounter2 if Quotation flag is set
      // e) Put calculated FlatLength in FullCoverage and QuotedCoverage
      // f) done
      //
      // Beware! This function was not tested very deeply! Use it,
      // but don't be too much surprised if there is a bug!
      ArrayList Merged = new ArrayList();
      foreach (CommonArea[] ca in CommonAreaSets)
      {
        Merged.AddRange(ca);
      }
      // AreaFlatCounter needs non-decreasing starts, so the merged sets are sorted before
      // counting. Empty input leaves both coverages at 0.
      Merged.Sort(new CommonAreaPositionComparer());
      AreaFlatCounter FlatCounter1 = new AreaFlatCounter();
      AreaFlatCounter FlatCounter2 = new AreaFlatCounter();
      foreach (CommonArea ca in Merged)
      {
        // First calculate FlatCounter1
        FlatCounter1.Add(ca.StartIndex,ca.EndIndex);
        // Quoted areas form a subsequence of the sorted list, so their starts stay non-decreasing
        // for the second counter too.
        if (ca.Quotation)
        {
          // We're here since quoted parts will not interfere with
          // full coverage calculation
          FlatCounter2.Add(ca.StartIndex,ca.EndIndex);
        }
      }
      FullCoverage    = FlatCounter1.FlatLength;
      QuotedCoverage  = FlatCounter2.FlatLength;
    }

		public static string GetMD5HashString(string Text)
		{
			string Result;
			// Encoding.ASCII turns every non-ASCII character into '?', so texts that differ only
			// in such characters give the same hash.
			byte [] ByteArray = Encoding.ASCII.GetBytes(Text);
			Result = ByteArrayToString(new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(ByteArray));
			return Result;
		}

    private static string ByteArrayToString(byte[] arrInput)
    {
      int i;
      StringBuilder sOutput = new StringBuilder(arrInput.Length);
      for (i=0; i < arrInput.Length; i++)
      {
        // Two uppercase hex digits per byte, so an MD5 hash becomes a 32-character string.
        sOutput.Append(arrInput[i].ToString("X2"));
      }
      return sOutput.ToString();
    }

	}
	/// <summary>
	/// Do not use Comparer outside text directory.
	/// </summary>
	public class Comparer
	{
		#region Algorythm description

		//	This algorytm works with Master and Suspect objects,
		//	understanding them as text fragments.
		//
		//	When the input part of this algorythm is finished,
		//	1st thing is to build references from text fragments
		//	to Master and Suspect object, in order for Master and
		//	Suspect fragment to be linked. Each word from Suspect
		//	is linked to word from Master with the same form. If
		//	no such word could be found from Master (more exactly,
		//	from master's word forms), then empty link is written
		//	to Master.
		//
		//	Then comes the main algorytm, which takes words one-
		//	by-one from Master text, trying to find similar words
		//	in Suspect text.
		//
		//	When word from Master is taken, algorythm attempts to
		//	find links to Suspect with this form. If the link is
		//	empty, then this Master's word form is not in Suspect
		//	text and nothing could be found.
		//
		//	If similar Suspect's word forms were found, then
		//	algorythm starts to compare forwards from current
		//  pair to find out, how many common words do coincide.
		//
		//	Bear in mind, that the length of fragment of common
		//	text is not inserted in sequence, because sequences
		//	may be concurrent and we mustn't compare the same
		//	piece of text twice.
		//
		//	For these purposes we use SequenceWindow - queue of
		//	result sequence arrays. Every insertion/deletion of
		//	word from Master's sequence into Suspect's is
		//	being made through the SequenceWindow. When a run of
		//	common words breaks off, so-called texture bounce is
		//	performed, followed by cut-out of short sequences.
		//
		//	What is texture bounce?
		//	Why this procedure is needed?
		//
		//	Statistic analyzing of various texts (children 
		//	essays, journalists' articles, scientific
		//	dissertations, etc) have proved that in about
		//	75% of cases plagiarized text is represented
		//	with a few large fragments of common text, whereas
		//	all other sequences are of 3 words and less.
		//	In some cases this percentage decreases to 30% - 40%,
		//	but there are not more cases remaining.
		//
		//	Here is the example 1: Your journalism professor have
		//	found your fine new article at the "BBC Online" servers
		//	and decided to teach you, how to present up-to-date
		//	political news "your own way".
		//
		//	To solve a delicate situation, you decided to take one
		//	paragraph from one article and then go to another. To
		//	expand your article, you merged paragraphs from various
		//	sources and if was market "Done well!" by your
		//	exaserbated professor.
		//
		//	Texture Bounce is performed to find large fragments
		//	of common text, that are scattered along the text
		//	but left under-focused by the direct sequence finding
		//	algorithm:
		//
		//	The following illustration shows the BBC Online's
		//	article "Troops mass for Saddam talks", taken at
		//	7:26 p.m. GMT, the 4th September, 2002 and the
		//  same text modified using Microsoft's site feature
		//	"Shorten Doc and Abstract" to demonstrate, how the
		//	algorythm handles various "ranges" of original
		//	text.
		//
		//	From the illustration below you can see that a few
		//	large scale sequences exist, and between them
		//	applying is 3-words length. Texture Bounce allows
		//	capturing "big fish". If we preserved all fine
		//	phrases applying, we would find highly different
		//	sequences, which semantic value is zero. In fact,
		//	such words applying was taken randomly.
		//	(def. NChaos > 0.5)
		//
		//	Master										Suspect
		//	***************************					**************************
		//	* Thousands of US troops begin *					* Thousands of US troops *
		//	* gathering in the Gulf *							* have been gathered in the  *
		//	* region for possible operations  *				* Gulf  *
		//	* against Iraq, reports say. *							* region for possible operations *
		//	* The mobilisation is continuing *				* against Iraq, reports say. *
		//	* - at the Bush* Administration which *			*					*
		//	* has so far offered no *						*  	*
		//	* details of military plans in *					* Administration, which *
		//	* particular - as the country *					* has so far offered no *
		//	* prepares for what the *							* details of how the United States *
		//	* US Defence Secretary Donald *					* may launch its attack, the country *
		//	* Rumsfeld has recently *						* prepares for what the *
		//	* described as Americans indeterminate*			* US Defence Secretary Donald  *
		//	* waiting* for attack on Mr* Saddam *			* Rumsfeld recently described as *
		//	* Husseins *  									* Americans indeterminate* waiting* for  *
		//	* regime - the* region is awaiting *				* attack on Mr* Saddam *
		//	* a decision on a possible* UN * 				* Husseins *
		//	* diplomatic 	* solution* - the UN 			*	regime - the* region is awaiting *
		//	* Security Council is currently *				* a decision on a possible* UN * 
		//	* on saturday into its second  *				* diplomatic 	* solution* - the UN * Security
		//	* day of crisis talks to work on* *				* Council is currently *
		//	* a US-drafted resolution for * 					*  				* press for a US-drafted * 
		//	* Iraq .* France assumed the * 					* resolution for Iraq .* 
		//	* Presidency and has led * 						* France assumed the * Presidency and has led *
		//	* differences of some countries with* the* 		* differences of some countries with* the* 
		//	* USA in the 	* proposed text .* 				* USA in the 	* proposed text .* FROM: MOSCOW*
		//	* Much of the discussion has focused* on* 		* Much of the debate has focused* on* 
		//	* the role of the UN * 							* the role of the UN * 
		//	* inspectors  * 								* inspectors  * 
		//	* and the legitimacy of any military action 	* and the legitimacy of any military* action*  
		//	***************************						**************************
		#endregion

		// CommonSequence object is the result of comparison.
		// It shows, where in Master's and Suspect's text the
		// common parts were found. CommonSequence can not
		// be shorter than the length of single Master's word.
		private readonly Queue SequenceWindow;
		/// <summary>
		/// Sequences longer than 10 words on either track, found in the current window. Later
		/// master positions inside them skip the suspect positions they already cover.
		/// </summary>
		private readonly ArrayList CurrentLargeSequences;
		private readonly ArrayList FinalSequenceList;
		private readonly Extractor MasterExtract;
		private readonly Extractor SuspectExtract;
		/// <summary>
		/// Indexed by master word position: it holds the shared Word when that word also occurs in
		/// the suspect, otherwise null. SuspectReferenceMap works the same way for suspect
		/// positions. Two positions match when they hold the same Word reference.
		/// </summary>
		private readonly Word[] MasterReferenceMap;
		private readonly Word[] SuspectReferenceMap;
		
		private readonly int MinGoodSequence;
		private int Sequences = 0;
		private int Large = 0;
		private int Cuts = 0;
		private int Dumped = 0;



		/// <summary>
		/// A matched run, given as start and length in word positions on each track. The two
		/// lengths can differ, because repeated words are consumed separately on each side.
		/// </summary>
		private class CommonSequence : IComparable
		{
			public int MasterPosition, SuspectPosition;
			public int MasterLength, SuspectLength;

			public CommonSequence ( int MasterPosition, int MasterLength, int 
				SuspectPosition, int SuspectLength)
			{
				this.MasterPosition = MasterPosition;
				this.SuspectPosition = SuspectPosition;
				this.MasterLength = MasterLength;
				this.SuspectLength = SuspectLength;
			}

			/// <summary>
			/// Longest MasterLength first. Equal lengths never compare as 0, so their relative
			/// order after a sort is unspecified.
			/// </summary>
			public int CompareTo(object o)
			{
				CommonSequence cs = o as CommonSequence;
				int r = cs.MasterLength - MasterLength;
				if ( r  == 0 ) return 1;
				return r;
			}
		}

		private class SequenceMasterPositionSorter : IComparer
		{
			public int Compare ( object x, object y )
			{
				CommonSequence c1 = x as CommonSequence;
				CommonSequence c2 = y as CommonSequence;
				return c1.MasterPosition - c2.MasterPosition;
			}
		}
		private class SequenceSuspectPositionSorter : IComparer
		{
			public int Compare ( object x, object y )
			{
				CommonSequence c1 = x as CommonSequence;
				CommonSequence c2 = y as CommonSequence;
				return c1.SuspectPosition - c2.SuspectPosition;
			}
		}
		private static IComparer MasterPositionSorter = new SequenceMasterPositionSorter();
		private static IComparer SuspectPositionSorter = new SequenceSuspectPositionSorter();

		public Comparer(string MasterText, string SuspectText) : this ( new Extractor(MasterText), SuspectText)
		{
		}
		public Comparer(Extractor Master, string SuspectText) : this ( Master, SuspectText, 3)
		{
		}
		public Comparer(Extractor Master, string SuspectText, int MinGoodSequenceLength)
		{
			// The suspect extractor shares the master's Wordforms and records suspect positions in
			// the master's Word objects (ComparedEntries). One master must therefore not be
			// compared with two suspects at once.
			Monitor.Enter(Master);
			try
			{
				MasterExtract = Master;
				SuspectExtract = new Extractor(SuspectText, MasterExtract.Wordforms);
				MinGoodSequence = MinGoodSequenceLength;

				MasterReferenceMap = new Word[MasterExtract.WordsMap.Count];
				SuspectReferenceMap = new Word[SuspectExtract.WordsMap.Count];
				foreach (Word w in SuspectExtract.CommonWords)
				{
					foreach (int pos in w.Entries) MasterReferenceMap[pos] = w;
					foreach (int pos in w.ComparedEntries) SuspectReferenceMap[pos] = w;
				}
				FinalSequenceList = new ArrayList();
				SequenceWindow = new Queue();
				CurrentLargeSequences = new ArrayList();
				// Advances one master position at a time. A window collects the sequences of
				// consecutive master words that all occur in the suspect. It is flushed at the
				// first master word with no match and at the end of the text.
				for (int MasterEntryPosition = 0; MasterEntryPosition < MasterExtract.WordsMap.Count;)
				{
					ArrayList ListForCurrentPosition = new ArrayList();
					// The post-increment passes the current position and leaves the next one for
					// the end check below.
					bool Done = !FindCommonSequences(MasterEntryPosition++, ListForCurrentPosition);
					if ( ListForCurrentPosition.Count > 0 )
						SequenceWindow.Enqueue(ListForCurrentPosition);
					// No sequence runs across a master word with no match, so clearing
					// CurrentLargeSequences cannot lose a sequence that covers later positions.
					// Bounce starts on the suspect track.
					if (Done || ( MasterEntryPosition >= MasterExtract.WordsMap.Count ))
					{
						ArrayList s = new ArrayList();
						Bounce(false, Unfurl(SequenceWindow), s);
						KeepGoodFrom(s);
						SequenceWindow.Clear();
						CurrentLargeSequences.Clear();
					}
				}
				// GetCommonAreas feeds these in order to AreaFlatCounter, which needs
				// non-decreasing master positions.
				FinalSequenceList.Sort(MasterPositionSorter);
			}
			finally
			{
				// Runs even if the comparison threw, and before the master is released, so the
				// master's Word objects do not keep this suspect's positions. SuspectExtract is null
				// only when its own construction threw.
				if (SuspectExtract != null) SuspectExtract.Cleanup();
				Monitor.Exit(Master);
			}
		}
		public void GetCommonAreas( int MinimumLength, out CommonArea[] QuotedAreas, out CommonArea[] MasterAreas, out CommonArea[] SuspectAreas, out int FullPlagiarismRating, out int AdjustedPlagiarismRating, out int TotalQuotation )
		{
			// This function re-calculates all information we have to extract for Textinfo
			// for every section of the text. It also runs Quotation detection for merged
			// text.
			// - QuotedAreas: sections with exactly quoted text
			// - MasterAreas: areas, where text is really close to any of the suspect's text
			//		fragments.
			// - SuspectAreas: areas inside text from the main search index which is really 
			//		close to some text in merged text. No quotation detection is being for main
			//		text.
			// - FullPlagiarismRating: PR, calculated as
			//		PR = (WordCount (CommonSequences) / WordCount (MasterText)) * 100%
			// - AdjustedPlagiarismRating: Adjusted PR, calculated as
			//		AdjustedPR = (CharCount (MasterAreas) / CharCount (MasterText)) * 100%
			// - TotalQuotation: calculated as
			//		Quotation = (WordCount (QuotedAreas) / WordCount (MasterText)) * 100%
			// - MasterAreas and SuspectAreas are counted with MinimumLength
			//		threshold. All other areas are considered as "noise" with missing semantic
			//		value.

			ArrayList QuotedAreaList = new ArrayList();
			ArrayList MasterAreaList = new ArrayList();
			ArrayList SuspectAreaList = new ArrayList();
			// FullCoverage counts master word positions of all final sequences, while
			// CleanCoverage counts characters of the thresholded ones only. The two ratings
			// therefore use different units.
			AreaFlatCounter FullCoverage = new AreaFlatCounter();
			AreaFlatCounter CleanCoverage = new AreaFlatCounter();
			// Calculate coverage of both texts (merged and suspect)
			foreach (CommonSequence cs in FinalSequenceList)
			{
				// FullCoverage used to compare merged texts.
				FullCoverage.Add(cs.MasterPosition,cs.MasterPosition+cs.MasterLength-1);
				// Translate only areas that are not shorter than the threshold (in order
				// to avoid noises) to CommonAreaList class
				if ((cs.MasterLength>=MinimumLength)&&(cs.SuspectLength>=MinimumLength))
				{
					// Detect area spans ...
					int sp_Start, sp_Length, lsp_Start, lsp_Length;
					// Both tracks must reach MinimumLength here, whereas GetDump keeps a sequence
					// when either track exceeds it.
					MasterExtract.GetFragmentSpan(cs.MasterPosition,cs.MasterPosition+cs.MasterLength-1, out sp_Start, out sp_Length);
					// The context span reaches two words beyond each end; GetFragmentSpan clamps
					// it to the text.
					MasterExtract.GetFragmentSpan(cs.MasterPosition-2,cs.MasterPosition+cs.MasterLength-1+2, out lsp_Start, out lsp_Length);
					CommonArea MasterCommonArea = new CommonArea(sp_Start,sp_Start+sp_Length-1,
					lsp_Start,lsp_Start+lsp_Length-1);
					MasterAreaList.Add(MasterCommonArea);
					CleanCoverage.Add(sp_Start,sp_Start+sp_Length-1);
					// Calculate if all area is quoted

					foreach (Quotation q in MasterExtract.Quotations)
					{
						// If we're inside the quotation mark, mark Quotation flag
						if ((cs.MasterPosition>=q.FirstWordIndex)&&
							(cs.MasterPosition+cs.MasterLength-1<=q.LastWordIndex))
						{
							// Set only when the whole master run lies inside a single quotation.
							MasterCommonArea.Quotation = true;
							break;
						}
					}
					// Detect area spans inside original text
					SuspectExtract.GetFragmentSpan(cs.SuspectPosition,cs.SuspectPosition+cs.SuspectLength-1, out sp_Start, out sp_Length);
					SuspectExtract.GetFragmentSpan(cs.SuspectPosition-2,cs.SuspectPosition+cs.SuspectLength-1+2, out lsp_Start, out lsp_Length);
					CommonArea SuspectCommonArea = new CommonArea(sp_Start,sp_Start+sp_Length-1,
						lsp_Start,lsp_Start+lsp_Length-1);
					SuspectAreaList.Add(SuspectCommonArea);
				}
			}
			int TotalQuotationLength = 0;
			foreach(Quotation q in MasterExtract.Quotations)
			{
				int sp_Start , sp_Length ;
				// Counts words; both indices are inclusive.
				TotalQuotationLength += q.LastWordIndex-q.FirstWordIndex+1;
				MasterExtract.GetFragmentSpan(q.FirstWordIndex, q.LastWordIndex, out sp_Start, out sp_Length);
				QuotedAreaList.Add(new CommonArea(sp_Start,sp_Start+sp_Length-1));
			}
			// Percentages of master words, rounded. Example: 37 covered words out of 120 give
			// 30.83, reported as 31.
			// A master with no words covers nothing and rates 0.
			TotalQuotation = (int)Math.Round((float)TotalQuotationLength/Math.Max(MasterExtract.WordsMap.Count, 1)*100);
			FullPlagiarismRating = (int)Math.Round((float)FullCoverage.FlatLength/Math.Max(MasterExtract.WordsMap.Count, 1)*100);
			// Character-based: covered characters over the whole master text length, including
			// text outside any word.
			AdjustedPlagiarismRating = (int)Math.Round((float)CleanCoverage.FlatLength/Math.Max(MasterExtract.Text.Length, 1)*100);
			QuotedAreas = (QuotedAreaList.ToArray(typeof(CommonArea)) as CommonArea[]);
			MasterAreas = (MasterAreaList.ToArray(typeof(CommonArea)) as CommonArea[]);
			SuspectAreas = (SuspectAreaList.ToArray(typeof(CommonArea)) as CommonArea[]);
		}


		private bool FindCommonSequences(int MasterEntryPosition, ArrayList SequenceWindowEntry)
		{
			// FindCommonSequences does the search for a single word on a
			// specified position in MasterText: first, we check the word's form
			// existance in SuspectText and then we search after suspected
			// sequences, which aren't ignored.
			Word currentMasterWord = MasterReferenceMap[MasterEntryPosition];
			// Returning false tells the constructor to flush the current window.
			if (currentMasterWord == null)
				return false;
			ArrayList l = new ArrayList();
			// l holds the large sequences covering this master position. A suspect position inside
			// one of them continues that sequence and is not a new start.
			foreach (CommonSequence cs in CurrentLargeSequences)
			{
				if ((cs.MasterPosition <= MasterEntryPosition) &&
					(MasterEntryPosition < cs.MasterPosition + cs.MasterLength))
					l.Add(cs);
			}
			{
				// Offset from the current position to the last word of the text, so an offset of
				// MasterX is the last valid step.
				int MasterX = MasterReferenceMap.Length - MasterEntryPosition - 1;
				foreach (int SuspectEntryPosition in currentMasterWord.ComparedEntries)
				{
					// At first, we are looking to the Large sequence, not to spread
					// extra 	text across the SequenceWindow.
					bool b = false;
					foreach (CommonSequence lcs in l)
					{
						if ((lcs.SuspectPosition <= SuspectEntryPosition) &&
							(SuspectEntryPosition < lcs.SuspectPosition + lcs.SuspectLength))
						{
							b = true;
							break;
						}
					}
					if (b)
					{
						// Counted as a cut, since the run from here would be a tail of a large
						// sequence already recorded.
						Cuts++;
						continue;
					}

					int SuspectX = SuspectReferenceMap.Length - SuspectEntryPosition - 1;
					int MasterStep = 0;
					int SuspectStep = 0;
					// Each pass consumes a block of the same Word on each track separately, so the
					// number of repeats need not match. Example: master "a b b c" against suspect
					// "a b c", both from 0, gives MasterLength 4 and SuspectLength 3.
					do
					{
						Word w = MasterReferenceMap[MasterEntryPosition + MasterStep];
						// At step 0 the word is never null; a later null means both tracks reached
						// an unmatched word.
						if (w == null)
							break;
						while ((MasterStep <= MasterX) && (MasterReferenceMap[MasterEntryPosition + MasterStep] == w))
							MasterStep++;
						while ((SuspectStep <= SuspectX) && (SuspectReferenceMap[SuspectEntryPosition + SuspectStep] == w))
							SuspectStep++;
					} while (
						(MasterStep <= MasterX) &&
						(SuspectStep <= SuspectX) &&
						(MasterReferenceMap[MasterEntryPosition + MasterStep] == SuspectReferenceMap[SuspectEntryPosition + SuspectStep]));
					CommonSequence cs = new CommonSequence(MasterEntryPosition, MasterStep, SuspectEntryPosition, SuspectStep);
					SequenceWindowEntry.Add(cs);
					// More than 10 words on either track counts as large.
					if ((cs.MasterLength > 10) || (cs.SuspectLength > 10))
					{
						l.Add(cs);
						CurrentLargeSequences.Add(cs);
						Large++;
					}
					Sequences++;
				}
				// True even when every suspect position was cut and nothing was added.
				return true;
			}
		}

		// Все что нам нужно от функции Unfurl - это весь список CommonSequence, потому
		// она и возвращает такой.
		private ArrayList Unfurl(Queue SequenceWindow)
		{
			ArrayList o = new ArrayList();
			foreach ( ArrayList l in SequenceWindow )
			{
				o.AddRange(l);
			}
			return o;
		}
		/// <summary>
		/// Strictly longer than MinGoodSequence on either track. With the default of 3, a run needs
		/// at least 4 words.
		/// </summary>
		private bool IsGoodEnough(CommonSequence CommonSequence)
		{
			return ( CommonSequence.MasterLength > MinGoodSequence ) || 
				( CommonSequence.SuspectLength > MinGoodSequence );
		}
		private void KeepGoodFrom( ArrayList SequenceList)
		{
			foreach ( CommonSequence CurrentCommonSequence in SequenceList )
			{
				if ( IsGoodEnough(CurrentCommonSequence) )
				{
					FinalSequenceList.Add(CurrentCommonSequence);
				}
				else 
				{
					Dumped++;
				}
			}
		}
		/// <summary>
		/// Groups sequences that touch or overlap on one track, drops lone short ones, then
		/// regroups each surviving group on the other track. A run that stays one whole group is
		/// merged into a single sequence. Every recursive call gets a strictly smaller list, so the
		/// recursion ends. An empty list adds nothing.
		/// </summary>
		private void Bounce ( bool bMaster, ArrayList SequenceRun, ArrayList ListForNewSequences)
		{
			SequenceRun.Sort(bMaster ? MasterPositionSorter : SuspectPositionSorter);
			ArrayList GoodSequences = new ArrayList();

			for ( int i = 0 ; i < SequenceRun.Count ; )
			{
				CommonSequence CurrentCommonSequence = SequenceRun[i] as CommonSequence;
				int RightBorder = 0;
				ArrayList l = new ArrayList();
				do
				{
					l.Add(CurrentCommonSequence);
					RightBorder = Math.Max ( RightBorder, bMaster ? CurrentCommonSequence.MasterPosition
						+ CurrentCommonSequence.MasterLength : CurrentCommonSequence.SuspectPosition + CurrentCommonSequence.SuspectLength) ;
					int LeftBorder = bMaster ? CurrentCommonSequence.MasterPosition : 
						CurrentCommonSequence.SuspectPosition;
					if ( ++i >= SequenceRun.Count ) 	break;
					CurrentCommonSequence = SequenceRun[i] as CommonSequence;
					int t = bMaster ? CurrentCommonSequence.MasterPosition :
						CurrentCommonSequence.SuspectPosition;
					// A position equal to RightBorder, which is an exclusive end, still joins the
					// group, so adjacent sequences are grouped together.
					if (t > RightBorder) break;
				} while ( true );

				// A group of several short sequences is kept; a lone sequence is kept only if it
				// is good enough.
				if ( ( l.Count > 1 ) || IsGoodEnough(l[0] as CommonSequence) )
				{
					GoodSequences.Add(l);
				}
			}

			// ... перепрыгиваем на партнерский трек ...
			if (GoodSequences.Count == 0) return;
			ArrayList h = GoodSequences[0] as ArrayList;
			if ( ( GoodSequences.Count > 1 ) ||			// если есть два и более блоков сцепившихся
				( h.Count != SequenceRun.Count ) )		// или один блок, который не включает всех участников
			{
				for ( int j = 0 ; j < GoodSequences.Count ; j++ )
				{
					Bounce ( !bMaster, GoodSequences[j] as ArrayList, ListForNewSequences);
				}
			}
			else
			{
				ListForNewSequences.Add(Merge(h));
			}
		}
		/// <summary>
		/// Takes the bounding box on each track, from the leftmost start to the rightmost end, with
		/// gaps included. Example: master runs (5, 3) and (10, 2) become position 5, length 7.
		/// </summary>
		private CommonSequence Merge( ArrayList SequenceListToMerge)
		{
			int LeftMaster = MasterExtract.WordsMap.Count, RightMaster = 0;
			int LeftSuspect = SuspectExtract.WordsMap.Count, RightSuspect = 0;
			int MasterLength = 0;
			int SuspectLength = 0;
			foreach ( CommonSequence cs in SequenceListToMerge )
			{
				MasterLength += cs.MasterLength;
				SuspectLength += cs.SuspectLength;
				if (cs.MasterPosition < LeftMaster) LeftMaster=cs.MasterPosition;
				int v = cs.MasterPosition+cs.MasterLength;
				if (v > RightMaster) RightMaster = v;
				if (cs.SuspectPosition < LeftSuspect) LeftSuspect=cs.SuspectPosition;
				v = cs.SuspectPosition+cs.SuspectLength;
				if (v > RightSuspect) RightSuspect = v;
			}
			return new CommonSequence ( LeftMaster, RightMaster - LeftMaster, 
				LeftSuspect, RightSuspect - LeftSuspect);
 		}

		public string GetDump(int MinimumLength)
		{
			string Output = "";
			// Sorts a copy by length, so FinalSequenceList keeps the master-position order that
			// GetCommonAreas relies on for AreaFlatCounter.
			ArrayList ByLength = (ArrayList)FinalSequenceList.Clone();
			ByLength.Sort();
			foreach ( CommonSequence CSeq in ByLength )
			{
				if ( ( CSeq.MasterLength > MinimumLength ) || ( CSeq.SuspectLength > MinimumLength))
				{
					Output += DumpCommonSequence(CSeq);
				}
			}
			return Output;
		}
		private string DumpCommonSequence(CommonSequence CommonSequence)
		{
			string Output = "\r\n\r\n---------  Master  -------\r\n";
			Output += MasterExtract.GetFragment(CommonSequence.MasterPosition, CommonSequence.MasterPosition + CommonSequence.MasterLength - 1);
			Output += "\r\n---------- Suspect ---------\r\n";
			Output += SuspectExtract.GetFragment(CommonSequence.SuspectPosition, CommonSequence.SuspectPosition + CommonSequence.SuspectLength - 1);
			return Output;
		}
	}
}
