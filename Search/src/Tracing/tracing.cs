/*
 * Adds to Tracing.Entry two kinds of entries that each carry one extra numeric field, a search ID
 * or a request ID, exposed to the base class through FieldNames and FieldValues as parallel
 * one-element arrays.
 */
namespace Tracing
{
	//----------------------------------------------------
	// SearchEntry

	public class SearchEntry : Entry
	{
		private int	SearchID;

		public SearchEntry(int SearchID, string Message, Severity Severity) : base(Message, Severity)
		{
			this.SearchID = SearchID;
		}

		/// <summary>
		/// Wraps an existing entry, adding the search ID to it.
		/// </summary>
		public SearchEntry(int SearchID, Entry InnerEntry) : base(InnerEntry)
		{
			this.SearchID = SearchID;
		}

		protected override object[] FieldValues
		{
			get
			{
				object[] Values = new object[1];
				// Must stay at the same index as its name in FieldNames.
				Values[0] = SearchID;

				return Values;
			}
		}

		protected override string[] FieldNames
		{
			get
			{
				string[] Names = new string[1];
				Names[0] = "SearchID";

				return Names;
			}
		}
	}

	//----------------------------------------------------
	// RequestEntry

	public class RequestEntry : Entry
	{
		private int	RequestID;

		public RequestEntry(int RequestID, string Message, Severity Severity) : base(Message, Severity)
		{
			this.RequestID = RequestID;
		}

		/// <summary>
		/// Used by WebResult to tag download errors with the tracking ID.
		/// </summary>
		public RequestEntry(int RequestID, Entry InnerEntry) : base(InnerEntry)
		{
			this.RequestID = RequestID;
		}

		protected override object[] FieldValues
		{
			get
			{
				object[] Values = new object[1];
				Values[0] = RequestID;

				return Values;
			}
		}

		protected override string[] FieldNames
		{
			get
			{
				string[] Names = new string[1];
				// Pairs with Values[0] in FieldValues.
				Names[0] = "RequestID";

				return Names;
			}
		}
	}
}
