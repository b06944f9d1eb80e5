/*
 * Groups web-based search sources under one abstract base type.
 */
namespace Search
{
  public abstract class WebSource : Source
  {
  }
}
