/*
 * Runs a search against a web search engine. DoSearch has the subclass build the query URL and
 * fetches it as HTML, and OnDataFetched reads the whole response into a string for the subclass to
 * parse. Successful fetches and reported fetch errors both end in FinishedCallback. A
 * ProcessingException either restarts the search with fresh tracking info or ends the request with
 * an abort error.
 */
using System;
using System.IO;
using System.Net;

using RemotingTypes;
using Tracing;
using Utils;

namespace Search
{
  public abstract class SearchEngineSource : WebSource
  {

    /// <summary>
    /// Null by default, and WebFetchRequest then uses a new empty container; subclasses override
    /// this to send cookies with the query.
    /// </summary>
    virtual protected CookieContainer RequestCookies { get { return null; } }

    public override void DoSearch(Request Request)
    {
      WebFetchRequest.Submit(GetSearchString(Request), WebFetchRequest.AcceptHTML, RequestCookies, 
        new WebFetchRequest.DataReadyCallback(OnDataFetched), Request, Request.Info);
    }

    private void OnDataFetched(object State, Entry Error, MemoryStream Data, CookieContainer ResponseCookies, string sMime, Tracking.Info Info)
    {
      Request Request = State as Request;

      try
      {
        if(Error == null)
        {
          StreamReader Reader = new StreamReader(Data);
          String sData = Reader.ReadToEnd();

          ProcessResults(sData, ResponseCookies, Request);

          FinishedCallback(Request, null);
          Info.WasProcessed();
        }
        else
        {
          ProcessError(Error, ResponseCookies, Request);
          Entry Entry = new RequestEntry(Info.ID, Error);
          FinishedCallback(Request, Entry);
        }
      }
      catch(ProcessingException Exception)
      {
        Info.WasProcessed(false);
        if(Exception.Retry)
        {
          Broker.Write(new RequestEntry(Info.ID, Broker.ErrorFromException("Search source error, retrying request. ", Exception)));
          // A new RequestInfo tracks the retry as its own record instead of reusing the one just
          // marked as failed.
          Request.Info = new Tracking.RequestInfo(Request);
          DoSearch(Request);
        }
        else
        {
          Entry Entry = new RequestEntry(Info.ID, Broker.ErrorFromException("Search source error, aborting request. ", Exception));
          FinishedCallback(Request, Entry);
        }
      }
    }


    protected abstract string GetSearchString(Request Request);
    protected abstract void ProcessResults(string Data, CookieContainer ResponseCookies, Request Request);

    /// <summary>
    /// Hook for subclasses to look at failed fetches; the default does nothing, and the error
    /// reaches FinishedCallback either way.
    /// </summary>
    protected virtual void ProcessError(Entry Error, CookieContainer ResponseCookies, Request Request)
    {
      return;
    }

    public override SourceType Type { get { return SourceType.SearchEngine; } }


  }
}
