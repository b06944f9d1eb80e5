/*
 * Holds an inclusive range of word indices; Initialized marks it as set, unlike the default
 * struct.
 */
namespace Queries
{
	internal struct Fragment
	{
		public bool Initialized;
		public int FirstWordIndex;
		public int LastWordIndex;

		public Fragment( int FirstWordIndex, int LastWordIndex )
		{
			this.FirstWordIndex = FirstWordIndex;
			this.LastWordIndex = LastWordIndex;
			this.Initialized = true;
		}
	}
}
