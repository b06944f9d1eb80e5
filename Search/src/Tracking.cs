/*
 * Records timestamps and byte counts for one fetch and stores them through database stored
 * procedures. Info keeps the Created, Submitted, Responded, Finished and Processed times; all
 * start at the creation time, and the fetch code moves them forward as work progresses. A failed
 * fetch is saved in WasFinished, while a successful one is saved only in WasProcessed. Save writes
 * the returned row ID into ID. RequestInfo and DocumentInfo save through their own procedures and
 * add query or result details.
 */
using System;


using Tracing;
using Utils;

namespace Search
{
  public class Tracking
  {
    public class Info
    {
      public Info(int iSearchID)
      {
        SearchID = iSearchID;
        // Equal starting values let ToString tell which stages have happened, because a stage
        // still equal to Created is left out.
        Processed = Finished = Responded = Submitted = Created = DateTime.Now;
      }

      public readonly int SearchID;
      /// <summary>
      /// Zero until Save stores the returned database ID; WasProcessed treats zero as not yet
      /// saved, so a failed fetch already saved in WasFinished is not saved again.
      /// </summary>
      public int ID = 0;

      public String URL;

      virtual public void Save()
      {
        ID = General.DataBase.ExecStoredProc("TrackingInfoSave",
          DBNull.Value,
          SearchID,
          Created,
          Submitted,
          Responded,
          Finished,
          Processed,
          SuccessfullyFetched,
          BytesFetched,
          URL);
      }

      protected bool SuccessfullyFetched = false;
      protected long BytesFetched = 0;

      protected DateTime Created, Submitted, Responded, Finished, Processed;


      public void WasSubmitted(long iRequestSize)
      {
        Submitted = DateTime.Now;
        // BytesFetched adds up request header, response header and body sizes, not only the body.
        BytesFetched += iRequestSize;
      }

      public void WasResponded(long iResponseSize)
      {
        Responded = DateTime.Now;
        BytesFetched += iResponseSize;
      }

      public void WasFinished(bool bSuccessfullyFetched, long iDataSize)
      {
        Finished = DateTime.Now;
        SuccessfullyFetched = bSuccessfullyFetched;
        BytesFetched += iDataSize;

        if(bSuccessfullyFetched == false)
          Save();
      }

      // not finished in case of success, but instead finished AFTER sucessful processing
      public void WasProcessed(bool bSuccessfullyProcessed)
      {
        Processed = DateTime.Now;

        // A nonzero ID means the record was already saved, as after a failed fetch; in that case
        // only the in-memory Processed time changes.
        if(ID == 0)
        {
          // On this path the processing outcome replaces the fetch outcome, so a response that was
          // fetched but could not be processed is saved as unsuccessful.
          SuccessfullyFetched = bSuccessfullyProcessed;
          Save();
        }
      }


      public void WasProcessed()
      {
        WasProcessed(true);
      }

      public String CreatedString { get { return Created.ToString(); } }
      public DateTime SubmittedTime { get { return Submitted; } }


      public override string ToString()
      {
        // H:m:s:ffff gives the hour, minute and second without padding plus four fraction digits,
        // for example 9:5:7:1234.
        string sString = "Created: " + Created.ToString("H:m:s:ffff");

        if(Submitted != Created)
          sString += ", Submitted: " + Submitted.ToString("H:m:s:ffff");

        if(Responded != Created)
          sString += ", Responded: " + Responded.ToString("H:m:s:ffff");

        if(Finished != Created)
        {
          sString += ", Finished: " + Finished.ToString("H:m:s:ffff");
          sString += SuccessfullyFetched ? " (successfully)" : " (failed)";
        }

        if(Processed != Created)
          sString += ", Processed: " + Processed.ToString("H:m:s:ffff");

        return sString;
      }

      public String RespondedString { get { return Responded.ToString(); } }
      public String FinishedString { get { return Finished.ToString(); } }
      public String ProcessedString { get { return Processed.ToString(); } }
    }


    public class RequestInfo : Info
    {
      public RequestInfo(Request Request)
        : base(Request.SearchID)
      {
        this.Request = Request;
      }

      public readonly Request Request;

      public override void Save()
      {
        ID = General.DataBase.ExecStoredProc("TrackingQueryInfoSave",
          DBNull.Value,
          Request.SearchID,
          Created,
          Submitted,
          Responded,
          Finished,
          Processed,
          SuccessfullyFetched,
          BytesFetched,
          Request.Source.SourceName,
          Request.Query.ToString(),
          Request.Query.Iteration,
          URL);
      }
    }


    public class DocumentInfo : Info
    {
      public DocumentInfo(Result Result)
        : base(Result.ParentRequest.SearchID)
      {
        this.Result = Result;
      }

      public readonly Result Result;

      public override void Save()
      {
        // The document row is linked to its parent request only if that request was saved with a
        // nonzero ID; otherwise DBNull is passed.
        object RequestID = (Result.ParentRequest.Info == null || Result.ParentRequest.Info.ID == 0) ?
          (object)DBNull.Value :
          Result.ParentRequest.Info.ID;

        ID = General.DataBase.ExecStoredProc("TrackingDocumentInfoSave", 
          RequestID,
          Result.ParentRequest.SearchID,
          Created,
          Submitted,
          Responded,
          Finished,
          Processed,
          SuccessfullyFetched,
          BytesFetched,
          URL,
          Result.FullPlagiarismRating,
          Result.AdjustedPlagiarismRating);
      }
    }
  }
}
