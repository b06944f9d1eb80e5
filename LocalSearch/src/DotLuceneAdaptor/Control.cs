using Lucene.Net.Analysis.Standard;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Store;
using Lucene.Net.Util;

namespace DotLuceneAdaptor
{
	/// <summary>
	/// Searches a full-text index made by the outside indexer, in which each document has its file
	/// name stored in the field PathField and its text indexed, with StandardAnalyzer, in the field
	/// ContentsField.
	/// </summary>
	public class Control
	{
		public const string PathField = "path";
		public const string ContentsField = "contents";

		/// <summary>
		/// The file names of at most MaxResults best hits for Query, best first.
		/// </summary>
		public static string[] Search(string IndexFolder, string Query, int MaxResults)
		{
			using (FSDirectory Index = FSDirectory.Open(IndexFolder))
			using (DirectoryReader Reader = DirectoryReader.Open(Index))
			{
				IndexSearcher Searcher = new IndexSearcher(Reader);
				QueryParser Parser = new QueryParser(LuceneVersion.LUCENE_48, ContentsField, new StandardAnalyzer(LuceneVersion.LUCENE_48));
				ScoreDoc[] Hits = Searcher.Search(Parser.Parse(Query), MaxResults).ScoreDocs;

				string[] Files = new string[Hits.Length];
				for (int i = 0; i < Hits.Length; i++)
					Files[i] = Searcher.Doc(Hits[i].Doc).Get(PathField);
				return Files;
			}
		}
	}
}
