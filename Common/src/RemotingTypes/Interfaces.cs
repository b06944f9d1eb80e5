/*
 * Declares the remote calls in both directions: a client starts a session of searches over master
 * documents and can interrupt one, and the server reports stages, statistics and found documents
 * back per master document.
 */
namespace RemotingTypes
{
	public interface IServerSearch
	{
		void InitiateSession(string sSearchID, MasterDocument[] MasterDocuments,
			SearchOptions SearchOptions, object SpecificOptions);
		void InterruptSearch(string sMasterDocumentID);
	}

	public interface IClientSearch
	{
		void ReportSearchStatistics(string sClientID, string sMasterDocumentID, SearchStatistics Statistics);
		void ReportSearchStage(string sSearchID, string sMasterDocumentID, SearchStage Stage);
		void ReportDocumentFound(string sClientID, string sMasterDocumentID, FoundDocumentInformation Document);
	}

	public interface IClientError
	{
	}
}
