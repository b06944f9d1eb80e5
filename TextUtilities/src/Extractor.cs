using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace TextUtilities
{
	/// <summary>
	/// Built in one of two modes. With no master word forms it is a master: it fills Wordforms and
	/// Quotations, and CommonWords stays null. With master word forms it is a suspect: it fills
	/// CommonWords, and Wordforms and Quotations stay null.
	/// </summary>
	public class Extractor
	{
		public readonly string	            Text;
		public readonly Hashtable           Wordforms;
		public readonly ArrayList           WordsMap;
		public readonly ArrayList           CommonWords;
		public readonly ArrayList		Quotations;
		private ArrayList		InternalQuotations;
		
		//begin private methods

		// FillTextBuffer
		// This callback function is used by the TEXT_SOURCE struct
		// to fill the awcBuffer member. Not used in this case.
		private static uint FillTextBuffer( ref TEXT_SOURCE pTextSource )
		{
			// The whole text is passed in awcBuffer up front, so a refill request always reports
			// end of text.
			return 0x80041780; // WBREAK_E_END_OF_TEXT
		}

		private class InternalQuotation
		{
			public readonly int				FirstWord;
			public readonly int				MarkType;
			public readonly ArrayList		ParentQuotationList;
			public readonly ArrayList		QuotationList;
			
			public InternalQuotation ( int FirstWord, int MarkType, ArrayList ParentQuotationList)
			{
				this.FirstWord = FirstWord;
				this.MarkType = MarkType;
				this.ParentQuotationList = ParentQuotationList;
				QuotationList = new ArrayList();
			}
		}

		/// <summary>
		/// The row is the mark type; column 0 opens and column 1 closes. These are the typographic
		/// single and double quotation marks; straight ASCII quotes are not recognized.
		/// </summary>
		private char [,] QuotationMarkPairs = { { '\x2018','\x2019'}, { '\x201c','\x201d' } };

		public Extractor( string sText, Hashtable MasterWordForms)
		{
			Text = sText;
			//Call WordBreaker
			IWordBreaker wordBreaker;
			try
			{
				wordBreaker = (IWordBreaker)new WordBreaker();
			}
			catch (COMException)
			{
				//No WordBreaker found, WordBreaker for Windows Vista will be called as next variant
				wordBreaker = (IWordBreaker)new WordBreakerVista();
			}
			
			//Prepare for extraction
			WordSink wordSink = new WordSink(Text, MasterWordForms);
			PhraseSink phraseSink = new PhraseSink();
			bool    fQueryOnly = false;
			bool	fWordForms = false;
			int		cwcBuffer = 1000;
			TEXT_SOURCE txtSource = new TEXT_SOURCE(); // Source of texts
			txtSource.pfnFillTextBuffer = new delFillTextBuffer(FillTextBuffer);
			txtSource.awcBuffer=Text;
			txtSource.iCur=0;
			txtSource.iEnd=Text.Length;
			wordBreaker.Init(fQueryOnly, cwcBuffer, out fWordForms);
			wordBreaker.BreakText(ref txtSource, wordSink, phraseSink);

			WordsMap = wordSink.WordsMap;
			if (MasterWordForms == null)
			{
				Wordforms = wordSink.Wordforms;
				
				// Mark quotations.
				// Call my favourite caveman algorythm.
				Quotations = new ArrayList();
				InternalQuotations = new ArrayList();
                
				// We are cycling around all word boundaries in order to mark their
				// positions. We need this information to decide, wether the quotation
				// mark is open/closed.
				for ( int i = 0 ; i < WordsMap.Count + 1 ; i++ )
				{
					// Gap i lies between word i-1 and word i. Gap 0 comes before the first word
					// and gap WordsMap.Count after the last. Only gap characters are examined, so
					// a mark kept inside a word is ignored. An opening mark starts a quotation at
					// word i, and a closing mark ends one at word i-1.
					int FragmentStart = i==0 ? 0: ((WordsMap[i-1] as WordMapEntry).SourcePosition+(WordsMap[i-1] as WordMapEntry).SourceLength);
					int FragmentFinish = i < WordsMap.Count? (WordsMap[i] as WordMapEntry).SourcePosition : Text.Length;
					for (  int j = FragmentStart ; j < FragmentFinish ; j++)
					{
						//Always continue while filling in gap using word index WordsMap.Count

						// Close/Open:
						// 1. Detect wether the quotation have to be closed
						bool bQuotationClosed = false;
						// Open quotations are checked from the outermost. A closing mark closes
						// the outermost open one of its type and drops all quotations opened
						// inside it, with whatever they had collected.
						for (int k = 0 ; k < InternalQuotations.Count ; k++)
						{
							InternalQuotation iq = InternalQuotations[k] as InternalQuotation;
							// Check if we have a quotation closing mark in the text
							if (Text[j] == QuotationMarkPairs[iq.MarkType,1])
							{
								// Have to close current InternalQuotation instance

								// We're here, so we have to close currently started quotation.
								bQuotationClosed = true;
								// A quotation with no words between its marks is not recorded.
								if (i > iq.FirstWord)
								{
									iq.ParentQuotationList.Add(new Quotation ( iq.FirstWord, i-1));
								}
								InternalQuotations.RemoveRange( k, InternalQuotations.Count - k );
								break;
							}
						}
						if (!bQuotationClosed)
						{
							// Have to check, if we have a quotation opening mark in the text
							for (int k = 0 ; k < QuotationMarkPairs.GetLength(0); k++)
							{
								if ( Text[j] == QuotationMarkPairs[k,0])
								{
									// Have to open new InternalQuotation instance
									ArrayList ParentQuotationList = InternalQuotations.Count == 0 ? Quotations :
										((InternalQuotation)(InternalQuotations[InternalQuotations.Count-1])).QuotationList;
									// A nested quotation records into its parent's QuotationList;
									// top-level ones go straight to Quotations.
									InternalQuotations.Add( new InternalQuotation(i, k, ParentQuotationList ));
									break;
								}
							}
						}
					}
				}
				// Fill the rest
				for (int i = InternalQuotations.Count - 1 ; i >= 0 ; i--)
				{
					// Quotations that are never closed are not recorded, but the closed ones
					// nested in them are promoted to Quotations.
					Quotations.AddRange((InternalQuotations[i] as InternalQuotation).QuotationList);
				}
				foreach (Quotation q in Quotations)
				{
				    System.Diagnostics.Trace.WriteLine("---- Quotation ----");
				    System.Diagnostics.Trace.WriteLine(GetFragment(q.FirstWordIndex,q.LastWordIndex));
				}
			}
			else
			{
				//If calculating quotations then write CommonWords into ArrayList without duplicates
				CommonWords = new ArrayList();
				foreach ( WordLink l in wordSink.CommonWordLinks )
				{
					// Word has no Equals override, so this removes repeats of the same Word
					// object. CommonWordLinks holds one link per matched suspect word.
					if ( !CommonWords.Contains(l.Word) )
						CommonWords.Add(l.Word);
				}
			}
		}

		public Extractor(string sText) : this(sText,null){}
		/// <summary>
		/// Clears the suspect positions this extractor wrote into the master's Word objects, so the
		/// master can be compared again. Needs suspect mode, since CommonWords is null otherwise.
		/// </summary>
		public void Cleanup()
		{
			//Released, clean Links !!!
			foreach ( Word w in CommonWords )
			{
				w.ComparedEntries.Clear();
			}
		}
		
		public string GetFragment(int FirstWord, int LastWord)
		{
			int Start, Length;
			GetFragmentSpan(FirstWord,LastWord,out Start, out Length);
			return Text.Substring(Start,Length);
		}
		/// <summary>
		/// Indices are clamped to the text, so callers may pass context beyond either end. The span
		/// runs from the start of the first word to the end of the last, including everything
		/// between. An empty WordsMap makes the lookup throw.
		/// </summary>
		public void GetFragmentSpan(int FirstWord, int LastWord, out int Start, out int Length)
		{
			if (FirstWord<0) FirstWord = 0;
			if (LastWord >= WordsMap.Count) LastWord = WordsMap.Count-1;
			WordMapEntry StartEntry = WordsMap[FirstWord] as WordMapEntry;
			WordMapEntry EndEntry = WordsMap[LastWord] as WordMapEntry;
			Start = StartEntry.SourcePosition;
			Length = EndEntry.SourcePosition + EndEntry.SourceLength - StartEntry.SourcePosition;
		}
		
		private class WordFormSink : IWordFormSink
		{
			private ArrayList m_CurrentWordForms;
			public WordFormSink(ArrayList CurrentWordForms)
			{
				m_CurrentWordForms = CurrentWordForms;
			}

			// Implicitly puts words from sentence in global ArrayList
			public void PutAltWord(string pwcInBuf, int cwc)
			{
				if (!m_CurrentWordForms.Contains(pwcInBuf.Substring(0, cwc))) m_CurrentWordForms.Add(pwcInBuf.Substring(0, cwc));
			}

			public void PutWord(string pwcInBuf, int cwc)
			{
				if (!m_CurrentWordForms.Contains(pwcInBuf.Substring(0, cwc))) m_CurrentWordForms.Add(pwcInBuf.Substring(0, cwc));
			}
		}

		/// <summary>
		/// Receives words from the word breaker. WordsMap gets one entry per word in text order, so
		/// an entry's index is its word position.
		/// </summary>
		private class WordSink : IWordSink
		{
			public readonly Hashtable         Wordforms;
			public readonly ArrayList         WordsMap;
			public readonly ArrayList		CommonWordLinks;
			private readonly IStemmer Stemmer;
			private readonly bool			Comparing;
			private readonly string Text;
			public WordSink(string sText, Hashtable MasterWordforms)
			{
				this.Text = sText;
				//Call Stemmer
				try
				{
					this.Stemmer = (IStemmer)(new Stemmer());
				}
				catch (COMException)
				{
					//No Stemmer found, stemmer for Windows Vista will be called as next variant
					this.Stemmer = (IStemmer)(new StemmerVista());
				}

				WordsMap = new ArrayList();
                
				if (MasterWordforms == null)
				{
					Comparing = false;
					Wordforms = new Hashtable();
				}
				else
				{
                    Comparing = true;
					Wordforms = MasterWordforms;
					CommonWordLinks = new ArrayList();
				}
			}
            
			public void PutWord(int cwc, string pwcInBuf, int cwcSrcLen, int cwcSrcPos)
			{
				// Initializing stemmer
				Stemmer.Init(255, out _); // Lowest wordform limitation to 255

				// 1) Extract word stem from the Unicode string
				int Orthography = pwcInBuf.StartsWith("NN") && cwcSrcLen != cwc ? 2 : 0;

				// The stem is lowercased, so matching ignores case.
				string sStem=pwcInBuf.Substring(Orthography,cwc-Orthography).ToLower();

				// 2) Extract all possible (and impossible) word forms
				ArrayList CurrentWordForms = new ArrayList();

				// This class is based on Win32 API and defined in this module
				WordFormSink wfs = new WordFormSink(CurrentWordForms);
				Stemmer.GenerateWordForms(sStem, sStem.Length, wfs);
				// The stem itself is always one of the forms, even when the stemmer returns none.
				if (!CurrentWordForms.Contains(sStem)) CurrentWordForms.Add(sStem);
				// 3) Extract all branches
				Queue JoinSequence = new Queue();
				WordLink MasterWordLink = null;
				foreach ( string sWordForm in CurrentWordForms ) 
				{
					// JoinSequence collects each distinct Word already reached by any form. In
					// master mode, unseen forms all go to one new link.
					WordLink wl = Wordforms[sWordForm] as WordLink;
					if (wl != null)
					{
						bool Exists = false;
						foreach (WordLink l in JoinSequence)
							if (l.Word == wl.Word) Exists = true;
						if (!Exists) JoinSequence.Enqueue(wl);
					}
					else if (!Comparing)
					{
						// We're here only if this is the Master text.
						if (MasterWordLink == null) MasterWordLink = new WordLink();
						MasterWordLink.Word.Forms.Add(sWordForm);
						// Also we have to add this sWordFrom to Wordforms hash table below
						Wordforms[sWordForm] = MasterWordLink;
					}
				}
				// 4) WordForms of every given word must be merged into one object,
				// which is the link to Word object.
				if ( Comparing && JoinSequence.Count > 1)
				{
					string Message = "One word (" + sStem + ") mapped to more than one:\r\n";
					Message += "Initial word forms: ";
					foreach ( string sWordForm in CurrentWordForms )
						Message += "[" + sWordForm + "]";
					foreach (WordLink l in JoinSequence)
					{
						Message += "\r\nMapped word forms: ";
						foreach ( string sWordForm in l.Word.Forms )
							Message += "[" + sWordForm + "]";
					}
					Message += "\r\n";
					Tracing.Broker.Write(new Tracing.Entry(Message, Tracing.Severity.Warning));
				}
				// In suspect mode, a word matching several master Words uses only the first. A
				// word with no form in the master gets a null link.
				if ( MasterWordLink == null && JoinSequence.Count > 0)
				{
					MasterWordLink = JoinSequence.Dequeue() as WordLink;
				}
				// In master mode only, every other Word found is merged into the chosen one, so
				// afterwards all forms of this word resolve to one Word.
				while (!Comparing && JoinSequence.Count != 0)
				{
					WordLink l = JoinSequence.Dequeue() as WordLink;
					MasterWordLink.Word.Merge(l);
				}

				// 5) Write entries in map about word usage
				if (Text[cwcSrcPos+cwcSrcLen-1] == '\x2019') // Trailing apostrophe
				{
					// A trailing right single quotation mark is left out of the word span. The
					// quotation scan then sees it in the following gap, where it can close a
					// single quotation.
					cwcSrcLen--;
				}
				// ArrayList.Add returns the new index, which is this word's position.
				int NewEntryNumber = WordsMap.Add(new WordMapEntry(MasterWordLink,cwcSrcPos,cwcSrcLen));
				if (MasterWordLink != null)
				{
					if (Comparing)
					{
						CommonWordLinks.Add(MasterWordLink);
						// Suspect positions are written into the master's Word, which is why
						// Comparer locks the master and calls Cleanup.
						MasterWordLink.Word.ComparedEntries.Add(NewEntryNumber);
					}
					else
					{
						MasterWordLink.Word.Entries.Add(NewEntryNumber);
					}
				}
			}

			public void PutAltWord(int cwc, string pwcInBuf, int cwcSrcLen, int cwcSrcPos){}
			public void StartAltPhrase() {}
			public void EndAltPhrase() {}
			public void PutBreak(WORDREP_BREAK_TYPE breakType) {}
		}

		public class PhraseSink:IPhraseSink
		{
			public void PutSmallPhrase(string pwcNoun,int cwcNoun, string pwcModifier,int cwcModifier, int ulAttachmentType)
			{
				pwcNoun.Substring(0, cwcNoun);
				pwcModifier.Substring(0, cwcModifier);
			}
			public void PutPhrase(string pwcPhrase,int cwcPhrase)
			{
			}
		}
	}

}
