/*
 * Runs one plagiarism search for a master document. Initiate starts a thread that pops queries
 * from one QueryMixer per source, submits them as Requests up to each source's parallel limit, and
 * sleeps up to five seconds between sweeps. Finished requests come back through OnRequestFinished,
 * which tightens or loosens the query or hands results to a ResultQueue; downloaded documents come
 * back through OnDocumentReady, which compares them with the master text and reports matches.
 * OnPassFinished moves the stage from InitialQueries to Saturated, the loop then moves on to
 * NonInitialQueries, and finally to Complete, while an outside Interrupt sets Canceled.
 * SetCallbacks must come before Initiate or Interrupt, since both call the stage callback.
 */
namespace Search
{
	using System;
	using System.Threading;
	using System.Collections;

	using RemotingTypes;
	using Queries;

	//----------------------------------------------------
	// class Request

	public class Request
	{
		/// <summary>
		/// Not read anywhere in this code.
		/// </summary>
		public const	int		MaxResultsNeeded	= 15;

		public int				SearchID;
		public Source			Source;
		public Query			Query;

		public	int				TotalResults;
		public	Result[]		Results;		// all of them, unlike in search results

		public  Tracking.RequestInfo	Info;
		public  int						Retries;

		public Request(Query Query, int SearchID, Source Source)
		{
			this.SearchID = SearchID;
			this.Source = Source;
			this.Query = Query;
		}
	}

	//----------------------------------------------------
	// class Search

	public class Search
	{
		/// <summary>
		/// Reported documents keyed by a fresh GUID string; written under a lock on the table from
		/// download threads.
		/// </summary>
		public	Hashtable				Documents;

		public delegate	void	DocumentReadyCallback(string sMasterDocumentID, string sDocumentID);
		public delegate	void	SearchStageCallback
			(string sSearchID, string sMasterDocumentID, SearchStage Stage);
		public delegate	void	StatisticsCallback
			(string sSearchID, string sMasterDocumentID, SearchStatistics Statistics);

		/// <summary>
		/// Request results at or above this count make the query stricter; it also caps how many
		/// results one request may queue.
		/// </summary>
		private		const int	MaxRelevantResultsCount = 10;

		private				int					m_iID;
		private				string				m_ClientSearchID;

		private				DocumentReadyCallback	m_DocumentReadyCallback;
		private				SearchStageCallback		m_SearchStageCallback;
		private				StatisticsCallback		m_StatisticsCallback;
		private				Utils.ErrorCallback		m_ErrorCallback;

		private				SearchOptions		m_Settings;
		private				MasterDocument		m_MasterDocument;
		private				QueryBuilder		m_QueryBuilder;
		private				ResultQueue			m_ResultQueue;

		private				Thread				m_SubmitQueriesThread;
		private				AutoResetEvent		m_SubmitQueriesEvent;

		private				Source[]			m_Sources;
		private				QueryMixer[]		m_Mixers;
		/// <summary>
		/// Per-source list of requests submitted and not yet finished; each list is locked on
		/// itself because callbacks remove entries from other threads.
		/// </summary>
		private				ArrayList[]			m_RunningRequests;

		private	volatile bool						m_bInterrupted;
		/// <summary>
		/// Maps a pass number to how many mixers have finished that pass.
		/// </summary>
		private				Hashtable			m_MixersFinishedPass;

		private				SearchStage			m_Stage;
		public  bool						Queued { get { return m_Stage == SearchStage.Queued; } }

		public Search(string sClientSearchID, int iSearchID, MasterDocument Document,
			SearchOptions Settings, Source[] Sources)
		{
			m_ClientSearchID = sClientSearchID;
			m_iID = iSearchID;
			m_MasterDocument = Document;

			m_bInterrupted = false;
			m_Settings = Settings;
			m_Sources = Sources;
		}

		public void SetCallbacks(DocumentReadyCallback DocumentReadyCallback, SearchStageCallback SearchStageCallback,
			StatisticsCallback StatisticsCallback,
			Utils.ErrorCallback ErrorCallback)
		{
			m_DocumentReadyCallback		= DocumentReadyCallback;
			m_SearchStageCallback		= SearchStageCallback;
			m_StatisticsCallback		= StatisticsCallback;
			m_ErrorCallback				= ErrorCallback;
		}

		public void Initiate()
		{
			// A search interrupted while still queued never starts its thread.
			if (m_bInterrupted)
				return;

			m_Stage = SearchStage.InitialQueries;
			m_SubmitQueriesEvent = new AutoResetEvent(false);
			m_SubmitQueriesThread = new Thread(new ThreadStart(SubmitQueries));
			m_SubmitQueriesThread.Start();
		}

		public void Interrupt()
		{
			Interrupt(true);
		}

		public bool Interrupted
		{
			get { return m_bInterrupted; }
		}

		//----------------------------------------------
		// Private methods

		private void Interrupt(bool bOutside)
		{
			m_bInterrupted		= true;

			// Both threads are woken so their loops see the flag without waiting out the
			// five-second timeout.
			if (m_ResultQueue != null)
				m_ResultQueue.Interrupt();

			if (m_SubmitQueriesEvent != null)
				m_SubmitQueriesEvent.Set();

			// An internal call on normal completion keeps the Complete stage; only an outside
			// cancel sets Canceled, and reports it.
			if (bOutside)
			{
				m_Stage				= SearchStage.Canceled;
				m_SearchStageCallback(m_ClientSearchID, m_MasterDocument.Guid, m_Stage);
			}
		}

		private void RemoveStuckRequests(int SourceIndex)
		{
			lock(m_RunningRequests[SourceIndex])
			{
				for (int i = 0; i < m_RunningRequests[SourceIndex].Count; )
				{
					Request Request = m_RunningRequests[SourceIndex][i] as Request;

					// Info is set only for web-source requests, which is why only those are
					// checked here.
					if ((DateTime.Now - Request.Info.SubmittedTime).TotalMinutes > 10.0)
					{
						string	sMessage = string.Format
							("Query [{0}] to {1} has stuck ({2})", Request.Query,
							Request.Source.SourceName, Request.Info.ToString());

						if (Request.Source.IsBlocked)
						{
							sMessage += " - source is blocked, skipping.";
							// The request stays counted, so a blocked source gets no new queries
							// while it remains.
							i++;	// no sense (and can't) remove it
						}
						else
						{
							sMessage += " - removing.";
							m_RunningRequests[SourceIndex].RemoveAt(i);
						}

						Tracing.Broker.Write(new Tracing.SearchEntry(m_iID,
							sMessage, Tracing.Severity.Warning));
					}
					else
						i++;
				}
			}
		}

		private void SubmitQueries()
		{
			// Created on the submit thread, so CurrentStatistics returns null until this point is
			// reached.
			Documents = new Hashtable();
			m_MixersFinishedPass = new Hashtable();
			m_ResultQueue = new ResultQueue(new Result.ContentsReadyCallback(OnDocumentReady));
			m_QueryBuilder = new QueryBuilder(m_MasterDocument.Text);

			m_Mixers = new QueryMixer[m_Sources.Length];
			m_RunningRequests = new ArrayList[m_Sources.Length];

			for (int i = 0; i < m_Sources.Length; i++)
			{
				QueryMixer	Mixer = new QueryMixer(m_QueryBuilder, new QueryMixer.PassFinishedCallback(OnPassFinished));
				m_Mixers[i] = Mixer;
				m_RunningRequests[i] = new ArrayList();
				// Every source reports back to the same handler, which finds the source again by
				// name.
				m_Sources[i].FinishedCallback = new Source.RequestFinishedCallback(OnRequestFinished);
			}

			m_SearchStageCallback(m_ClientSearchID, m_MasterDocument.Guid, m_Stage);
			m_StatisticsCallback(m_ClientSearchID, m_MasterDocument.Guid,
				new SearchStatistics(0, 0));

			while (!m_bInterrupted)
			{
				try
				{
					int RequestsSent;

					// Repeats sweeps until one sends nothing, so each source is filled up to
					// MaxParallelQueries before the loop checks for completion.
					do
					{
						RequestsSent = 0;

						for (int i = 0; i < m_Mixers.Length; i++)
						{
							// remove stuck requests before next submitted
							if (m_Sources[i] is WebSource)
								RemoveStuckRequests(i);

							if (m_RunningRequests[i].Count < m_Sources[i].MaxParallelQueries)
							{
								Query	Query = m_Mixers[i].Pop();

								if (Query != null)
								{
									Request Request = new Request(Query, m_iID, m_Sources[i]);

									if (m_Sources[i] is WebSource)
										Request.Info = new Tracking.RequestInfo(Request);

									RequestsSent++;

									lock (m_RunningRequests[i])
									{
										m_RunningRequests[i].Add(Request);
									}
									m_Sources[i].DoSearch(Request);
								}
							}
						}
					} while (RequestsSent > 0);

					// Finishing is considered only when nothing is running, no priority queries
					// wait and every queued result has been downloaded.
					if (NoMoreRunningQueries() && AllMixersPriorityEmpty() && (m_ResultQueue.UnprocessedResults() == 0))
					{
						// Ends the search when no queries remain at all, or when saturation was
						// reached and the settings ask to stop there.
						if (AllMixersCompletelyEmpty() || ((m_Stage == SearchStage.Saturated) &&
							(m_Settings.StopOnSaturation)))
						{
							Tracing.Broker.Write(new Tracing.SearchEntry(m_iID, "Search has finished, m_Stage was " + m_Stage,
								Tracing.Severity.Info));

							m_Stage = SearchStage.Complete;
							// Called with false so the stage stays Complete instead of becoming
							// Canceled.
							Interrupt(false);
							m_SearchStageCallback(m_ClientSearchID, m_MasterDocument.Guid, m_Stage);
						}
						else if (m_Stage == SearchStage.Saturated)
						{
							m_Stage = SearchStage.NonInitialQueries;
							m_SearchStageCallback(m_ClientSearchID, m_MasterDocument.Guid, m_Stage);

							ProceedAllMixers();
							// Setting the event makes the coming wait return at once, so the new
							// pass is submitted without delay.
							m_SubmitQueriesEvent.Set();
							Tracing.Broker.Write(new Tracing.SearchEntry(m_iID, "Search stage changed to " + m_Stage,
								Tracing.Severity.Info));
						}
					}
				}
				catch (Exception exception)
				{
					Tracing.Entry	ex = new Tracing.Entry("Exception in Search.SubmitQueries()",
						Tracing.Severity.Error,	Tracing.Broker.ErrorFromException(exception));

					Tracing.Broker.Write(new Tracing.SearchEntry(m_iID, ex));
				}

				// Woken early by finished requests, finished documents or an interrupt.
				m_SubmitQueriesEvent.WaitOne(5000, false);			// five seconds for search engines to relax ;-)
			}

			Tracing.Broker.Write(new Tracing.SearchEntry(m_iID,
				"SubmitQueries() exited because of search interruption", Tracing.Severity.Info));
		}

		private	void OnRequestFinished(Request Request, Tracing.Entry Error)
		{
			if (m_bInterrupted)
				return;

			int I;
			for (I = 0; I < m_Sources.Length; I++)
			{
				// Sources are matched by name, not by object.
				if (m_Sources[I].SourceName == Request.Source.SourceName)
					break;
			}

			try
			{
				if (Error != null)
					m_ErrorCallback(Error);
				else
				{
					// If no results - make less strict query; if too much results - more strict query.
					Query		MixerQuery = null;

					// A request with 0 results is retried looser unless minimal, one with 10 or
					// more is retried stricter unless maximal; otherwise its results, up to 10,
					// are queued. For example 25 results from a maximal query are queued, and 0
					// results from a minimal query are dropped.
					if ((Request.TotalResults == 0) && (!Request.Query.IsMinimal))
						MixerQuery = Request.Query.LessStrict();
					else if ((Request.TotalResults >= MaxRelevantResultsCount) && (!Request.Query.IsMaximal))
						MixerQuery = Request.Query.MoreStrict();
					else if (Request.TotalResults != 0)
					{
						m_ResultQueue.AddResults(Request.Results, MaxRelevantResultsCount);
						m_StatisticsCallback(m_ClientSearchID, m_MasterDocument.Guid, CurrentStatistics);
					}

					if (MixerQuery != null)
						m_Mixers[I].Push(MixerQuery);
				}
			}
			finally
			{
				// In finally so the slot is freed even if a callback throws.
				lock(m_RunningRequests[I])
				{
					m_RunningRequests[I].Remove(Request);
				}

				// Wakes the submit thread to use the freed slot.
				m_SubmitQueriesEvent.Set();
			}
		}

		private void OnDocumentReady(Result Result, Tracing.Entry Error)
		{
			if (m_bInterrupted)
				return;

			if (Error != null)
				m_ErrorCallback(Error);
			else if (Result.Contents.Length != 0)
			{
				// Contents of 300000 characters or more are skipped; the logged size is
				// Length/1024, so 400000 characters shows as 390.
				if (Result.Contents.Length < 300000)
				{
					TextUtilities.Comparer Comparer = new TextUtilities.Comparer(m_QueryBuilder.Extractor, Result.Contents);

					// Building the comparer can take long, so the flag is checked again.
					if (m_bInterrupted)
						return;

					Comparer.GetCommonAreas(
						m_Settings.MinCommonAreaLength,
						out Result.QuotedAreas,
						out Result.MasterCommonAreas,
						out Result.FoundCommonAreas,
						out Result.FullPlagiarismRating,
						out Result.AdjustedPlagiarismRating,
						out Result.TotalQuotation
					);

					string DocID = Guid.NewGuid().ToString();

					// Only documents rated at or above the configured minimum are stored and
					// reported.
					if (Result.FullPlagiarismRating >= m_Settings.MinimalReportedPR)
					{
						lock(Documents)
						{
							Documents.Add(DocID, Result);
						}

						m_DocumentReadyCallback(m_MasterDocument.Guid, DocID);
					}
				}
				else
				{
					string	Message = string.Format("Document retrieved ({0}) was too big to process " +
						"({1}kb), discarded.", Result.URI, Result.Contents.Length / 1024);

					Tracing.Broker.Write(new Tracing.SearchEntry(m_iID, Message, Tracing.Severity.Warning));
				}
			}

			if (m_bInterrupted)						// function was possibly long
				return;

			m_StatisticsCallback(m_ClientSearchID, m_MasterDocument.Guid, CurrentStatistics);
			m_SubmitQueriesEvent.Set();
		}

		private void OnPassFinished(QueryMixer CurrentMixer, int Pass)
		{
			if (!CurrentMixer.Saturated)
			{
				// WouldBe is the percentage of fragment queries processed so far; PlusOnePass is
				// the percentage one more pass would add.
				int WouldBe		= CurrentMixer.InitialQueriesProcessed * 100 / m_QueryBuilder.TotalFragmentQueries;
				int PlusOnePass	= CurrentMixer.InitialQueriesInNextPass * 100 / m_QueryBuilder.TotalFragmentQueries;

				// Grow number of queries in a pass until we're close to saturation:
				if (Math.Abs(m_Settings.SaturationThreshold - WouldBe) < Math.Abs(m_Settings.SaturationThreshold - WouldBe - PlusOnePass))
					CurrentMixer.Saturated = true;
				else
					CurrentMixer.ProceedWithNextPass();
			}

			// True only for the last mixer to finish this pass number.
			if (MixerFinishedPass(Pass) == m_Mixers.Length)
			{
				// All mixers are empty. Proceed to finding similar only if we are saturated or can't
				// continue, else proceed with next pass.
				if (m_Stage == SearchStage.InitialQueries)
				{
					// In the initial stage the loop's stage change to NonInitialQueries advances
					// every mixer, so nothing is advanced here.
					if (AllMixersSaturated())
						m_Stage = SearchStage.Saturated;
				}
				else
					ProceedAllMixers();
			}
		}

		private int MixerFinishedPass(int Pass)
		{
			int	FinishedCount;
			object	Count = m_MixersFinishedPass[Pass];

			if (Count != null)
				FinishedCount = (int)Count + 1;
			else
				FinishedCount = 1;

			m_MixersFinishedPass[Pass] = FinishedCount;

			return FinishedCount;
		}

		private bool AllMixersSaturated()
		{
			for (int i = 0; i < m_Mixers.Length; i++)
			{
				if (!m_Mixers[i].Saturated)
					return false;
			}

			return true;
		}

		private bool NoMoreRunningQueries()
		{
			for (int i = 0; i < m_RunningRequests.Length; i++)
			{
				if (m_RunningRequests[i].Count > 0)
					return false;
			}

			return true;
		}

		private bool AllMixersCompletelyEmpty()
		{
			for (int i = 0; i < m_Mixers.Length; i++)
			{
				if (!m_Mixers[i].IsCompletelyEmpty)
					return false;
			}

			return true;
		}

		private bool AllMixersPriorityEmpty()
		{
			for (int i = 0; i < m_Mixers.Length; i++)
			{
				if (!m_Mixers[i].IsPriorityEmpty)
					return false;
			}

			return true;
		}

		private void ProceedAllMixers()
		{
			for (int i = 0; i < m_Mixers.Length; i++)
			{
				m_Mixers[i].ProceedWithNextPass();
			}
		}

		//----------------------------------------------
		// Properties

		public string ClientID
		{
			get { return m_ClientSearchID; }
		}

		public MasterDocument MasterDocument
		{
			get { return m_MasterDocument; }
		}

		public	SearchStatistics CurrentStatistics
		{
			get
			{
				if (m_ResultQueue == null)
					return null;
				
				// Processed counts distinct URIs that have left the queue; 12 seen with 3 still
				// queued gives (12, 9).
				return new SearchStatistics(m_ResultQueue.TotalResults,
					m_ResultQueue.TotalResults - m_ResultQueue.UnprocessedResults());
			}
		}

		public SearchStage CurrentStage
		{
			get { return m_Stage; }
		}
	}
}
