namespace TextUtilities
{
	/// <summary>
	/// Summary description for WordLink.
	/// </summary>
	public class WordLink
	{
		/// <summary>
		/// Wordforms and WordMapEntry hold this link, so Word.Merge can re-point them all by
		/// changing Word.
		/// </summary>
		public Word Word;

		public WordLink()
		{
			Word = new Word(this);
		}
	}
}
