// The client's part of a local search, and no more: indexes a folder of documents as the outside
// indexer does, searches it for one master document through LocalServerStub, and prints what the
// search reports until it is complete.
//
// Usage: mono Example.exe <folder of documents> <master document>
using System;
using System.IO;
using System.Threading;
using DotLuceneAdaptor;
using LocalSearch;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Store;
using Lucene.Net.Util;
using RemotingTypes;
using TextUtilities;

public class Program : IClientSearch
{
	private readonly ManualResetEvent m_Complete = new ManualResetEvent(false);

	public static void Main(string[] args)
	{
		string IndexFolder = Path.Combine(Path.GetTempPath(), "example-index");
		Index(args[0], IndexFolder);

		Program Client = new Program();
		SearchOptions Options = new SearchOptions();
		Options.MinCommonAreaLength = 4;
		Options.MinimalReportedPR = 5;
		Options.SaturationThreshold = 100;

		LocalServerStub Server = new LocalServerStub(Client, new string[] { IndexFolder }, new string[] { args[0] });
		Server.InitiateSession("example", new MasterDocument[] {
			new MasterDocument(Path.GetFileName(args[1]), Convertor.ConvertToTXT(args[1])) }, Options, null);
		Client.m_Complete.WaitOne();
	}

	/// <summary>
	/// The outside indexer's part: each document's full file name stored in Control.PathField,
	/// its text indexed in Control.ContentsField.
	/// </summary>
	public static void Index(string DocumentsFolder, string IndexFolder)
	{
		IndexWriterConfig Config = new IndexWriterConfig(LuceneVersion.LUCENE_48, new StandardAnalyzer(LuceneVersion.LUCENE_48));
		Config.OpenMode = OpenMode.CREATE;

		using (FSDirectory Folder = FSDirectory.Open(IndexFolder))
		using (IndexWriter Writer = new IndexWriter(Folder, Config))
		{
			foreach (string File in System.IO.Directory.GetFiles(DocumentsFolder))
			{
				Document Document = new Document();
				Document.Add(new StringField(Control.PathField, Path.GetFullPath(File), Field.Store.YES));
				Document.Add(new TextField(Control.ContentsField, Convertor.ConvertToTXT(File), Field.Store.NO));
				Writer.AddDocument(Document);
			}
		}
	}

	public void ReportSearchStage(string sSearchID, string sMasterDocumentID, SearchStage Stage)
	{
		Console.WriteLine("{0}: stage {1}", sMasterDocumentID, Stage);
		if (Stage == SearchStage.Complete)
			m_Complete.Set();
	}

	public void ReportSearchStatistics(string sClientID, string sMasterDocumentID, SearchStatistics Statistics)
	{
		Console.WriteLine("{0}: {1} results, {2} processed", sMasterDocumentID, Statistics.TotalResults, Statistics.ProcessedResults);
	}

	public void ReportDocumentFound(string sClientID, string sMasterDocumentID, FoundDocumentInformation Document)
	{
		Console.WriteLine("{0}: found {1}, rating {2}% (adjusted {3}%), {4} common areas", sMasterDocumentID,
			Document.DescriptiveURI, Document.FullPlagiarismRating, Document.AdjustedPlagiarismRating, Document.MasterCommonAreas.Length);
	}
}
