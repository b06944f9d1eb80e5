/*
 * Runs a Search against a local HTTP server that serves fake results pages and documents, with a
 * test search engine that reads links from those pages and a test storage source that hands
 * documents over directly. A Listener starts one search and waits for Complete, gathering stages,
 * found documents and traced errors. The tests then check what was reported and the rows written
 * to the TrackingQueryInfo and TrackingDocumentInfo tables of the database in the ConnectionString
 * setting. Cases cover a copied web document, documents rejected by type or missing, results pages
 * that fail and are retried or aborted, and stored documents compared without download.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using RemotingTypes;
using Search;
using Xunit;

public class WebSearchTests : IDisposable
{
	public class Engine : SearchEngineSource
	{
		public readonly string Page;
		public int Throw;
		public bool Retry;

		public Engine(string Page)
		{
			this.Page = Page;
		}

		public override string SourceName { get { return "Test engine"; } }

		/// <summary>
		/// The request's query text is escaped into the q parameter of the results page address,
		/// and the query tracking rows record this address as url.
		/// </summary>
		protected override string GetSearchString(Request Request)
		{
			return Page + "?q=" + Uri.EscapeDataString(Request.Query.ToString());
		}

		protected override void ProcessResults(string Data, CookieContainer ResponseCookies, Request Request)
		{
			// Throw counts down across calls, and the page fails while the decremented value is
			// not below zero: Throw = 1 fails the first page only, Throw = 1000 fails every page,
			// and the default 0 fails none.
			if (Interlocked.Decrement(ref Throw) >= 0)
				throw new ProcessingException(Retry, "Results page not understood");

			// Every href on the page becomes a web result ranked from 1, and the link count is the
			// total.
			MatchCollection Links = Regex.Matches(Data, "href=\"([^\"]+)\"");
			Request.Results = new Result[Links.Count];
			Request.TotalResults = Links.Count;
			for (int i = 0; i < Links.Count; i++)
				Request.Results[i] = new WebResult(Request, i + 1, Links[i].Groups[1].Value);
		}
	}

	public class Storage : StorageSource
	{
		public override string SourceName { get { return "Test storage"; } }

		public override void DoSearch(Request Request)
		{
			// Returns two stored documents, with IDs 7 and 8 and their texts, and reports the
			// request finished at once, so nothing is downloaded.
			Request.Results = new Result[] {
				new StorageResult(Request, 1, 7, "Our garden club met on Sunday. " + LocalSearchTests.Copied + ".", "Anna's"),
				new StorageResult(Request, 2, 8, TextTests.Unrelated, "Bob's") };
			Request.TotalResults = Request.Results.Length;
			FinishedCallback(Request, null);
		}
	}

	/// <summary>
	/// What one search reports.
	/// </summary>
	public class Listener
	{
		public Search.Search Search;
		public readonly ArrayList Stages = ArrayList.Synchronized(new ArrayList());
		public readonly ArrayList Documents = ArrayList.Synchronized(new ArrayList());
		public readonly ArrayList Errors = ArrayList.Synchronized(new ArrayList());

		public Listener(int SearchID, params Source[] Sources)
		{
			// Each Listener builds a search for the fixed Master with the given sources, and its
			// SearchID keys the tracking rows.
			Search = new Search.Search("client", SearchID, new MasterDocument("m1", Master), LocalSearchTests.Options(), Sources);
			// The document callback looks the found document up by its ID in Search.Documents; the
			// statistics callback ignores its reports.
			Search.SetCallbacks(
				delegate(string sMaster, string sDocument) { Documents.Add(Search.Documents[sDocument]); },
				delegate(string sSearch, string sMaster, SearchStage Stage) { Stages.Add(Stage); },
				delegate(string sSearch, string sMaster, SearchStatistics Statistics) { },
				delegate(Tracing.Entry Entry) { Errors.Add(Entry.ToString()); });
			Search.Initiate();

			// Waits up to about a minute for Complete, then fails if it never came.
			for (int i = 0; i < 1200 && !Stages.Contains(SearchStage.Complete); i++)
				Thread.Sleep(50);
			Assert.Contains(SearchStage.Complete, Stages.ToArray());
		}
	}

	/// <summary>
	/// The master carries the Copied passage that copy.html and the first stored document also
	/// contain.
	/// </summary>
	public const string Master = LocalSearchTests.Lighthouse + LocalSearchTests.Copied + ". Children listened to his stories.";

	readonly HttpListener Server = new HttpListener();
	readonly string Base;
	readonly Hashtable Served = Hashtable.Synchronized(new Hashtable());
	static readonly Random Random = new Random();

	public WebSearchTests()
	{
		// Binds to port 0 to learn a free port, releases it, and serves HTTP on that port for this
		// test instance.
		TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
		Free.Start();
		Base = "http://127.0.0.1:" + ((IPEndPoint)Free.LocalEndpoint).Port + "/";
		Free.Stop();
		Server.Prefixes.Add(Base);
		Server.Start();
		// A background thread answers requests until the listener closes; xUnit makes a new
		// instance, with its own server, for each test and disposes it afterwards.
		new Thread(Serve) { IsBackground = true }.Start();
	}

	public void Dispose()
	{
		Server.Close();
	}

	void Serve()
	{
		while (Server.IsListening)
		{
			HttpListenerContext Context;
			// GetContext throws once Dispose closes the listener, which ends the thread.
			try { Context = Server.GetContext(); } catch (Exception) { return; }

			string Path = Context.Request.Url.AbsolutePath;
			lock (Served)
				Served[Path] = (Served[Path] == null ? 0 : (int)Served[Path]) + 1;

			// Documents come a little after the results pages, as over a network, so that a page's
			// row is saved before its documents' rows, which name it.
			if (Path.StartsWith("/doc/"))
				Thread.Sleep(300);

			string Type = "text/html; charset=utf-8", Body = null;
			// The good page lists one copying and one unrelated document; the bad page lists a
			// PNG, a missing page and a link that is not an address.
			switch (Path)
			{
				case "/results/good": Body = "<a href=\"" + Base + "doc/copy.html\">1</a> <a href=\"" + Base + "doc/plain.txt\">2</a>"; break;
				case "/results/bad": Body = "<a href=\"" + Base + "doc/image.png\">1</a> <a href=\"" + Base + "doc/missing.html\">2</a> <a href=\"no-address\">3</a>"; break;
				case "/doc/copy.html": Body = "<html><body><p>Our garden club met on Sunday.</p><p>" + LocalSearchTests.Copied + ".</p></body></html>"; break;
				case "/doc/plain.txt": Type = "text/plain"; Body = TextTests.Unrelated; break;
				case "/doc/image.png": Type = "image/png"; Body = "PNG"; break;
			}

			// Unknown paths get a 404 with a short body.
			byte[] Bytes = Encoding.UTF8.GetBytes(Body ?? "not found");
			Context.Response.StatusCode = Body == null ? 404 : 200;
			Context.Response.ContentType = Type;
			Context.Response.OutputStream.Write(Bytes, 0, Bytes.Length);
			Context.Response.Close();
		}
	}

	static int NewSearchID()
	{
		// Random is not thread-safe, so draws are locked; a random ID keeps each test's tracking
		// rows apart from those of earlier runs.
		lock (Random)
			return Random.Next(1, int.MaxValue);
	}

	/// <summary>
	/// The rows of a tracking table for one search, once there are at least Count of them.
	/// </summary>
	static ArrayList Rows(string Table, int SearchID, int Count)
	{
		ArrayList Rows = new ArrayList();
		// The query is repeated every 100 ms, up to 50 times, until at least Count rows exist;
		// after the last try the rows may still be fewer.
		for (int Tries = 0; Tries < 50 && Rows.Count < Count; Tries++)
		{
			Thread.Sleep(Tries == 0 ? 0 : 100);
			Rows.Clear();
			using (NpgsqlConnection Connection = new NpgsqlConnection(ConfigurationManager.AppSettings["ConnectionString"]))
			using (NpgsqlCommand Command = new NpgsqlCommand("SELECT * FROM " + Table + " WHERE SearchID = @id ORDER BY ID", Connection))
			{
				Command.Parameters.AddWithValue("id", SearchID);
				Connection.Open();
				using (NpgsqlDataReader Reader = Command.ExecuteReader())
					while (Reader.Read())
					{
						Hashtable Row = new Hashtable();
						for (int i = 0; i < Reader.FieldCount; i++)
							Row[Reader.GetName(i)] = Reader.GetValue(i);
						Rows.Add(Row);
					}
			}
		}
		return Rows;
	}

	[Fact]
	public void CopiedWebDocumentIsReportedAndTracked()
	{
		int SearchID = NewSearchID();
		Engine Engine = new Engine(Base + "results/good");
		Listener Search = new Listener(SearchID, Engine);

		Assert.Empty(Search.Errors);
		Result Found = (Result)Assert.Single(Search.Documents);
		Assert.Equal(Base + "doc/copy.html", Found.DescriptiveURI);
		Assert.True(Found.FullPlagiarismRating >= 10);
		Assert.Single(Found.MasterCommonAreas);
		// Each document is fetched exactly once, even though every served results page lists it.
		Assert.Equal(1, Served["/doc/copy.html"]);
		Assert.Equal(1, Served["/doc/plain.txt"]);

		int Pages = (int)Served["/results/good"];
		// One query row per results page served, each a quoted phrase at iteration 0.
		ArrayList Queries = Rows("TrackingQueryInfo", SearchID, Pages);
		Assert.Equal(Pages, Queries.Count);
		ArrayList QueryIDs = new ArrayList();
		foreach (Hashtable Row in Queries)
		{
			Assert.Equal("Test engine", Row["sourcename"]);
			Assert.StartsWith("\"", (string)Row["query"]);
			Assert.Equal(0, Row["iteration"]);
			Assert.True((bool)Row["successfullyfetched"]);
			Assert.StartsWith(Engine.Page + "?q=", (string)Row["url"]);
			QueryIDs.Add(Row["id"]);
		}

		ArrayList Documents = Rows("TrackingDocumentInfo", SearchID, 2);
		Assert.Equal(2, Documents.Count);
		foreach (Hashtable Row in Documents)
		{
			// Each document row points through requestid at one of this search's query rows.
			Assert.Contains(Row["requestid"], QueryIDs.ToArray());
			Assert.True((bool)Row["successfullyfetched"]);
			Assert.True((long)Row["bytesfetched"] > 0);
			// Only copy.html gets a rating; the unrelated text is saved with 0.
			if ((string)Row["url"] == Base + "doc/copy.html")
				Assert.Equal(Found.FullPlagiarismRating, Row["fullplagiarismrating"]);
			else
				Assert.Equal(0, Row["fullplagiarismrating"]);
		}
	}

	[Fact]
	public void RejectedAndMissingDocumentsAreErrorsSavedAsNotFetched()
	{
		int SearchID = NewSearchID();
		Engine Engine = new Engine(Base + "results/bad");
		Listener Search = new Listener(SearchID, Engine);

		Assert.Empty(Search.Documents);
		Assert.Contains(Search.Errors.ToArray(), e => ((string)e).Contains("Unknown ContentType [image/png]") && ((string)e).Contains("doc/image.png"));
		Assert.Contains(Search.Errors.ToArray(), e => ((string)e).Contains("Web error") && ((string)e).Contains("doc/missing.html"));
		// A link that is no address fails once, with one row.
		Assert.Single(Search.Errors.ToArray(), e => ((string)e).Contains("[no-address]"));
		// The rejected document's response was closed, and its connection with it.
		Assert.Equal(0, ServicePointManager.FindServicePoint(new Uri(Base)).CurrentConnections);

		// Three document rows, none fetched: the PNG, the 404 page and the link that is no
		// address.
		ArrayList Documents = Rows("TrackingDocumentInfo", SearchID, 3);
		Assert.Equal(3, Documents.Count);
		foreach (Hashtable Row in Documents)
			Assert.False((bool)Row["successfullyfetched"]);
	}

	[Fact]
	public void ResultsPageErrorsAreRetriedOrAborted()
	{
		int SearchID = NewSearchID();
		Engine Engine = new Engine(Base + "results/good");
		// Throw = 1 with Retry set fails the first results page once, as a retryable error.
		Engine.Throw = 1;
		Engine.Retry = true;
		Listener Search = new Listener(SearchID, Engine);

		Assert.Empty(Search.Errors);
		Assert.Single(Search.Documents);
		int Pages = (int)Served["/results/good"];
		ArrayList Queries = Rows("TrackingQueryInfo", SearchID, Pages);
		Assert.Equal(Pages, Queries.Count);
		// The failed page's query went out again, with a row of its own.
		ArrayList Failed = new ArrayList(), Fetched = new ArrayList();
		foreach (Hashtable Row in Queries)
			((bool)Row["successfullyfetched"] ? Fetched : Failed).Add(Row["query"]);
		// The single failed query text also appears among the fetched rows, because the same query
		// went out again.
		Assert.Contains(Assert.Single(Failed), Fetched.ToArray());

		Engine = new Engine(Base + "results/good");
		// Retry is false here and every page fails, so no documents are found and the error says
		// the request was aborted.
		Engine.Throw = 1000;
		SearchID = NewSearchID();
		Search = new Listener(SearchID, Engine);
		Assert.Empty(Search.Documents);
		string Aborted = (string)Array.Find(Search.Errors.ToArray(), e => ((string)e).Contains("Search source error, aborting request. Results page not understood"));
		Assert.NotNull(Aborted);
		// The error names the request, by the ID of its tracking row.
		Assert.Contains(Rows("TrackingQueryInfo", SearchID, 1).ToArray(), Row => Aborted.Contains("[RequestID: " + ((Hashtable)Row)["id"] + "]"));
	}

	[Fact]
	public void StoredDocumentsAreComparedWithoutDownload()
	{
		Listener Search = new Listener(NewSearchID(), new Storage());

		Assert.Empty(Search.Errors);
		Result Found = (Result)Assert.Single(Search.Documents);
		Assert.Equal("Anna's document from server database, ID#7", Found.DescriptiveURI);
		Assert.True(Found.FullPlagiarismRating >= 10);
		Assert.Equal(SourceType.Storage, Found.ToDocumentInfo("client", "doc").SourceType);
	}
}
