using System;
using System.Collections;

using TextUtilities;

namespace Queries
{
	/// <summary>
	/// Generates a full set of queries for any given text.
	/// </summary>
	public class QueryBuilder
	{
		private const int OptimalFragmentSize = 45;

		/// <summary>
		/// Contains the full text and its word map.
		/// </summary>
		public readonly Extractor Extractor;

		/// <summary>
		/// Contains the fragments.
		/// </summary>
		private ArrayList m_Fragments;

		/// <summary>
		/// Contains the fragment passes (shatterings).
		/// </summary>
		private ArrayList m_FragmentQueryPasses;

		/// <summary>
		/// Contains the last Query ID.
		/// </summary>
		private int m_iCurrentQueryID;

		/// <summary>
		/// Initializes a new instance of the <see cref="Queries.QueryBuilder">QueryBuilder</see> class.
		/// </summary>
		/// <param name="sText">The text to generate the queries from.</param>
		public QueryBuilder( string sText )
		{
			this.m_iCurrentQueryID = 0;

			this.Extractor = new Extractor( sText );
		}

		internal bool ShrinkFragment( ref Fragment Fragment )
		{
			// Inclusive size: indices 5 to 8 give 4 words.
			int FragmentSize = Fragment.LastWordIndex - Fragment.FirstWordIndex + 1;

			if( FragmentSize != 1 )
			{
				// Ranges of two or three words lose one word from whichever end is shorter in the
				// source text.
				if( FragmentSize < 4 )
				{
					if( ( ( WordMapEntry ) this.Extractor.WordsMap[ Fragment.FirstWordIndex ] ).SourceLength > 
						( ( WordMapEntry ) this.Extractor.WordsMap[ Fragment.LastWordIndex ] ).SourceLength )
						Fragment.LastWordIndex --;
					else
						Fragment.FirstWordIndex ++;
				}
				else
				{
					// Trims a quarter from each end: 12 words lose 3 on each side, leaving 6.
					int ShringingAmount = FragmentSize / 4;
					Fragment.FirstWordIndex += ShringingAmount;
					Fragment.LastWordIndex -= ShringingAmount;
				}

				return true;
			}

			// A one-word range cannot shrink further.
			return false;
		}

		internal bool ExpandFragment( ref Fragment Fragment )
		{
			int FragmentSize = Fragment.LastWordIndex - Fragment.FirstWordIndex + 1;

			// Grows by a quarter on each side, at least one word: 12 words grow by 3 per side.
			int ExpansionAmount = FragmentSize / 4;

			if( ExpansionAmount == 0 )
				ExpansionAmount = 1;

			// An end is left in place when growing it would run before the first word or past the
			// last word.
			bool IsLowBound = ( Fragment.FirstWordIndex - ExpansionAmount < 0 );
			bool IsTopBound = ( Fragment.LastWordIndex + ExpansionAmount >= this.Extractor.WordsMap.Count );

			// Fails only when neither end can grow.
			if( IsLowBound && IsTopBound )
				return false;

			if( !IsLowBound )
				Fragment.FirstWordIndex -= ExpansionAmount;

			if( !IsTopBound )
				Fragment.LastWordIndex += ExpansionAmount;
			
			return true;
		}

		internal bool BalanceFragment( ref Fragment Fragment, Fragment BoundaryFragment )
		{
			// Positive offsets mean the range lies inside the boundary range on that side.
			int LowOffset = Fragment.FirstWordIndex - BoundaryFragment.FirstWordIndex;
			int TopOffset = BoundaryFragment.LastWordIndex - Fragment.LastWordIndex;

			// Fails when the two ranges differ by fewer than two words in total, so halving would
			// make no progress.
			if( Math.Abs( LowOffset + TopOffset ) < 2 )
				return false;

			if( Math.Abs( LowOffset ) == 1 && Math.Abs( TopOffset ) == 1 )
			{
				// With one word of difference on each side, halving would round to nothing, so
				// only the last index jumps to the boundary.
				Fragment.LastWordIndex = BoundaryFragment.LastWordIndex;
			}
			else
			{
				if( Math.Abs( LowOffset ) > 1 )
					Fragment.FirstWordIndex = BoundaryFragment.FirstWordIndex + LowOffset / 2;

				if( Math.Abs( TopOffset ) > 1 )
					Fragment.LastWordIndex = BoundaryFragment.LastWordIndex - TopOffset / 2;
			}
			
			return true;
		}

		internal int GetNextQueryID()
		{
			// Returns the current value, then increments, so IDs start at 0.
			return( this.m_iCurrentQueryID ++ );
		}
		
		public ArrayList FragmentQueryPasses
		{
			get
			{
				// Queries are built lazily on first access.
				if( this.m_FragmentQueryPasses == null )
					this.BuildQueries();

				return this.m_FragmentQueryPasses;
			}
		}

		public int TotalFragmentQueries
		{
			get
			{
				// m_Fragments is only assigned by BuildQueries, so this count is available only
				// after FragmentQueryPasses has been read.
				return( this.m_Fragments.Count );
			}
		}

		private void BuildQueries()
		{
			// Create n querys for a given text
			this.m_Fragments = new ArrayList( Extractor.Text.Length / OptimalFragmentSize + 1 );

			// Generate fragments
			int KeyWordIndex = -1;

			for( int WordIndex = 0; WordIndex < this.Extractor.WordsMap.Count; WordIndex ++ )
			{
				if( KeyWordIndex == -1 )
					KeyWordIndex = WordIndex;

				WordMapEntry KeyWord = ( WordMapEntry ) this.Extractor.WordsMap[ WordIndex ];
				int Position = KeyWord.SourcePosition + KeyWord.SourceLength;

				// A fragment closes once its text span reaches OptimalFragmentSize characters, or
				// at the last word so trailing words are kept.
				if( Position - ( ( WordMapEntry ) this.Extractor.WordsMap[ KeyWordIndex ] ).SourcePosition >= OptimalFragmentSize
					|| WordIndex + 1 == this.Extractor.WordsMap.Count )
				{
					this.m_Fragments.Add(
						new FragmentQuery(
							this,
							new Fragment( KeyWordIndex, WordIndex )
						)
					);
					
					KeyWordIndex = -1;
				}
			}

			this.m_FragmentQueryPasses = new ArrayList();
			// The index range is 0 to -1 when no words exist, which leaves one empty pass.
			this.Shatter( 0, 0, this.m_Fragments.Count - 1 );
		}

		/// <summary>
		/// Puts the middle fragment of each range into the pass for its depth, then recurses into
		/// both halves, so each pass spreads evenly over the text.
		/// </summary>
		private void Shatter( int Depth, int StartIndex, int EndIndex )
		{
			int Scope = EndIndex - StartIndex + 1;
			int MidIndex = StartIndex + ( Scope / 2 );

			// Depths are visited in order, so at most one new pass is needed.
			if( this.m_FragmentQueryPasses.Count == Depth )
				this.m_FragmentQueryPasses.Add( new Queue() );

			if( Scope == 0 )
				return;

			( this.m_FragmentQueryPasses[ Depth ] as Queue ).Enqueue( this.m_Fragments[ MidIndex ] as FragmentQuery );

			if( MidIndex > StartIndex )
				this.Shatter( Depth + 1, StartIndex, MidIndex - 1 );

			if( MidIndex < EndIndex )
				this.Shatter( Depth + 1, MidIndex + 1, EndIndex );
		}

		/// <summary>
		/// Blanked out in query strings so they cannot break the quoted phrase.
		/// </summary>
		internal static readonly char[] QuotationMarks = new char[] { '‘', '’', '‚', '‛', '“', '”', '„', '"', '«', '»', '(', ')' };
	}
}
