/*
 * Defines the serializable values that cross the connection between search client and server: the
 * master documents to check, the options for a search, progress counts, and each found document
 * with its ratings and matching spans. The two enums name the stages a master document's search
 * reports and where a found document came from. MasterDocument, SearchStatistics, CommonArea and
 * FoundDocumentInformation take their values through constructors, while SearchOptions and
 * CommonArea.Quotation are set field by field after construction.
 */
using System;

namespace RemotingTypes
{
	/// <summary>
	/// As the tests observe it, a master's reports begin with InitialQueries and end with Complete,
	/// or end with Canceled after an interrupt.
	/// </summary>
	public enum SearchStage
	{
		Queued,
		InitialQueries,
		Saturated,
		NonInitialQueries,
		Complete,
		Canceled
	}

	public enum SourceType
	{
		Local,
		Storage,
		SearchEngine
	}

	[Serializable]
	public class MasterDocument
	{
		public string	Guid;
		public string	Text;

		public MasterDocument(string Guid, string Text)
		{
			this.Guid = Guid;
			this.Text = Text;
		}
	}

	[Serializable]
	public class SearchOptions
	{
		public bool		StopOnSaturation;
		public int		MinCommonAreaLength;
		/// <summary>
		/// The tests set this to 10 and expect every reported document's FullPlagiarismRating to be
		/// at least that.
		/// </summary>
		public int		MinimalReportedPR;
		/// <summary>
		/// Percentage of all fragment queries at which the initial queries stop.
		/// </summary>
		public int		SaturationThreshold;
	}

	[Serializable]
	public class SearchStatistics
	{
		public readonly int	TotalResults;
		public readonly int	ProcessedResults;

		public SearchStatistics(int TotalResults, int ProcessedResults)
		{
			this.TotalResults = TotalResults;
			this.ProcessedResults = ProcessedResults;
		}
	}

	/// <summary>
	/// Inclusive character span of a common area, and of the context around it.
	/// </summary>
	[Serializable]
	public class CommonArea
	{
		/// <summary>
		/// StartIndex and EndIndex are both inclusive, so a span's length is EndIndex - StartIndex
		/// + 1; a span from 3 to 40 covers 38 characters.
		/// </summary>
		public readonly int	StartIndex;
		public readonly int	EndIndex;
		public readonly int	ContextStartIndex;
		public readonly int	ContextEndIndex;
		/// <summary>
		/// Set after construction; the tests see it true on a master area that lies inside curly
		/// quotation marks.
		/// </summary>
		public bool			Quotation;

		/// <summary>
		/// With no context given, the context span equals the area itself.
		/// </summary>
		public CommonArea(int StartIndex, int EndIndex) : this(StartIndex, EndIndex, StartIndex, EndIndex)
		{
		}

		public CommonArea(int StartIndex, int EndIndex, int ContextStartIndex, int ContextEndIndex)
		{
			this.StartIndex = StartIndex;
			this.EndIndex = EndIndex;
			this.ContextStartIndex = ContextStartIndex;
			this.ContextEndIndex = ContextEndIndex;
		}
	}

	[Serializable]
	public class FoundDocumentInformation
	{
		/// <summary>
		/// Ratings are whole percentages; in the tests a 27-word match in a 50-word master gives a
		/// FullPlagiarismRating of 54.
		/// </summary>
		public readonly int				FullPlagiarismRating;
		public readonly int				AdjustedPlagiarismRating;
		public readonly int				TotalQuotation;
		public readonly string			ClientSearchID;
		public readonly string			DocumentID;
		public readonly string			DescriptiveURI;
		public readonly SourceType		SourceType;
		/// <summary>
		/// QuotedAreas and MasterCommonAreas index into the master text, while FoundCommonAreas
		/// index into this document's Contents.
		/// </summary>
		public readonly CommonArea[]	QuotedAreas;
		public readonly CommonArea[]	MasterCommonAreas;
		public readonly CommonArea[]	FoundCommonAreas;
		public readonly string			Contents;

		public FoundDocumentInformation(int FullPlagiarismRating, int AdjustedPlagiarismRating,
			int TotalQuotation, string ClientSearchID, string DocumentID, string DescriptiveURI,
			SourceType SourceType, CommonArea[] QuotedAreas, CommonArea[] MasterCommonAreas,
			CommonArea[] FoundCommonAreas, string Contents)
		{
			this.FullPlagiarismRating = FullPlagiarismRating;
			this.AdjustedPlagiarismRating = AdjustedPlagiarismRating;
			this.TotalQuotation = TotalQuotation;
			this.ClientSearchID = ClientSearchID;
			this.DocumentID = DocumentID;
			this.DescriptiveURI = DescriptiveURI;
			this.SourceType = SourceType;
			this.QuotedAreas = QuotedAreas;
			this.MasterCommonAreas = MasterCommonAreas;
			this.FoundCommonAreas = FoundCommonAreas;
			this.Contents = Contents;
		}
	}
}
