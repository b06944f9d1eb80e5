/*
 * Hands fragment queries out to callers under a lock and takes refined ones back. Pop serves boxed
 * queries first, then loose ones, then the builder's passes in order. Push sorts each query by its
 * type into the boxed, loose or strict queue, and a query of the initial type is not kept. When a
 * pass runs out, Pop reports it through the callback and then returns null until
 * ProceedWithNextPass is called.
 */
using System;
using System.Collections;

namespace Queries
{
	public class QueryMixer
	{
		public int InitialQueriesProcessed;
		public bool Saturated;

		private readonly int InitialFragmentQueriesTotal;
		private readonly Queue InitialFragmentQueries;
		private readonly Queue BoxedFragmentQueries;
		private readonly Queue LooseFragmentQueries;
		private readonly Queue StrictFragmentQueries;
		private readonly PassFinishedCallback OnPassFinished;

		private Queue CurrentFragmentQueriesPass;
		private bool StrictQuerysTurn;
		private bool Halt;
		private int CurrentPass;

		public QueryMixer( QueryBuilder Builder, PassFinishedCallback Callback )
		{
			// Enqueue Fragment Queries
			this.InitialFragmentQueries = new Queue();

			// Each pass is cloned, so dequeuing here leaves the builder's own pass queues as they
			// were.
			foreach( Queue FragmentQueriesPass in Builder.FragmentQueryPasses )
				this.InitialFragmentQueries.Enqueue( FragmentQueriesPass.Clone() );

			this.InitialFragmentQueriesTotal = Builder.TotalFragmentQueries;
			
			// BuildQueries always adds at least one pass, so there is always a queue to take here.
			this.CurrentFragmentQueriesPass = this.InitialFragmentQueries.Dequeue() as Queue;

			this.BoxedFragmentQueries = new Queue();
			this.LooseFragmentQueries = new Queue();
			this.StrictFragmentQueries = new Queue();

			this.OnPassFinished = Callback;
		}

		/// <summary>
		/// Returns and removes the next Query.
		/// </summary>
		public Query Pop()
		{
			lock(this)
			{
				// Return queries again
				if( this.BoxedFragmentQueries.Count != 0 )
					return( this.BoxedFragmentQueries.Dequeue() as Query );

				if( this.LooseFragmentQueries.Count != 0 )
					return( this.LooseFragmentQueries.Dequeue() as Query );

				// Return query from pass queue
				while( !this.Halt && ( this.CurrentFragmentQueriesPass.Count != 0 || this.InitialFragmentQueries.Count != 0 ) )
				{
					// Reload
					if( this.CurrentFragmentQueriesPass.Count == 0 )
					{
						// Halt stops the loop right after the next pass is loaded, so this call
						// and every later one return null until ProceedWithNextPass clears it.
						this.Halt = true;
						this.OnPassFinished( this, this.CurrentPass ++ );

						// The last pass has finished, and no further queue is left to load.
						if( this.InitialFragmentQueries.Count == 0 )
							return null;

						this.CurrentFragmentQueriesPass = this.InitialFragmentQueries.Dequeue() as Queue;
					}
					else
					{
						if( this.Saturated )
						{
							// The toggle flips on each call, so while strict queries wait, every
							// other call returns one of them. If the strict queue is empty on its
							// turn, a pass query goes out instead.
							this.StrictQuerysTurn = !this.StrictQuerysTurn;

							if( this.StrictQuerysTurn && this.StrictFragmentQueries.Count != 0 )
								return( this.StrictFragmentQueries.Dequeue() as Query );
						}

						// Only queries taken from a pass are counted here, not ones that came back
						// through Push.
						this.InitialQueriesProcessed ++;
						return( this.CurrentFragmentQueriesPass.Dequeue() as Query );
					}
				}

				// Once every pass is out, the strict queries left go out too, so the mixer runs empty.
				if( !this.Halt && this.StrictFragmentQueries.Count != 0 )
					return( this.StrictFragmentQueries.Dequeue() as Query );

				return null;
			}
		}

		public void Push( Query Query )
		{
			lock(this)
			{
				FragmentQuery FragmentQuery = Query as FragmentQuery;

				// A query of the initial type matches no case, so it is dropped.
				switch( FragmentQuery.CurrentType )
				{
					case FragmentQuery.Type.Boxed:  BoxedFragmentQueries.Enqueue( FragmentQuery ); break;
					case FragmentQuery.Type.Loose:  LooseFragmentQueries.Enqueue( FragmentQuery ); break;
					case FragmentQuery.Type.Strict: StrictFragmentQueries.Enqueue( FragmentQuery ); break;
				}
			}
		}

		public void ProceedWithNextPass()
		{
			this.Halt = false;
		}

		public bool IsCompletelyEmpty
		{
			get
			{
				// Monitor locks are re-entrant, so reading IsPriorityEmpty while holding this lock
				// does not block.
				lock(this)
				{
					return(
						this.StrictFragmentQueries.Count == 0
						&& this.CurrentFragmentQueriesPass.Count == 0
						&& this.InitialFragmentQueries.Count == 0
						&& this.IsPriorityEmpty
					);
				}
			}
		}

		public bool IsPriorityEmpty
		{
			get
			{
				lock(this)
				{
					return( this.BoxedFragmentQueries.Count == 0 && this.LooseFragmentQueries.Count == 0 );
				}
			}
		}

		public int InitialQueriesInNextPass
		{
			get
			{
				lock(this)
				{
					// This is the size of the pass that loads next, or 0 once the last pass has
					// been loaded.
					if( this.InitialFragmentQueries.Count != 0 )
						return( ( this.InitialFragmentQueries.Peek() as Queue ).Count );

					return 0;
				}
			}
		}

		/// <summary>
		/// Pass numbers start at 0 and go up by one for each finished pass.
		/// </summary>
		public delegate void PassFinishedCallback( QueryMixer CurrentMixer, int Pass );
	}
}
