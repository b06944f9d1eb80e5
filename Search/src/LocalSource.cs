/*
 * Marks a search source as local by reporting the Local source type.
 */
using System;

using RemotingTypes;

namespace Search
{
  public abstract class LocalSource : Source
  {
    public override SourceType Type { get { return SourceType.Local; } }
  }
}
