/*
 * Coordinates searches across all connected clients under one shared cap on concurrently running
 * searches. Each manager keeps its client's searches in m_Searches, keyed by master document ID,
 * and forwards search callbacks to the client while it is connected. Disconnected clears the
 * client, interrupts that client's searches and unregisters the manager. Registration, removal and
 * scheduling are queued to the thread pool and run under a lock on the static m_Managers list. A
 * round-robin pass over that list starts queued searches until the cap is reached.
 */
using System;
using System.Collections;
using System.Threading;

using RemotingTypes;
using Queries;
using Tracing;
using Utils;

namespace Search
{
  public abstract class ServerSearchManager : IServerSearch
  {
    /// <summary>
    /// The limit applies to all managers together, not to each one; TotalOngoingSearches is
    /// compared against it.
    /// </summary>
    private const int MaxConcurrentSearches = 7;

    public ServerSearchManager(Object Client)
    {
      m_Client = Client;
      m_Searches = new Hashtable();
    }

    // IServerSearch interface

    public abstract void InitiateSession(string sSearchID, MasterDocument[] MasterDocuments,
                                         SearchOptions SearchOptions, Object SpecificOptions);


    public virtual void InterruptSearch(string sMasterDocumentID)
    {
      Search Search;
      lock(m_Searches)
      {
        Search = m_Searches[sMasterDocumentID] as Search;
      
        if(Search != null)
          Search.Interrupt();
      }

      // Queued to the thread pool, so it runs after the m_Searches lock is released; an
      // interrupted search no longer counts, which frees its slot for a queued one.
      InitiateNextSearches();
    }

    // Callbacks

    public void OnStatistics(string sClientID, string sMasterDocumentID, SearchStatistics Statistics)
    {
      // Locking this keeps client reports in order with Disconnected, so nothing is reported once
      // m_Client has been set to null.
      lock(this)
      {
        if(m_Client == null)
          return;

        m_ClientSearch.ReportSearchStatistics(sClientID, sMasterDocumentID, Statistics);
      }
    }

    public void OnDocumentReady(string sMasterDocumentID, string sDocumentID)
    {
      Search Search;
      lock(m_Searches)
        Search = (Search)m_Searches[sMasterDocumentID];

      if(Search != null)
      {
        Result Result;
        lock(Search.Documents)
          Result = (Result)Search.Documents[sDocumentID];

        lock(this)
        {
          if(m_Client == null)
            return;

          m_ClientSearch.ReportDocumentFound(Search.ClientID, sMasterDocumentID, Result.ToDocumentInfo(Search.ClientID, sDocumentID));
        }
      }
    }

    public void OnSearchStage(string sSearchID, string sMasterDocumentID, SearchStage Stage)
    {
      lock(this)
      {
        if(m_Client == null)
          return;

        m_ClientSearch.ReportSearchStage(sSearchID, sMasterDocumentID, Stage);
      }

      // The end of a search triggers a scheduling pass so that another queued search can start.
      if(Stage == SearchStage.Complete)
      {
        GC.Collect();
        InitiateNextSearches();
      }
    }

    public void OnSearchError(Entry Entry)
    {
      Broker.Write(Entry);
    }

    public void Disconnected(Object Sender, bool bGraceful)
    {
      lock(this)
        m_Client = null;

      lock(m_Searches)
        foreach(Search Search in m_Searches.Values)
          Search.Interrupt();

      RemoveManager(this);
    }

    // Others

    static protected ArrayList m_Managers = new ArrayList();

    /// <summary>
    /// Registration is deferred to a pool thread; the manager joins m_Managers and gets a
    /// scheduling pass only when that work item runs.
    /// </summary>
    static protected void AddManager(ServerSearchManager Manager)
    {
      ThreadPool.QueueUserWorkItem(new WaitCallback(Sync_AddManager), Manager);
    }

    static protected void RemoveManager(ServerSearchManager Manager)
    {
      ThreadPool.QueueUserWorkItem(new WaitCallback(Sync_RemoveManager), Manager);
    }

    static protected void InitiateNextSearches()
    {
      ThreadPool.QueueUserWorkItem(new WaitCallback(Sync_InitiateNextSearches));
    }

    static void Sync_AddManager(Object Manager)
    {
      lock(m_Managers)
      {
        m_Managers.Add(Manager);
        Sync_InitiateNextSearches(null);
      }
    }

    static void Sync_RemoveManager(Object Manager)
    {
      lock(m_Managers)
      {
        m_Managers.Remove(Manager);
        Sync_InitiateNextSearches(null);
      }
    }


    /// <summary>
    /// Round-robin cursor kept across passes, so each pass resumes after the manager served last;
    /// it wraps to 0 when it runs past the end, including after removals shrink the list.
    /// </summary>
    static int m_NextManager = 0;

    static void Sync_InitiateNextSearches(Object o)
    {
      lock(m_Managers)
      {
        // c counts managers in a row that had nothing to start; when a manager starts one, c
        // starts again from 0 so the pass keeps going. The loop ends when the limit is reached or
        // every manager in a row had nothing queued.
        for(int c=0; TotalOngoingSearches<MaxConcurrentSearches && c < m_Managers.Count; c++)
        {
          if(m_NextManager >= m_Managers.Count)
            m_NextManager = 0;

          // Example with three managers and room under the cap: if the second one starts a search,
          // c is set to -1 and becomes 0 after the increment, so all three must again report
          // nothing before the pass ends.
          if((m_Managers[m_NextManager++] as ServerSearchManager).InternalInitiateNextSearch())
            c = -1;
        }
      }
    }

    static private int TotalOngoingSearches
    {
      get
      {
        int N = 0;
        lock(m_Managers)
          foreach(ServerSearchManager Manager in m_Managers)
            N += Manager.OngoingSearchesCount;

        return N;
      }
    }

    protected Object m_Client;
    protected Hashtable m_Searches;

    /// <summary>
    /// Counts searches that have left the queue and were not interrupted; only these take a slot
    /// under the cap.
    /// </summary>
    private int OngoingSearchesCount
    {
      get
      {
        int N = 0;
        lock(m_Searches)
          foreach(Search Search in m_Searches.Values)
            if(Search.Queued == false && Search.Interrupted == false)
              N++;
            
        return N;
      }
    }


    /// <summary>
    /// Starts at most one queued, uninterrupted search per call, so the round-robin pass spreads
    /// starts across managers; Hashtable enumeration order decides which search goes first.
    /// </summary>
    private bool InternalInitiateNextSearch()
    {
      lock(m_Searches)
        foreach(Search Search in m_Searches.Values)
          if(Search.Queued && Search.Interrupted == false)
          {
            Search.Initiate();
            return true;
          }

      return false;
    }

    /// <summary>
    /// Both are null when the client does not implement the interface or has disconnected.
    /// </summary>
    protected IClientSearch m_ClientSearch { get { return m_Client as IClientSearch; } }
    protected IClientError m_ClientError { get { return m_Client as IClientError; } }

  }
}
