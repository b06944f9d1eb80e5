/*
 * Runs the local search server stub end to end over two small on-disk indexes built once per test
 * run, with an in-process client that records every stage, statistics and found-document report
 * per master document. Each test starts a session, polls the recorded reports until a stage
 * arrives, then checks the order, content and spans of what was reported. The cases cover several
 * masters at once, an interrupt raised from inside a statistics callback, an index path that does
 * not exist, more masters than run at a time, and a second session started beside an idle one.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LocalSearch;
using RemotingTypes;
using Xunit;

public class LocalSearchTests
{
	/// <summary>
	/// What the client hears, per master document, in order.
	/// </summary>
	public class Client : IClientSearch
	{
		/// <summary>
		/// Maps a master ID to its stages, statistics and documents in arrival order; both
		/// collections are synchronized because reports come in on other threads while the test
		/// polls.
		/// </summary>
		public readonly Hashtable Reports = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Stages of all masters in one shared arrival order, used to compare when different
		/// masters started and finished.
		/// </summary>
		public readonly ArrayList Stages = ArrayList.Synchronized(new ArrayList());
		public LocalServerStub Server;
		/// <summary>
		/// When a statistics report for this master ID arrives, the client interrupts that master's
		/// search from within the callback.
		/// </summary>
		public string InterruptOnStatistics;

		public ArrayList Of(string sMaster)
		{
			// The lock makes check-and-create one step, so two threads reporting a master's first
			// item never each make a list and lose one.
			lock (Reports)
			{
				if (Reports[sMaster] == null)
					Reports[sMaster] = ArrayList.Synchronized(new ArrayList());
				return (ArrayList)Reports[sMaster];
			}
		}

		public void ReportSearchStage(string sSearchID, string sMasterDocumentID, SearchStage Stage) { Of(sMasterDocumentID).Add(Stage); Stages.Add(Stage); }
		public void ReportDocumentFound(string sClientID, string sMasterDocumentID, FoundDocumentInformation Document) { Of(sMasterDocumentID).Add(Document); }
		public void ReportSearchStatistics(string sClientID, string sMasterDocumentID, SearchStatistics Statistics)
		{
			Of(sMasterDocumentID).Add(Statistics);
			if (sMasterDocumentID == InterruptOnStatistics)
				Server.InterruptSearch(sMasterDocumentID);
		}

		public void WaitFor(string sMaster, SearchStage Stage)
		{
			// Polls every 50 ms for up to 1200 tries, about a minute, then asserts, so a stage
			// that never comes fails the test instead of hanging it.
			for (int i = 0; i < 1200 && !Of(sMaster).Contains(Stage); i++)
				Thread.Sleep(50);
			Assert.Contains(Stage, Of(sMaster).ToArray());
		}

		public ArrayList Found(string sMaster)
		{
			ArrayList Documents = new ArrayList();
			// ToArray takes a snapshot, so reports arriving during the loop do not disturb the
			// enumeration.
			foreach (object Report in Of(sMaster).ToArray())
				if (Report is FoundDocumentInformation)
					Documents.Add(Report);
			return Documents;
		}
	}

	public class TraceLines : TraceListener
	{
		public readonly ArrayList Lines = ArrayList.Synchronized(new ArrayList());
		public override void Write(string Message) { Lines.Add(Message); }
		public override void WriteLine(string Message) { Lines.Add(Message); }
	}

	/// <summary>
	/// Copied appears in index A's copy.txt and in the masters, Cranes in index B's cranes.html,
	/// and Lighthouse in no indexed file.
	/// </summary>
	public const string Lighthouse = "The history of the old lighthouse keeper begins in a quiet fishing town where storms arrived every autumn. ";
	public const string Copied = "Every night he climbed one hundred and twelve steps to light the great lamp, polishing the brass lenses until they shone like small suns above the dark water";
	public const string Cranes = "Thousands of migrating cranes gathered along the frozen river each evening, calling loudly while farmers watched from distant hills";

	/// <summary>
	/// Each test run gets its own temporary folder, so indexes from different runs never mix.
	/// </summary>
	static readonly string Root = Path.Combine(Path.GetTempPath(), "local-search-" + Guid.NewGuid().ToString("N"));
	/// <summary>
	/// Static initializers build the indexes once, on first use of the class; IndexA is public so
	/// the remote and web tests reuse it.
	/// </summary>
	public static readonly string IndexA = Index("A", "copy.txt", "Our garden club met on Sunday. " + Copied + ". Then everybody went home for tea.",
		"unrelated.txt", TextTests.Unrelated + " Nobody mentioned any lighthouse keeper or a lamp at all.");
	static readonly string IndexB = Index("B", "cranes.html", "<html><body><p>Field notes.</p><p>" + Cranes + ".</p></body></html>",
		"weather.txt", "Rain is expected on the coast tomorrow, with strong winds in the afternoon.");

	/// <summary>
	/// Writes two documents into Root/Name, indexes that folder into Root/Name-index and returns
	/// the index path.
	/// </summary>
	static string Index(string Name, string File1, string Text1, string File2, string Text2)
	{
		string Documents = Path.Combine(Root, Name);
		Directory.CreateDirectory(Documents);
		File.WriteAllText(Path.Combine(Documents, File1), Text1);
		File.WriteAllText(Path.Combine(Documents, File2), Text2);
		Program.Index(Documents, Path.Combine(Root, Name + "-index"));
		return Path.Combine(Root, Name + "-index");
	}

	public static SearchOptions Options()
	{
		SearchOptions Options = new SearchOptions();
		Options.MinCommonAreaLength = 4;
		Options.MinimalReportedPR = 10;
		// With SaturationThreshold at 100 percent, initial queries go on until all fragment
		// queries are done.
		Options.SaturationThreshold = 100;
		return Options;
	}

	static Client Start(string[] Indexes, params MasterDocument[] Masters)
	{
		Client Client = new Client();
		Client.Server = new LocalServerStub(Client, Indexes, Indexes);
		Client.Server.InitiateSession("session", Masters, Options(), null);
		return Client;
	}

	[Fact]
	public void CopiedDocumentsAreReportedForEachMaster()
	{
		string Master1 = Lighthouse + Copied + ". Children listened to his stories.";
		string Master2 = "In the north, " + Cranes + " and the sky turned orange.";
		Client Client = Start(new string[] { IndexA, IndexB }, new MasterDocument("m1", Master1), new MasterDocument("m2", Master2));
		Client.WaitFor("m1", SearchStage.Complete);
		Client.WaitFor("m2", SearchStage.Complete);

		foreach (string m in new string[] { "m1", "m2" })
		{
			// Each master's list must open with InitialQueries and close with Complete, with
			// statistics and documents in between.
			Assert.Equal(SearchStage.InitialQueries, Client.Of(m)[0]);
			Assert.Equal(SearchStage.Complete, Client.Of(m)[Client.Of(m).Count - 1]);
		}

		FoundDocumentInformation Found = (FoundDocumentInformation)Assert.Single(Client.Found("m1"));
		Assert.Equal(Path.Combine(Root, "A", "copy.txt"), Found.DescriptiveURI);
		Assert.Equal(SourceType.Local, Found.SourceType);
		Assert.True(Found.FullPlagiarismRating >= 10);
		CommonArea Area = Assert.Single(Found.MasterCommonAreas);
		// EndIndex is inclusive, hence the + 1 in the substring length.
		Assert.Equal(Copied, Master1.Substring(Area.StartIndex, Area.EndIndex - Area.StartIndex + 1));
		// FoundCommonAreas index into Found.Contents, the text of the found file.
		Assert.Equal(Copied, Found.Contents.Substring(Found.FoundCommonAreas[0].StartIndex, Copied.Length));

		Found = (FoundDocumentInformation)Assert.Single(Client.Found("m2"));
		Assert.Equal(Path.Combine(Root, "B", "cranes.html"), Found.DescriptiveURI);
	}

	[Fact]
	public void InterruptedSearchReportsCanceledAndThenNothing()
	{
		Client Client = new Client();
		Client.InterruptOnStatistics = "m1";
		Client.Server = new LocalServerStub(Client, new string[] { IndexA }, new string[] { "A" });
		Client.Server.InitiateSession("session", new MasterDocument[] { new MasterDocument("m1", Lighthouse + Copied) }, Options(), null);

		// The interrupt comes from the client's own statistics callback on the first statistics
		// report for m1.
		Client.WaitFor("m1", SearchStage.Canceled);
		int Count = Client.Of("m1").Count;
		// For 1.5 seconds after Canceled no further report may arrive, and Canceled must remain
		// the last entry.
		Thread.Sleep(1500);
		Assert.Equal(Count, Client.Of("m1").Count);
		Assert.Equal(SearchStage.Canceled, Client.Of("m1")[Count - 1]);
		Assert.Empty(Client.Found("m1"));
	}

	[Fact]
	public void MissingIndexIsReportedAndTheSearchStillCompletes()
	{
		TraceLines Trace = new TraceLines();
		System.Diagnostics.Trace.Listeners.Add(Trace);
		try
		{
			Client Client = Start(new string[] { IndexA, Path.Combine(Root, "no-such-index") }, new MasterDocument("m1", Lighthouse + Copied));
			Client.WaitFor("m1", SearchStage.Complete);

			Assert.Single(Client.Found("m1"));
			// The missing index is traced with its path, while the other index still yields its
			// document.
			Assert.Contains(Trace.Lines.ToArray(), Line => ((string)Line).Contains("Unknown Error in DotLuceneDatabase.DoSearch") && ((string)Line).Contains("no-such-index"));
		}
		finally
		{
			// Trace listeners are global, so this one is removed even when an assertion fails.
			System.Diagnostics.Trace.Listeners.Remove(Trace);
		}
	}

	[Fact]
	public void MoreMastersThanConcurrentSearchesAllComplete()
	{
		// Ten masters, each containing Copied, so each must find copy.txt exactly once.
		MasterDocument[] Masters = new MasterDocument[10];
		for (int i = 0; i < Masters.Length; i++)
			Masters[i] = new MasterDocument("m" + i, "Master number " + i + " says: " + Copied);
		Client Client = Start(new string[] { IndexA }, Masters);

		foreach (MasterDocument Master in Masters)
		{
			Client.WaitFor(Master.Guid, SearchStage.Complete);
			Assert.Single(Client.Found(Master.Guid));
		}
	}

	[Fact]
	public void QueuedSearchesStartTogetherBesideAManagerWithNothingQueued()
	{
		// A first session with no masters is started and left idle for 200 ms before the real one.
		Start(new string[] { IndexA });
		Thread.Sleep(200);
		Client Client = Start(new string[] { IndexA }, new MasterDocument("m1", Lighthouse + Copied),
			new MasterDocument("m2", Copied), new MasterDocument("m3", Cranes + ". " + Copied));

		foreach (string m in new string[] { "m1", "m2", "m3" })
			Client.WaitFor(m, SearchStage.Complete);
		// All three were started at once, before any of them was complete.
		Assert.True(Client.Stages.LastIndexOf(SearchStage.InitialQueries) < Client.Stages.IndexOf(SearchStage.Complete));
	}
}
