/*
 * Collects results from many requests, ranks them, and downloads their contents with at most five
 * fetches in flight. AddResults records each URI in UrlCollection and files the result in
 * ResultList under a ResultToken whose weight grows each time the same URI arrives again. A
 * background thread, started by the constructor, wakes on AddResults or every five seconds, drops
 * web downloads older than ten minutes, and starts fetches from the top of the list, each on its
 * own thread. When a fetch reports back, the parent callback runs first and the result then leaves
 * both the fetching set and the list; Interrupt ends the loop.
 */
namespace Search
{
	using System;
	using System.Threading;
	using System.Collections;

	//----------------------------------------------------
	// class ResultQueue

	public class ResultQueue
	{
		private const int	MaxDocumentDownloads	= 5;

		/// <summary>
		/// Keys are ResultToken, values Result; with a null comparer keys sort by their own
		/// CompareTo, highest weight first.
		/// </summary>
		private			SortedList				ResultList;
		/// <summary>
		/// Maps URI to false while queued and true once a fetch has started; entries are never
		/// removed, so the count is every distinct URI seen.
		/// </summary>
		private			Hashtable				UrlCollection;
		private			Result.ContentsReadyCallback	ParentOnContentsReady;
		/// <summary>
		/// Results whose fetch has started and not yet reported back.
		/// </summary>
		private			ArrayList				CurrentlyFetching;
		private			Thread					m_FetchResultsThread;
		private			AutoResetEvent			m_FetchResultsEvent;
		private  volatile bool					m_bInterrupted;

		public ResultQueue(Result.ContentsReadyCallback OnContentsReady)
		{
			ResultList = new SortedList((IComparer)null);
			UrlCollection = new Hashtable();
			CurrentlyFetching = new ArrayList();
			this.ParentOnContentsReady = OnContentsReady;
			m_bInterrupted = false;

			m_FetchResultsEvent = new AutoResetEvent(false);
			m_FetchResultsThread = new Thread(new ThreadStart(FetchResultsContents));
			m_FetchResultsThread.Start();
		}

		//----------------------------------------------
		// Private

		private void RemoveStuckDocuments()
		{
			// The index advances only when nothing is removed, because RemoveAt shifts later items
			// down.
			for (int i = 0; i < CurrentlyFetching.Count; )
			{
				WebResult	Document = CurrentlyFetching[i] as WebResult;

				// only web resutls may potentially stuck and need removing
				if ((Document != null) && ((DateTime.Now -
					Document.Info.SubmittedTime).TotalMinutes > 10.0))
				{
					string	sMessage = string.Format
						("Request for document [{0}] has stuck ({1}) - removing.",
						Document.DescriptiveURI, Document.Info.ToString());

					Tracing.Broker.Write(new Tracing.SearchEntry(
						Document.Info.SearchID, sMessage, Tracing.Severity.Warning));

					CurrentlyFetching.RemoveAt(i);
					// The URI stays marked true in UrlCollection, so a dropped document is never
					// fetched again.
					ResultList.RemoveAt(ResultList.IndexOfValue(Document));
				}
				else
					i++;
			}
		}

		private void FetchResultsContents()
		{
			while(!m_bInterrupted)
			{
				try
				{
					lock(this)
					{
						// remove stuck document downloads
						RemoveStuckDocuments();

						// Scans from highest weight and stops once five fetches are running;
						// results already being fetched stay in ResultList and are skipped by
						// their true flag.
						for(int i=0; (CurrentlyFetching.Count < MaxDocumentDownloads) && (i < ResultList.Count); i++)
						{
							Result r = ResultList.GetByIndex(i) as Result;

							if (!(bool) UrlCollection[r.URI])
							{
								UrlCollection[r.URI] = true;
								CurrentlyFetching.Add(r);
								// The callback must be set before the thread starts, since
								// FetchContents throws without it.
								r.OnContentsReady = new Result.ContentsReadyCallback(OnContentsReady);

								new Thread(new ThreadStart(r.FetchContents )).Start();
							}
						}
					}
				}
				catch (Exception exception)
				{
					Tracing.Broker.Write(
						new Tracing.Entry("Exception in ResultQueue.FetchResultContents()",
						Tracing.Severity.Error,
						Tracing.Broker.ErrorFromException(exception)));
				}

				// AddResults and Interrupt both Set this event, ending the five-second wait early.
				m_FetchResultsEvent.WaitOne(5000, false);
			}
		}

		private void OnContentsReady(Result Result, Tracing.Entry Error)
		{
			// Locking the parent delegate makes documents from different fetch threads reach the
			// parent one at a time.
			lock(ParentOnContentsReady)
			{
				try
				{
					ParentOnContentsReady(Result, Error);
				}
				finally
				{
					// In finally so the fetch slot frees even when the parent callback throws.
					lock(this)
					{
						// A download removed as stuck is no longer listed when it completes.
						CurrentlyFetching.Remove(Result);
						int Index = ResultList.IndexOfValue(Result);
						if (Index >= 0)
							ResultList.RemoveAt(Index);
					}
				}
			}
		}

		//----------------------------------------------
		// Public

		public void AddResults(Result[] Results, int MaxConsideredResults)
		{
			int ProcessedCount = 0;

			lock(this)
			{
				foreach (Result Result in Results)
				{
					object	WasFetched	= UrlCollection[Result.URI];

					if ((WasFetched == null) || (!(bool)WasFetched))
					{
						ResultToken	Token;

						if (WasFetched == null)
						{
							UrlCollection.Add(Result.URI, false);

													// first time we see this result
							Token = new ResultToken();
						}
						else
						{
							// IndexOfValue uses Result.Equals, so a new Result object with the
							// same URI finds the queued one, which the new object then replaces.
							int J = ResultList.IndexOfValue(Result);
													// result already queued, but not fetched yet
							Token = (ResultToken) ResultList.GetKey(J);

							// A SortedList places a key only on insert, so the token is taken out
							// and re-added after its weight changes.
							ResultList.RemoveAt(J);
						}

						Token.AddResult(Result);
						ResultList.Add(Token, Result);

							// we don't want to take too many results into consideration
						if (++ProcessedCount >= MaxConsideredResults)
							break;
					}
				}
			}

			// Wakes the fetch thread so the new results start without the five-second wait.
			m_FetchResultsEvent.Set();
		}

		public void Interrupt()
		{
			m_bInterrupted = true;
			m_FetchResultsEvent.Set();
		}

		public int UnprocessedResults()
		{
			int Results;

			lock (this)
			{
				Results = ResultList.Count;
			}
			return Results;
		}

		public int TotalResults
		{
			// Every distinct URI ever added, fetched or not.
			get { return UrlCollection.Count; }
		}

		//----------------------------------------------
		// Helper Structure

		private class ResultToken : IComparable
		{
			private ArrayList m_Results;

			public ResultToken()
			{
				m_Results = new ArrayList();
			}

			public void AddResult(Result Result)
			{
				m_Results.Add(Result);
			}

			/// <summary>
			/// Each sighting adds 100/TotalResults of its request plus 10/Position; one result at
			/// position 2 of a request with 10 results weighs 100*0.1 + 10*0.5 = 15.
			/// </summary>
			public int SummaryWeight
			{
				get
				{
					float TotalPlacement = 0;
					float TotalRequestQueries = 0;
					foreach(Result r in m_Results)
					{
						TotalRequestQueries += 1.0f / r.ParentRequest.TotalResults;
						TotalPlacement += 1.0f / r.Position;
					}
					return (int)(TotalRequestQueries * 100 + TotalPlacement * 10);
				}
			}

			public int CompareTo(object obj)
			{
				ResultToken Token = (ResultToken) obj;
				// Subtracting this weight from the other's places heavier tokens first.
				int	iRes = Token.SummaryWeight - SummaryWeight;

				if (iRes != 0)
					return iRes;

				// Ties never return 0, so SortedList.Add does not reject two tokens of equal
				// weight as duplicate keys.
				return -1;
			}
		}
	}
}
