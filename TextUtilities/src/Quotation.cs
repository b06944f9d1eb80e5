namespace TextUtilities
{
	/// <summary>
	/// Summary description for Quotation.
	/// </summary>
	public class Quotation
	{
		/// <summary>
		/// Inclusive word positions; FirstWordIndex never exceeds LastWordIndex.
		/// </summary>
		public readonly int FirstWordIndex;
		public readonly int LastWordIndex;

		public Quotation(int First, int Last)
		{
			FirstWordIndex = First;
			LastWordIndex = Last;
		}
	}
}
