using System;

namespace Queries
{
	/// <summary>
	/// A Query containing of n words in a 1:1 matching row.
	/// For example, "foo bar" should generate a query matching the text "foo bar".
	/// </summary>
	public class FragmentQuery : Query
	{
		/// <summary>
		/// Word range sent in the current query string.
		/// </summary>
		private Fragment CurrentFragment;
		/// <summary>
		/// Last range reported as too loose; set by MoreStrict and used as the outer bound when
		/// balancing.
		/// </summary>
		private Fragment LastTooLooseFragment;
		/// <summary>
		/// Last range reported as too strict; set by LessStrict and used as the inner bound when
		/// balancing.
		/// </summary>
		private Fragment LastTooStrictFragment;

		internal FragmentQuery( QueryBuilder Builder, Fragment QueryFragment )
			: base( Builder )
		{
			this.CurrentFragment = QueryFragment;
			this.m_QueryBuilder = Builder;
		}

		/// <summary>
		/// Generates a query with a less strict fragment range.
		/// </summary>
		/// <returns>The new query, or null if the maximal fragment size was reached.</returns>
		public override Query LessStrict()
		{
			// MemberwiseClone copies the Fragment structs by value, so adjusting the copy leaves
			// this query's ranges unchanged.
			FragmentQuery NewFragmentQuery = this.MemberwiseClone() as FragmentQuery;
			NewFragmentQuery.m_iIteration ++;
			// Cleared so ToString rebuilds the string from the adjusted range.
			NewFragmentQuery.m_sQueryString = null;
			NewFragmentQuery.LastTooStrictFragment = NewFragmentQuery.CurrentFragment;

			// Once a too-loose range is known, the answer lies between the two, so the range moves
			// halfway toward it instead of shrinking by a fixed step.
			if( NewFragmentQuery.LastTooLooseFragment.Initialized )
			{
				if( !this.m_QueryBuilder.BalanceFragment( ref NewFragmentQuery.CurrentFragment, NewFragmentQuery.LastTooLooseFragment ) )
					return null;
			}
			else
				if( !this.m_QueryBuilder.ShrinkFragment( ref NewFragmentQuery.CurrentFragment ) )
					return null;

			return NewFragmentQuery;
		}

		/// <summary>
		/// Generates a query with a more strict fragment range.
		/// </summary>
		/// <returns>The new query, or null if the minimal fragment size was reached.</returns>
		public override Query MoreStrict()
		{
			FragmentQuery NewFragmentQuery = this.MemberwiseClone() as FragmentQuery;
			NewFragmentQuery.m_iIteration ++;
			NewFragmentQuery.m_sQueryString = null;
			// The range before adjustment becomes the too-loose bound for later LessStrict calls.
			NewFragmentQuery.LastTooLooseFragment = NewFragmentQuery.CurrentFragment;

			// Once a too-strict range is known, the range moves halfway toward it instead of
			// widening by a fixed step.
			if( NewFragmentQuery.LastTooStrictFragment.Initialized )
			{
				if( !this.m_QueryBuilder.BalanceFragment( ref NewFragmentQuery.CurrentFragment, NewFragmentQuery.LastTooStrictFragment ) )
					return null;
			}
			else
				if( !this.m_QueryBuilder.ExpandFragment( ref NewFragmentQuery.CurrentFragment ) )
					return null;

			return NewFragmentQuery;
		}

		/// <summary>
		/// Determines wether the fragment of the query is a minimal size.
		/// </summary>
		public override bool IsMinimal
		{
			get
			{
				// True when the range covers at most three words, e.g. indices 10 to 12.
				return( this.CurrentFragment.Initialized && ( ( this.CurrentFragment.LastWordIndex - this.CurrentFragment.FirstWordIndex ) < 3 ) );
			}
		}

		/// <summary>
		/// Determines wether the fragment of the query is a maximal size.
		/// </summary>
		public override bool IsMaximal
		{
			get
			{
				// True when the range covers at least 33 words.
				return( this.CurrentFragment.Initialized && ( ( this.CurrentFragment.LastWordIndex - this.CurrentFragment.FirstWordIndex ) > 31 ) );
			}
		}

		/// <summary>
		/// Generates the string representing the query.
		/// </summary>
		/// <returns>The query string.</returns>
		public override string ToString()
		{
			if( this.m_sQueryString == null )
			{
				string RawQueryString = this.m_QueryBuilder.Extractor.GetFragment(
					this.CurrentFragment.FirstWordIndex, this.CurrentFragment.LastWordIndex );

				// Completely remove quotation marks with spaces
				char[] CharArray = RawQueryString.ToCharArray();
				int MarkPosition = 0;

				// Each search starts one past the last mark found, so every quotation mark or
				// bracket is replaced once and the loop ends at -1.
				while( ( MarkPosition = RawQueryString.IndexOfAny( QueryBuilder.QuotationMarks, MarkPosition ) ) != -1 )
				{
					CharArray[ MarkPosition ] = ' ';
					MarkPosition ++;
				}

				// Wrapped in double quotes to form an exact-phrase query; inner marks were blanked
				// so they cannot end the phrase early.
				this.m_sQueryString = '"' + new string( CharArray ) + '"';
			}

			return this.m_sQueryString;
		}

		/// <summary>
		/// Tells the mixer which queue a returned query belongs in, based on which bounds have been
		/// recorded.
		/// </summary>
		internal Type CurrentType
		{
			get
			{
				if( this.LastTooLooseFragment.Initialized && this.LastTooStrictFragment.Initialized )
					return( Type.Boxed );
				if( this.LastTooLooseFragment.Initialized )
					return( Type.Loose );
				if( this.LastTooStrictFragment.Initialized )
					return( Type.Strict );

				return( Type.Initial );
			}
		}

		internal enum Type
		{
			Initial = 0,
			Strict = 1,
			Loose = 2,
			Boxed = 3
		}
	}
}
