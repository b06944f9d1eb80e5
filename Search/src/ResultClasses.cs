namespace Search
{
	using System;

	//----------------------------------------------------
	// class Result

	public abstract class Result
	{
		/// <summary>
		/// Error is null on success; on failure Contents may still be empty.
		/// </summary>
		public delegate void	ContentsReadyCallback(Result Result, Tracing.Entry Error);

		public			string					Contents;
		/// <summary>
		/// These area arrays and the three numbers below stay unset, with both ratings at -1, until
		/// the code handling OnContentsReady writes comparison output into them.
		/// </summary>
		public			RemotingTypes.CommonArea[]	QuotedAreas;
		public			RemotingTypes.CommonArea[]	MasterCommonAreas;
		public			RemotingTypes.CommonArea[]	FoundCommonAreas;
		public			int						FullPlagiarismRating;
		public			int  					AdjustedPlagiarismRating;
		public			int						TotalQuotation;
		public			ContentsReadyCallback	OnContentsReady;
		public readonly	Request					ParentRequest;

		/// <summary>
		/// The rank of this result within its request's list; ResultQueue weights a result by
		/// 1/Position.
		/// </summary>
		protected		int  				m_iPosition;
		/// <summary>
		/// Set by subclasses once contents are available or have failed, so FetchContents does no
		/// further work afterwards.
		/// </summary>
		protected		bool				m_bContentsReady;

		public int Position
		{
			get { return m_iPosition; }
		}

		public abstract object URI { get; }
		public abstract string DescriptiveURI { get; }

		public Result(Request Request, int iPosition)
		{
			m_iPosition = iPosition;
			m_bContentsReady = false;
			ParentRequest = Request;

			Contents = string.Empty;
			AdjustedPlagiarismRating = FullPlagiarismRating = -1;
		}

		//----------------------------------------------
		// Methods

		public override bool Equals(object obj)
		{
			// Equality rests on URI alone, and obj must be a Result or the cast throws; a string
			// URI compares by text and a boxed int ID compares by value.
			return URI.Equals(((Result)obj).URI);
		}

		public override int GetHashCode()
		{
			return URI.GetHashCode();
		}

		public void FetchContents()
		{
			// Locks the result itself, the same lock WebResult.OnDataReady takes, so a fetch start
			// and a data delivery do not interleave.
			lock(this)
			{
				if (!m_bContentsReady)
				{
					// Every subclass reports through this delegate, so fetching without it is
					// refused before any work starts.
					if (OnContentsReady == null)
						throw new InvalidOperationException("FetchContents called, but OnContentsReady is not set");

					InternalFetchContents();
				}
			}
		}

		public RemotingTypes.FoundDocumentInformation ToDocumentInfo
			(string ClientSearchID, string DocumentID)
		{
			return new RemotingTypes.FoundDocumentInformation
				(FullPlagiarismRating, AdjustedPlagiarismRating, TotalQuotation,
				ClientSearchID, DocumentID, DescriptiveURI, ParentRequest.Source.Type,
				QuotedAreas, MasterCommonAreas, FoundCommonAreas, Contents);
		}

		//----------------------------------------------
		// Virtual Methods

		protected virtual void InternalFetchContents()
		{
			// The base type has no way to load contents; each subclass overrides this.
			throw new NotImplementedException("Result.InternalFetchContents()");
		}
	}

	//----------------------------------------------------
	// class WebResult

	public class WebResult : Result
	{
				string				m_sURL;
		public readonly	Tracking.DocumentInfo	Info;

		public WebResult(Request Request, int iPosition, string sURL)
			: base(Request, iPosition)
		{
			m_sURL = sURL;
			Info = new Tracking.DocumentInfo(this);
		}

		public string URL
		{
			get { return m_sURL; }
		}

		public override object URI
		{
			get { return URL; }
		}

		public override string DescriptiveURI
		{
			get { return URI.ToString(); }
		}

		protected override void InternalFetchContents()
		{
			// Only starts the download; contents arrive later in OnDataReady, and the readiness
			// flag is not set here.
			WebFetchRequest.Submit(URL, WebFetchRequest.AcceptDocuments, null,
				new WebFetchRequest.DataReadyCallback(OnDataReady), null, Info);
		}

		private void OnDataReady(object State, Tracing.Entry Error,
			System.IO.MemoryStream Data, System.Net.CookieContainer ResponseCookies,
			string sMime, Tracking.Info Info)
		{
			lock(this)
			{
				// Returning here also keeps OnContentsReady from firing a second time for this
				// result.
				if (m_bContentsReady)
					return;		// don't know how this is possible, but it does happen.

				try
				{
					// On a download error Contents keeps its empty value.
					if (Error == null)
						Contents = TextUtilities.Convertor.ConvertToTXT(Data, sMime);
				}
				catch (Exception exception)
				{
					string	sMessage = string.Format
						("Error converting contents from {0} to text.", sMime);

					// A conversion failure becomes an error entry, so it is reported the same way
					// as a failed download.
					Error = Tracing.Broker.ErrorFromException(sMessage, exception);
				}

				// Marked ready even on failure, so FetchContents will not start this download
				// again.
				m_bContentsReady = true;
			}

			// Runs outside the lock; the error gets the URL as a prefix and is wrapped with the
			// tracking ID of this download.
			if (Error != null)
			{
				Error.Prefix(string.Format
					("Error downloading [{0}]: ", m_sURL));

				Error = new Tracing.RequestEntry(Info.ID, Error);
			}

			OnContentsReady(this, Error);
			// The tracking info is marked processed only on success.
			if (Error == null)
				Info.WasProcessed();
		}
	}

	//----------------------------------------------------
	// class StorageResult

	public class StorageResult : Result
	{
		private	readonly	int		m_ID;
		private	readonly	string	m_UploadingUser;

		public StorageResult(Request Request, int iPosition,
			int iID, string sContents, string UploadingUser)
			: base(Request, iPosition)
		{
			m_ID				= iID;
			// Contents are supplied up front, so fetching only has to signal.
			Contents			= sContents;
			m_UploadingUser		= UploadingUser;
		}

		public override object URI
		{
			// The URI is the boxed database ID, so two results with the same ID are equal.
			get { return m_ID; }
		}

		public override string DescriptiveURI
		{
			get { return string.Format("{0} document from server database, ID#{1}",
				m_UploadingUser, m_ID); }
		}

		protected override void InternalFetchContents()
		{
			// Nothing to load; the callback fires synchronously on the caller's thread.
			m_bContentsReady = true;
			OnContentsReady(this, null);
		}
	}

	//----------------------------------------------------
	// class LocalResult

	public class LocalResult : Result
	{
		private readonly	string	m_File;

		public LocalResult(Request Request, int iPosition, string sFile)
			: base(Request, iPosition)
		{
			m_File		= sFile;
		}

		public override object URI
		{
			get { return m_File; }
		}

		public override string DescriptiveURI
		{
			get { return URI.ToString(); }
		}

		protected override void InternalFetchContents()
		{
			m_bContentsReady	= true;
			// Conversion runs synchronously on the thread that called FetchContents.
			Contents			= TextUtilities.Convertor.ConvertToTXT(m_File);

			OnContentsReady(this, null);
		}
	}
}
