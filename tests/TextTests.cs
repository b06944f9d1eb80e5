/*
 * Tests the text layer beneath the search: Comparer finds common areas between a master and a
 * suspect text and rates how much of the master they cover, Analyzer merges the coverage of
 * several area sets, QueryBuilder cuts a master into quoted phrase queries spread over passes,
 * QueryMixer hands those queries out pass by pass with retries first, and Convertor turns files
 * and streams into plain text. The fixed sentences put the copied Passage at known offsets, after
 * Before in the master and after Unrelated in the suspect, so each test computes expected spans
 * from string lengths.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Queries;
using RemotingTypes;
using TextUtilities;
using Xunit;
using Comparer = TextUtilities.Comparer;

public class TextTests
{
	public const string Before = "Our village library opened a small garden behind the reading room last spring. ";
	public const string Passage = "Thousands of migrating cranes gathered along the frozen river each evening, calling loudly while farmers watched from distant hills and counted the grey birds until darkness fell";
	public const string After = ". Volunteers now water tomatoes there every Tuesday morning before school.";
	/// <summary>
	/// Shares no run of words with the other sentences; LocalSearchTests also indexes it as a
	/// non-matching file.
	/// </summary>
	public const string Unrelated = "Quantum processors require extremely cold chambers; engineers measure qubit coherence with microwave pulses. ";

	static void Compare(string Master, string Suspect, out CommonArea[] Quoted, out CommonArea[] MasterAreas,
		out CommonArea[] SuspectAreas, out int Full, out int Adjusted, out int Quotation)
	{
		// The 4 is the minimal common area length, the same value the search tests use for
		// MinCommonAreaLength.
		new Comparer(Master, Suspect).GetCommonAreas(4, out Quoted, out MasterAreas, out SuspectAreas, out Full, out Adjusted, out Quotation);
	}

	[Fact]
	public void CopiedPassageIsFoundAtItsSpansInBothTexts()
	{
		string Master = Before + Passage + After;
		string Suspect = Unrelated + Passage + "!";
		CommonArea[] Quoted, MasterAreas, SuspectAreas;
		int Full, Adjusted, Quotation;
		Compare(Master, Suspect, out Quoted, out MasterAreas, out SuspectAreas, out Full, out Adjusted, out Quotation);

		Assert.Single(MasterAreas);
		Assert.Equal(Before.Length, MasterAreas[0].StartIndex);
		// EndIndex is inclusive: a passage of length L starting at S ends at S + L - 1.
		Assert.Equal(Before.Length + Passage.Length - 1, MasterAreas[0].EndIndex);
		Assert.Equal(Unrelated.Length, SuspectAreas[0].StartIndex);
		Assert.Equal(Unrelated.Length + Passage.Length - 1, SuspectAreas[0].EndIndex);
		// Two words of context on each side, within the text.
		Assert.Equal(Master.IndexOf("last"), MasterAreas[0].ContextStartIndex);
		Assert.False(MasterAreas[0].Quotation);
		// 27 of the 50 master words.
		Assert.Equal(54, Full);
		// Full counts words (27 of 50 gives 54), while Adjusted compares the passage's characters
		// with the whole master and rounds.
		Assert.Equal((int)Math.Round(100.0 * Passage.Length / Master.Length), Adjusted);
		Assert.Equal(0, Quotation);
		Assert.Empty(Quoted);
	}

	[Fact]
	public void QuotedPassageCountsAsQuotation()
	{
		// Curly quotation marks around the passage shift it one character right in the master.
		string Master = Before + "\x201c" + Passage + "\x201d" + After;
		CommonArea[] Quoted, MasterAreas, SuspectAreas;
		int Full, Adjusted, Quotation;
		Compare(Master, Unrelated + Passage, out Quoted, out MasterAreas, out SuspectAreas, out Full, out Adjusted, out Quotation);

		Assert.Single(Quoted);
		// The quoted area is the passage itself, starting after the opening mark, so its inclusive
		// end is Before.Length + 1 + Passage.Length - 1.
		Assert.Equal(Before.Length + 1, Quoted[0].StartIndex);
		Assert.Equal(Before.Length + Passage.Length, Quoted[0].EndIndex);
		// A fully quoted match puts its whole rating, 54, into Quotation.
		Assert.Equal(54, Quotation);
		Assert.True(MasterAreas[0].Quotation);
	}

	[Fact]
	public void UnrelatedSuspectGivesNoAreas()
	{
		CommonArea[] Quoted, MasterAreas, SuspectAreas;
		int Full, Adjusted, Quotation;
		Compare(Before + Passage + After, Unrelated + Unrelated, out Quoted, out MasterAreas, out SuspectAreas, out Full, out Adjusted, out Quotation);

		Assert.Empty(MasterAreas);
		Assert.Empty(SuspectAreas);
		Assert.Equal(0, Full);
		Assert.Equal(0, Adjusted);
	}

	[Fact]
	public void FormsOfOneWordMatchAndTheDumpShowsBothFragments()
	{
		string Master = Before + "The students copied every answer from the neighbour's paper without asking anyone first" + After;
		// Most suspect words differ from the master's only in form, yet the whole sentence must
		// come out as one area.
		string Suspect = Unrelated + "the student copying every answers from the neighbours\x2019 papers without asked anyone first";
		Comparer Comparer = new Comparer(Master, Suspect);
		CommonArea[] Quoted, MasterAreas, SuspectAreas;
		int Full, Adjusted, Quotation;
		Comparer.GetCommonAreas(4, out Quoted, out MasterAreas, out SuspectAreas, out Full, out Adjusted, out Quotation);

		Assert.Single(MasterAreas);
		Assert.Equal(Master.IndexOf("The students"), MasterAreas[0].StartIndex);
		// " first" starts one character before the f, so the last letter t sits 5 characters after
		// that space, which is EndIndex - 5.
		Assert.Equal(Master.IndexOf(" first"), MasterAreas[0].EndIndex - 5);
		Assert.Equal(Suspect.IndexOf("the student"), SuspectAreas[0].StartIndex);

		// GetDump takes the same minimal length and includes a Master label and the fragment from
		// each text.
		string Dump = Comparer.GetDump(4);
		Assert.Contains("Master", Dump);
		Assert.Contains("The students copied every answer", Dump);
		Assert.Contains("the student copying every answers", Dump);

		// The dump leaves the areas in text order, so a longer second area stays second.
		Comparer = new Comparer(Master + " " + Passage, Suspect + " " + Passage);
		Comparer.GetCommonAreas(4, out Quoted, out MasterAreas, out SuspectAreas, out Full, out Adjusted, out Quotation);
		Comparer.GetDump(4);
		CommonArea[] AfterDump;
		int FullAfterDump;
		// Asking the same Comparer again after the dump must give the same first area and the same
		// rating.
		Comparer.GetCommonAreas(4, out Quoted, out AfterDump, out SuspectAreas, out FullAfterDump, out Adjusted, out Quotation);
		Assert.Equal(2, AfterDump.Length);
		Assert.Equal(MasterAreas[0].StartIndex, AfterDump[0].StartIndex);
		Assert.Equal(Full, FullAfterDump);
	}

	/// <summary>
	/// Returns the Full rating of one comparison; Master is an Extractor, so every call reuses one
	/// prepared master.
	/// </summary>
	static int Rating(Extractor Master, string Suspect)
	{
		CommonArea[] Quoted, MasterAreas, SuspectAreas;
		int Full, Adjusted, Quotation;
		new Comparer(Master, Suspect).GetCommonAreas(4, out Quoted, out MasterAreas, out SuspectAreas, out Full, out Adjusted, out Quotation);
		return Full;
	}

	[Fact]
	public void ComparisonsOfOneMasterOnTwoThreadsKeepTheirOwnResults()
	{
		// One Extractor is shared by both threads; each thread compares it 5000 times with its own
		// suspect and counts results that differ from the single-threaded rating, or that throw.
		Extractor Master = new Extractor(Before + Passage + After);
		string[] Suspects = { Unrelated + Passage, Passage + " " + Before };
		int[] Alone = { Rating(Master, Suspects[0]), Rating(Master, Suspects[1]) }, Wrong = new int[2];
		Thread[] Threads = new Thread[2];
		for (int k = 0; k < 2; k++)
		{
			int K = k;
			Threads[k] = new Thread(() =>
			{
				for (int i = 0; i < 5000; i++)
					try { if (Rating(Master, Suspects[K]) != Alone[K]) Wrong[K]++; }
					catch (Exception) { Wrong[K]++; }
			});
			Threads[k].Start();
		}
		foreach (Thread Thread in Threads)
			Thread.Join();
		// Both error counts must stay 0.
		Assert.Equal(new int[2], Wrong);
	}

	[Fact]
	public void CombinedCoverageCountsOverlapsOnce()
	{
		// Areas are inclusive: 0..9 and 5..14 merge into 0..14 (15 characters) and 20..29 and
		// 25..34 into 20..34 (15), 30 in total.
		CommonArea Quoted = new CommonArea(20, 29);
		Quoted.Quotation = true;
		ArrayList Sets = new ArrayList();
		Sets.Add(new CommonArea[] { new CommonArea(0, 9), Quoted });
		Sets.Add(new CommonArea[] { new CommonArea(5, 14), new CommonArea(25, 34) });
		int Full, QuotedCoverage;
		Analyzer.GetCombinedCoverage(Sets, out Full, out QuotedCoverage);

		Assert.Equal(15 + 15, Full);
		// Only the quoted area 20..29 counts as quoted coverage, 10 characters, even though 25..34
		// overlaps it.
		Assert.Equal(10, QuotedCoverage);
	}

	static string Text(int Sentences)
	{
		StringBuilder sb = new StringBuilder();
		for (int i = 0; i < Sentences; i++)
			sb.AppendFormat("Sentence number {0} tells (briefly) about \"river\" {1} and its banks. ", i, new string((char)('a' + i % 26), 3));
		return sb.ToString();
	}

	[Fact]
	public void QueryBuilderSpreadsQuotedPhrasesOverPasses()
	{
		string Master = Text(20);
		QueryBuilder Builder = new QueryBuilder(Master);
		ArrayList Passes = Builder.FragmentQueryPasses;

		int Total = 0, Short = 0;
		for (int p = 0; p < Passes.Count; p++)
		{
			Queue Pass = (Queue)Passes[p];
			// Pass p holds at most 2^p queries, so pass sizes can double: 1, 2, 4 and so on.
			Assert.True(Pass.Count <= 1 << p);
			foreach (Query Query in Pass)
			{
				string s = Query.ToString();
				Assert.StartsWith("\"", s);
				Assert.EndsWith("\"", s);
				Assert.DoesNotContain("(", s);
				Assert.DoesNotContain("\"", s.Substring(1, s.Length - 2));
				// A phrase between the quotes is at most 70 characters; only one, the one at the
				// end of the text, is under 45.
				Assert.True(s.Length - 2 <= 70);
				if (s.Length - 2 < 45)
					Short++;
				Total++;
			}
		}
		Assert.Equal(Builder.TotalFragmentQueries, Total);
		// Only the fragment at the end of the text may be shorter.
		Assert.Equal(1, Short);
		Assert.Single((Queue)Passes[0]);
		// The first pass asks for the middle of the text.
		string Middle = ((Query)((Queue)Passes[0]).Peek()).ToString().Trim('"');
		// With 20 sentences the middle is sentence 10, which the single first-pass query covers.
		Assert.Contains("Sentence number 10 ", Middle);

		// A text with no words gives one empty pass, and a mixer that is empty at once.
		QueryBuilder Empty = new QueryBuilder(" - ");
		Assert.Empty((Queue)Assert.Single(Empty.FragmentQueryPasses));
		Assert.True(new QueryMixer(Empty, null).IsCompletelyEmpty);
	}

	[Fact]
	public void StrictnessChangesThePhraseLengthUntilTheBounds()
	{
		QueryBuilder Builder = new QueryBuilder(Text(3));
		Query Query = (Query)((Queue)Builder.FragmentQueryPasses[0]).Peek();
		int Length = Query.ToString().Length;

		// LessStrict and MoreStrict return new queries with shorter and longer phrases; the
		// original keeps its length, and the loosened copy has Iteration 1.
		Query Less = Query.LessStrict();
		Query More = Query.MoreStrict();
		Assert.True(Less.ToString().Length < Length);
		Assert.True(More.ToString().Length > Length);
		Assert.Equal(1, Less.Iteration);
		Assert.Equal(Length, Query.ToString().Length);

		// Loosening reaches a minimal query before it returns null, while tightening returns null
		// within 50 steps.
		while (Less != null && !Less.IsMinimal)
			Less = Less.LessStrict();
		Assert.NotNull(Less);
		while (Less != null)
			Less = Less.LessStrict();

		int Steps = 0;
		while (More != null && Steps++ < 50)
			More = More.MoreStrict();
		Assert.Null(More);
	}

	[Fact]
	public void QueryMixerHandsOutRetriesFirstAndHoldsTheNextPass()
	{
		QueryBuilder Builder = new QueryBuilder(Text(12));
		ArrayList Finished = new ArrayList();
		// The delegate is called with the pass number when that pass has been handed out in full.
		QueryMixer Mixer = new QueryMixer(Builder, delegate(QueryMixer m, int Pass) { Finished.Add(Pass); });

		Query First = Mixer.Pop();
		Assert.Same(((Queue)Builder.FragmentQueryPasses[0]).Peek(), First);
		// After pass 0's single query, Pop returns null and reports pass 0 finished, and it keeps
		// returning null until ProceedWithNextPass releases pass 1.
		Assert.Null(Mixer.Pop());
		Assert.Equal(new ArrayList { 0 }, Finished);
		Assert.Null(Mixer.Pop());

		Mixer.ProceedWithNextPass();
		Query Second = Mixer.Pop();
		Assert.Same(((Queue)Builder.FragmentQueryPasses[1]).Peek(), Second);

		// Loose is First made more strict, Boxed is Loose made less strict again, and Strict is
		// Second made less strict.
		Query Loose = First.MoreStrict();
		Query Boxed = Loose.LessStrict();
		Query Strict = Second.LessStrict();
		// Pushed in the order Strict, Loose, Boxed, First, the priority queries come back as Boxed
		// then Loose, while Strict waits and the pass goes on with a fresh query.
		Mixer.Push(Strict);
		Mixer.Push(Loose);
		Mixer.Push(Boxed);
		Mixer.Push(First);
		Assert.False(Mixer.IsPriorityEmpty);
		Assert.Same(Boxed, Mixer.Pop());
		Assert.Same(Loose, Mixer.Pop());
		Assert.True(Mixer.IsPriorityEmpty);
		// Not saturated: strict queries wait, the pass goes on.
		Assert.NotSame(Strict, Mixer.Pop());
		Assert.Equal(3, Mixer.InitialQueriesProcessed);

		// Once every pass is out, the strict query goes out last and the mixer runs empty.
		Query Last = null;
		// Pops until the mixer is completely empty, releasing the next pass whenever Pop returns
		// null, capped at 100 pops.
		for (int i = 0; i < 100 && !Mixer.IsCompletelyEmpty; i++)
		{
			Last = Mixer.Pop();
			if (Last == null)
				Mixer.ProceedWithNextPass();
		}
		Assert.Same(Strict, Last);
		Assert.True(Mixer.IsCompletelyEmpty);
	}

	static string Temp(string Extension, string Contents)
	{
		// Writes Contents to a new, uniquely named temp file with the given extension, since the
		// conversion chosen in these tests follows the extension.
		string File = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Extension);
		System.IO.File.WriteAllText(File, Contents);
		return File;
	}

	[Fact]
	public void DocumentsAreConvertedToText()
	{
		Assert.Equal("plain text here", Convertor.ConvertToTXT(Temp(".txt", "plain text here")));

		string Html = "<html><head><title>Title</title><style>p { color: red }</style><script>var x = 1;</script></head>"
			+ "<body><p>First&nbsp;para &amp; more</p><p>second</p><table><tr><td>cell</td><td>two</td></tr></table></body></html>";
		string Text = Convertor.ConvertToTXT(Temp(".html", Html));
		Assert.DoesNotContain("color", Text);
		Assert.DoesNotContain("var x", Text);
		Assert.DoesNotContain("<", Text);
		// The non-breaking space entity becomes U+00A0 and the ampersand entity an ampersand;
		// paragraphs and table cells stay apart, so words from neighbouring blocks never run
		// together.
		Assert.Contains("First\u00a0para & more", Text);
		Assert.DoesNotContain("moresecond", Text);
		Assert.DoesNotContain("celltwo", Text);

		string Rtf = Convertor.ConvertToTXT(Temp(".rtf", @"{\rtf1\ansi\deff0 {\fonttbl {\f0 Times;}}\f0 Hello {\b bold} world\par Next paragraph\par}"));
		Assert.Contains("Hello bold world", Rtf);
		Assert.Contains("Next paragraph", Rtf);
		Assert.DoesNotContain("worldNext", Rtf);

		// An extension with no converter gives an empty string rather than an error.
		Assert.Equal("", Convertor.ConvertToTXT(Temp(".doc", "not a filter we have")));
	}

	[Fact]
	public void StreamsAreConvertedByTheirMimeType()
	{
		MemoryStream Stream = new MemoryStream(Encoding.UTF8.GetBytes("<p>caf\u00e9 cr\u00e8me</p>"));
		// Position 5 lies inside the stream, yet the whole text is found, so conversion reads the
		// stream from its start.
		Stream.Position = 5;
		Assert.Contains("caf\u00e9 cr\u00e8me", Convertor.ConvertToTXT(Stream, "text/html; charset=utf-8"));
		// The same stream read again with a type that has no converter gives an empty string.
		Assert.Equal("", Convertor.ConvertToTXT(Stream, "image/png"));

		// The temporary file goes once converted; the lock keeps other conversions out meanwhile.
		string Today = DateTime.Now.ToString("dd-MM-yyyy");
		Func<int> TemporaryFiles = () => Array.ConvertAll(Directory.GetDirectories(Path.GetTempPath()), d => Path.Combine(d, Today))
			.Where(Directory.Exists).Sum(d => Directory.GetFiles(d).Length);
		lock (typeof(Convertor))
		{
			int Files = TemporaryFiles();
			Assert.Contains("caf\u00e9", Convertor.ConvertToTXT(Stream, "text/html"));
			// The file count after conversion equals the count before, so the temporary file is
			// gone.
			Assert.Equal(Files, TemporaryFiles());
		}
	}
}
