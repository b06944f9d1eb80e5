/*
 * Runs a query against one local index folder and fills the request with ranked file-name results.
 * Success and failure both end in one FinishedCallback.
 */
using System;
using RemotingTypes;
using Tracing;

namespace Search
{
	public class DotLuceneDatabase : LocalSource
	{
		readonly string m_IndexFolder;
		readonly string m_Name;

		public DotLuceneDatabase(string IndexFolder, string Name)
		{
			m_IndexFolder = IndexFolder;
			m_Name = Name;
		}

		public override void DoSearch(Request Request)
		{
			Error error = null;
			try {
				string[] fnames = DotLuceneAdaptor.Control.Search(m_IndexFolder, Request.Query.ToString(), Request.MaxResultsNeeded);
				Request.Results = new LocalResult[fnames.Length];
				// The total is the number of names returned.
				Request.TotalResults = fnames.Length;
				for (int i=0; i<fnames.Length; i++) {
					// Ranks start at 1, so three names get ranks 1, 2 and 3.
					Request.Results[i] = new LocalResult(Request, i + 1, fnames[i]);
				}
			} catch (Exception ex) {
				error = Broker.ErrorFromException("Unknown Error in DotLuceneDatabase.DoSearch", ex);
			}
			// The error is null on success.
			FinishedCallback(Request, error);
		}

		public override string SourceName {
			get { return "Local documents database \"" + m_Name + "\""; }
		}
	}
}
