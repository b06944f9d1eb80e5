/*
 * Base for every search source. Subclasses name themselves, state their type and run DoSearch,
 * then report the end of each request through FinishedCallback, passing a null error on success.
 */
using System;

using RemotingTypes;
using Tracing;

namespace Search
{
  public abstract class Source
  {

    public abstract String SourceName { get; }
    public abstract SourceType Type { get; }

    public virtual Boolean IsBlocked { get { return false; } }
    public virtual int MaxParallelQueries { get { return 3; } }

    public abstract void DoSearch(Request Request);

    public RequestFinishedCallback FinishedCallback;
    public delegate void RequestFinishedCallback(Request Request, Entry Error);


    protected class ProcessingException : Exception
    {
      public bool Retry = false;

      public ProcessingException(Boolean Retry, String Message)
        : base(Message)
      {
        this.Retry = Retry;
      }
    }

  }
}
