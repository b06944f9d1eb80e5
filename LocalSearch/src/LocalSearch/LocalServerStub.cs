/*
 * Runs searches in-process. Each master document gets its own search over freshly built local
 * database sources, one per index folder, with callbacks routed back to this manager.
 */
using System;
using Search;
using RemotingTypes;
using Tracing;
using Utils;

namespace LocalSearch
{
	public class LocalServerStub : ServerSearchManager, IServerSearch
	{
		readonly string[] m_Indexes;
		readonly string[] m_Names;

		public LocalServerStub(object Client, string[] Indexes, string[] Names) : base(Client)
		{
			m_Indexes = Indexes;
			m_Names = Names;
		}

		public override void InitiateSession(string sSearchID,MasterDocument[] MasterDocuments,
			SearchOptions SearchOptions, object SpecificOptions)
		{
			lock (m_Searches) {
				foreach (MasterDocument doc in MasterDocuments) {
					// Sources are paired by position, so m_Names must be at least as long as
					// m_Indexes.
					Source[] sources = new Source[m_Indexes.Length];
					for (int i=0; i<m_Indexes.Length; i++)
						sources[i] = new DotLuceneDatabase(m_Indexes[i], m_Names[i]);
					Search.Search search = new Search.Search(sSearchID, 0, doc, SearchOptions, sources);
					search.SetCallbacks(
						new Search.Search.DocumentReadyCallback(OnDocumentReady),
						new Search.Search.SearchStageCallback(OnSearchStage),
						new Search.Search.StatisticsCallback(OnStatistics),
						new ErrorCallback(OnSearchError));
					// A repeated document Guid replaces the earlier search.
					m_Searches[doc.Guid] = search;
				}
			}
			// Registration happens after the lock is released.
			AddManager(this);
		}
	}
}
