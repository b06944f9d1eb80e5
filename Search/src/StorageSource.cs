/*
 * Marks a search source as storage by reporting the Storage source type.
 */
using System;

using RemotingTypes;

namespace Search
{
  public abstract class StorageSource : Source
  {
    public override SourceType Type { get { return SourceType.Storage; } }
  }
}
