namespace TextUtilities
{
	/// <summary>
	/// WordMapEntry says: word with this link is declared
	/// in text on this position.
	/// </summary>
	public class WordMapEntry
	{
		/// <summary>
		/// Null for a suspect word none of whose forms occur in the master.
		/// </summary>
		public WordLink		WordLink;
		public int			SourcePosition;
		public int			SourceLength;

		public WordMapEntry(WordLink Link, int iPosition, int iLength)
		{
			WordLink = Link;
			SourcePosition = iPosition;
			SourceLength = iLength;
		}
	}

}
