/*
 * Fetches one URL asynchronously with HttpWebRequest and hands the body, cookies, content type and
 * tracking info to a callback. Submit builds the fetcher and starts it. OnResponse checks the size
 * and content type against the Accept list, then OnData reads the body in 4096-byte chunks into a
 * MemoryStream until the stream ends. Each asynchronous step is watched by a thread-pool timeout
 * that carries the current CurrentStep value, and callbacks carrying an older value are ignored.
 * Timeouts restart the request a limited number of times, and results and errors reach the
 * callback through Finished.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

using Utils;

namespace Search
{
  public class WebFetchRequest
  {
    private const int BufferSize = 4096;

    /// <summary>
    /// Matched by prefix against the lower-cased response content type, so text/html; charset=utf-8
    /// is accepted under text/html.
    /// </summary>
    public static string[] AcceptDocuments = { "text/html", "text/plain", "application/rtf", "application/msword" };
    public static string[] AcceptHTML = { "text/html" };
    public static string[] AcceptJPEG = { "image/jpeg" };

    private const string UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

    private const int RequestTimeout = 60000; // one minute
    private const int RequestRetries = 2; // two extra retries, three overall

    private const long MaximumContentLength = 10485760; // 10 MB


    public delegate void DataReadyCallback(Object State, Tracing.Entry Entry, MemoryStream Data, 
                                            CookieContainer ResponseCookies, string MimeType, Tracking.Info Info);

    private readonly Uri URI;
    private readonly String[] Accept;
    private readonly DataReadyCallback Callback;
    private readonly Object State;
    private readonly Tracking.Info Info;
    private readonly CookieContainer Cookies;

    /// <summary>
    /// Volatile because timeout and I/O callbacks on pool threads replace or clear these while a
    /// fetch is running.
    /// </summary>
    private volatile HttpWebRequest Request;
    private volatile Stream ResponseStream;
    private string ContentType;

    /// <summary>
    /// Reused for every chunk, since ReadMoreData issues a new read only after OnData has copied
    /// the previous chunk into DataStream.
    /// </summary>
    private readonly byte[] Buffer;

    /// <summary>
    /// Recreated on each submit, so a restart after a timeout throws away any partly read data.
    /// </summary>
    private MemoryStream DataStream;


    public static void Submit(String URL, String[] Accept, CookieContainer RequestCookies, DataReadyCallback Callback, Object State, Tracking.Info Info)
    {
      Info.URL = URL;

      WebFetchRequest Fetcher = new WebFetchRequest(URL, Accept, RequestCookies, Callback, State, Info);
      // A request that could not be constructed has already reported its error.
      if(!Fetcher.Aborted)
        Fetcher.SubmitRequest();
    }

    private static int NextID = 0;
    private int ThisID;

    private WebFetchRequest(String URL, String[] Accept, CookieContainer RequestCookies, DataReadyCallback Callback, Object State, Tracking.Info Info)
    {
      try
      {
        ThisID = ++NextID;

        this.Callback = Callback;
        this.State = State;
        this.Info = Info;

        this.Accept = Accept;

        URI = new Uri(URL);

        // A null container is replaced with an empty one so that OnResponse can add response
        // cookies and the callback receives a container.
        Cookies = RequestCookies == null ? new CookieContainer() : RequestCookies;

        Buffer = new byte[BufferSize];

      }
      catch(Exception e)
      {
        // Set first so Submit does not start a request for a fetcher whose failure has already
        // been reported.
        Aborted = true;
        Finished("Error while constructing web request", e);
      }
    }

    /// <summary>
    /// Identifies the current asynchronous step. BeginGetResponse, BeginRead and each timeout
    /// registration carry its value as state, and a mismatch marks a stale callback; reads and
    /// timeouts both advance it.
    /// </summary>
    private volatile int CurrentStep = 0;
    /// <summary>
    /// Counts timeouts over the whole fetch, across restarts; only OnTimeout changes it, and only
    /// upward.
    /// </summary>
    private volatile int TimeOuts = 0;
    private volatile bool Aborted = false;

    private void SubmitRequest()
    {
      try
      {
        // Per-attempt state is reset here because a timeout restart calls this again on the same
        // fetcher.
        DataStream = new MemoryStream();
        ContentType = String.Empty;
        ResponseStream = null;

        Request = (HttpWebRequest)WebRequest.Create(URI);

        Request.KeepAlive = false;
        Request.Accept = String.Join(", ", Accept);
        Request.UserAgent = UserAgent;
        Request.CookieContainer = Cookies;

        // The size of the request headers is counted as bytes sent.
        Info.WasSubmitted(Request.Headers.ToByteArray().Length);

        // Passing CurrentStep as state lets OnResponse tell whether it belongs to the current
        // attempt.
        IAsyncResult ar = Request.BeginGetResponse(new AsyncCallback(OnResponse), CurrentStep);
        Stage = RequestStage.WaitingForResponse;

        // If the operation signals within RequestTimeout, OnTimeout runs with TimedOut false and
        // does nothing.
        StartMonitoring(ar.AsyncWaitHandle);
      }
      catch(Exception e)
      {
        Finished("Error while initiating web request", e);
      }
    }

    private void Finished(string sErrorMessage, Exception Exception, Tracing.Severity Severity)
    {
      Tracing.Entry Error = null;

      try
      {
        // Closed before reporting so the response stream is released whether or not all data was
        // read.
        if(ResponseStream != null)
          ResponseStream.Close();

        // An exception becomes the error entry, and a message without an exception becomes a plain
        // entry at the given severity; with neither, as in Finished(null, null) at end of data,
        // the fetch counts as successful.
        if(Exception != null)
          Error = Tracing.Broker.ErrorFromException(sErrorMessage, Exception, Severity);

        if(Error == null && sErrorMessage != null)
          Error = new Tracing.Entry(sErrorMessage, Severity);

        // The stream is passed even on error, and its length is added to BytesFetched.
        Info.WasFinished(Error == null, DataStream.Length);
        Callback(State, Error, DataStream, Cookies, ContentType, Info);
      }
      catch(Exception e)
      {
        Tracing.Error Ex = Tracing.Broker.ErrorFromException("Exception in WebFetchRequest.Finished. ", e);
        // If finishing threw, the callback is tried once more with an error entry; a failure there
        // is only written to the tracing broker.
        try
        {
          Info.WasFinished(false, 0);
          Callback(State, Ex, DataStream, Cookies, ContentType, Info);
        }
        catch(Exception e2)
        {
          Tracing.Error Ex2 = Tracing.Broker.ErrorFromException("SECOND-CHANCE EXCEPTION in WebFetchRequest.Finished. ", e2);
          Tracing.Broker.Write(Ex2);
        }
      }
    }

    private void Finished(string sErrorMessage, Exception e)
    {
      Finished(sErrorMessage, e, Tracing.Severity.Error);
    }

    private void StartMonitoring(WaitHandle AsyncWaitHandle)
    {
      // With executeOnlyOnce set to true, the wait fires once: either when the operation signals,
      // or after 60000 ms.
      ThreadPool.RegisterWaitForSingleObject(AsyncWaitHandle, new WaitOrTimerCallback(OnTimeout), CurrentStep, RequestTimeout, true);
    }

    private enum RequestStage { Initial, WaitingForResponse, WaitingForData };

    private void ReadMoreData()
    {
      // Each read gets a new step number, so a completion or timeout from an earlier step cannot
      // be mistaken for this one.
      IAsyncResult ar = ResponseStream.BeginRead(Buffer, 0, BufferSize, new AsyncCallback(OnData), ++CurrentStep);
      StartMonitoring(ar.AsyncWaitHandle);
    }

    private volatile RequestStage Stage = RequestStage.Initial;

    // Called in case of timeout and re-executes the request, or aborts it and calls Callback.

    private void OnTimeout(Object State, bool TimedOut)
    {
      if(TimedOut)
      {
        try
        {
          string sError;
          lock(this)
          {
            if((int)State != CurrentStep)
              return; // this time-out was called not a time out, but because the work was finished before the time-out ran out.

            sError = String.Format("Request for '{0}'\r\nby search ID {1} has timed out (for {2} time total) at stage '{3}'.\r\nThisID == {4}. CurrentStep == {5}. Thread == {6}.",
              URI, Info.SearchID, ++TimeOuts, Stage, ThisID, CurrentStep, Thread.CurrentThread.GetHashCode());

            // Advancing the step makes a late completion of the abandoned operation return at its
            // step check.
            CurrentStep++;

            // Aborting the request or closing the stream stops the pending operation, and its
            // callback then sees a stale step and returns.
            switch(Stage)
            {
              case RequestStage.WaitingForResponse:
                Request.Abort();
                Request = null;
                break;

              case RequestStage.WaitingForData:
                ResponseStream.Close();
                ResponseStream = null;
                break;
            }

            // TimeOuts was already incremented while the message was built, so the first timeout
            // that finds it above RequestRetries takes the abort branch.
            if(TimeOuts <= RequestRetries)
            {
              sError += " Restarting...";
              Tracing.Broker.Write(new Tracing.Entry(sError, Tracing.Severity.Warning));

              // The restart runs on the same fetcher while still holding the lock, using the
              // advanced CurrentStep.
              SubmitRequest();
            }
            else
            {
              Aborted = true;

              sError += " Aborting...";
              Tracing.Broker.Write(new Tracing.Entry(sError, Tracing.Severity.Warning));

              Finished("Request canceled, too much timeouts.", null, Tracing.Severity.Error);
            }
          }
        }
        catch(Exception e)
        {
          Tracing.Broker.Write(Tracing.Broker.ErrorFromException("Error in WebFetchRequest.OnTimeout. ", e));
        }
      }
    }

    private void OnResponse(IAsyncResult AsyncResult)
    {
      try
      {
        lock(this)
        {
          if((int)AsyncResult.AsyncState != CurrentStep)
          {
            // This can happen if our original request timed out, but then arrived anyway after the timeout request have been post.
            return;
          }

          // Checked after the step test, so a fetcher aborted after repeated timeouts ignores any
          // response that still arrives.
          if(Aborted)
            return;

          HttpWebResponse Response = (HttpWebResponse)Request.EndGetResponse(AsyncResult);
          
          Info.WasResponded(Response.Headers.ToByteArray().Length);

          Cookies.Add(Response.Cookies);

          // Lower-cased so the prefix match against Accept ignores case.
          ContentType = Response.ContentType.ToLower();


          // There is the Content Length setting, but not all servers implement is properly.
          if(Response.ContentLength > MaximumContentLength)
          {
            String sError = String.Format("Content returned from [{0}] was too long ({1}Kb).", Response.ResponseUri, Response.ContentLength);
            Response.Close();
            Finished(sError, null, Tracing.Severity.Warning);
            return;
          }


          bool bAccepted = false;

          foreach(String sType in Accept)
          {
            if(ContentType.StartsWith(sType))
            {
              bAccepted = true;
              break;
            }
          }

          if(bAccepted)
          {
            ResponseStream = Response.GetResponseStream();
            // Stage switches before the first read, so a later timeout closes the stream instead
            // of aborting the request.
            Stage = RequestStage.WaitingForData;
            ReadMoreData();
          }
          else
          {
            String sError = String.Format("Unknown ContentType [{0}] was returned from [{1}], despite our Accept header [{2}].", 
              Response.ContentType, Response.ResponseUri, String.Join(", ", Accept));
            Response.Close();
            Finished(sError, null, Tracing.Severity.Warning);
          }
        }
      }
      catch(WebException e)
      {
        // WebException covers HTTP error statuses as well as network failures.
        Finished("Web error in WebFetchRequest.OnResponse (ThisID == " + ThisID + ") (TimeOuts == " + TimeOuts + ") (CurrentStep == " + CurrentStep + ") (Thread == " + Thread.CurrentThread.GetHashCode() + ")", e);
      }
      catch(IOException e)
      {
        Finished("I/O error in WebFetchRequest.OnResponse (ThisID == " + ThisID + ") (TimeOuts == " + TimeOuts + ") (CurrentStep == " + CurrentStep + ") (Thread == " + Thread.CurrentThread.GetHashCode() + ")", e);
      }
      catch(Exception e)
      {
        Finished("Unknown error in WebFetchRequest.OnResponse (ThisID == " + ThisID + ") (TimeOuts == " + TimeOuts + ") (CurrentStep == " + CurrentStep + ")", e);
      }
    }


    private void OnData(IAsyncResult AsyncResult)
    {
      try
      {

        lock(this)
        {
          if((int)AsyncResult.AsyncState != CurrentStep)
            return;

          if(Aborted)
            return;

          int iRead = ResponseStream.EndRead(AsyncResult);

          // EndRead returns 0 at the end of the stream; any positive count is appended and another
          // read is issued.
          if(iRead > 0)
          {
            DataStream.Write(Buffer, 0, iRead);

            // Checked after every chunk because the header length may be absent or wrong; the
            // chunk that takes the total past 10485760 bytes ends the fetch with a warning.
            if(DataStream.Length > MaximumContentLength)
            {
              ResponseStream.Close();
              ResponseStream = null;

              String sError = String.Format("Maximum content length was reached (request to [{0}]).", URI);
              Finished(sError, null, Tracing.Severity.Warning);
            }
            else
              ReadMoreData();
          }
          else
          {
            // Rewound so the callback's reader starts at the first byte.
            DataStream.Seek(0, SeekOrigin.Begin);
            Finished(null, null);
          }
        }

      }
      catch(IOException e)
      {
        Finished("I/O error in WebFetchRequest.OnData (ThisID == " + ThisID + ") (TimeOuts == " + TimeOuts + ")", e);
      }
      catch(Exception e)
      {
        Finished("Unknown error in WebFetchRequest.OnData (ThisID == " + ThisID + ") (TimeOuts == " + TimeOuts + ")", e);
      }
    }


  }
}
