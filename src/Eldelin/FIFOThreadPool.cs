/*
 * A fixed set of worker threads drains one shared queue of actions in the order they were
 * enqueued. Enqueue adds an item under _lock and pulses one waiting worker. Each worker waits on
 * that same lock, dequeues an item, runs it outside the lock, routes any exception to
 * OnUnhandledException, and records wait and run times in two stats objects. Each worker installs
 * a synchronization context whose Post re-enqueues onto this pool, so continuations posted from a
 * worker stay on the pool. Dispose sets the flag, wakes all workers and joins them; items still
 * queued at that point are not run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Base;

namespace Eldelin {
	public class FIFOThreadPool : IDisposable {
		/// <summary>
		/// Shared by every worker and assigned before any thread starts, because _Thread installs
		/// it first thing.
		/// </summary>
		private readonly _Cx _cx;

		public event Action<Exception> UnhandledException;

		protected bool _isdisposed;

		private readonly List<Thread>      _threads = new List<Thread>();
		/// <summary>
		/// Raised and lowered with Interlocked outside _lock, so UpdateStats reads it without a
		/// guarantee that it matches the queue count read in the same call.
		/// </summary>
		private          int               _busythreadcount;

		protected readonly object _lock = new object();
		private readonly Queue<_WorkItem> _workitems = new Queue<_WorkItem>();

		/// <summary>
		/// ResetStats clears only _stats; _stats_alltime is never reset, so it accumulates from
		/// construction.
		/// </summary>
		private readonly FIFOThreadPoolStats _stats         = new FIFOThreadPoolStats();
		private readonly FIFOThreadPoolStats _stats_alltime = new FIFOThreadPoolStats();

		public FIFOThreadPool( int nthreads ) {
			_cx = new _Cx( this );
			// An nthreads of zero or less starts no workers; Enqueue still accepts items, but
			// nothing runs them.
			for( var threadindex = 0; threadindex < nthreads; ++threadindex ) {
				var thread = new Thread( _Thread );
				_threads.Add( thread );
				thread.Start();
			}
		}
		void UpdateStats() {
			lock( _lock ) {
				_stats.UpdateQueueDepth( _workitems.Count );
				_stats.UpdateThreadCounts( _busythreadcount, _threads.Count - _busythreadcount );
				_stats_alltime.UpdateQueueDepth( _workitems.Count );
				_stats_alltime.UpdateThreadCounts( _busythreadcount, _threads.Count - _busythreadcount );
			}
		}
		/// <summary>
		/// Queue depth and thread counts are sampled only when a stats property is read, so a
		/// snapshot reflects the moment of the call; the clone is taken under the stats object's
		/// own lock.
		/// </summary>
		public FIFOThreadPoolStats AllTimeStats { get { UpdateStats(); return _stats_alltime.Clone(); } }
		public FIFOThreadPoolStats Stats { get { UpdateStats(); return _stats.Clone(); } }
		public void ResetStats() { _stats.Reset(); }

		public void Enqueue( Action work ) {
			lock( _lock ) {
				_workitems.Enqueue( new _WorkItem { EnqueueTime = DateTime.UtcNow, Action = work } );
				// One item was added, so waking one worker is enough; if none is waiting, a busy
				// worker finds the item when it loops back.
				Monitor.Pulse( _lock );
			}
		}

		public virtual void Dispose() {
			lock( _lock ) {
				// make this idempotent.
				if( _isdisposed )
					return;
				_isdisposed = true;

				// PulseAll makes every waiting worker recheck _isdisposed and return; the Join
				// loop below then waits for any worker still inside an action to finish it.
				Monitor.PulseAll( _lock );
			}

			foreach( var thr in _threads ) {
				thr.Join();
			}
		}

		/// <summary>
		/// A handler that throws is caught and logged, so the worker thread that called this keeps
		/// running.
		/// </summary>
		public virtual void OnUnhandledException( Exception e ) {
			try {
				if( UnhandledException != null )
					UnhandledException( e );
				else
					Log.WriteError( "Unhandled exception in FIFOThreadPool: " + e );
			} catch( Exception err ) {
				Log.WriteError( "Exception in unhandled exception handler: " + err );
			}
		}

		private void _Thread() {
			// Context stuff is per thread.
			SynchronizationContext.SetSynchronizationContext( _cx );
			while( true ) {
				_WorkItem workitem;
				lock( _lock ) {
					while( true ) {
						// The flag is checked before the queue, so after Dispose the remaining
						// items are dropped rather than drained.
						if( _isdisposed )
							return;

						if( _workitems.Count > 0 ) {
							workitem = _workitems.Dequeue();
							break;
						}
						// Wait releases _lock while blocked and reacquires it before the loop
						// rechecks both conditions, which also covers wakeups that find the queue
						// already emptied.
						Monitor.Wait( _lock );
					}
				}
				var starttime = DateTime.UtcNow;
				try {
					// The busy count covers only the action itself; the finally lowers it even
					// when the action throws.
					Interlocked.Increment( ref _busythreadcount );
					workitem.Action();
				} catch( Exception e ) {
					OnUnhandledException( e );
				} finally {
					Interlocked.Decrement( ref _busythreadcount );
					
					var endtime = DateTime.UtcNow;
					// Wait time runs from enqueue to start and run time from start to end, both in
					// milliseconds; e.g. enqueued at 0 ms, started at 40 and finished at 65 gives
					// wait 40 and proc 25.
					_stats      .Update( ( starttime - workitem.EnqueueTime ).TotalMilliseconds, ( endtime - starttime ).TotalMilliseconds );
					_stats_alltime.Update( ( starttime - workitem.EnqueueTime ).TotalMilliseconds, ( endtime - starttime ).TotalMilliseconds );
				}
			}
		}

		private sealed class _Cx : SynchronizationContext {
			private readonly FIFOThreadPool _pool;

			public _Cx( FIFOThreadPool pool ) { _pool = pool; }
			/// <summary>
			/// Returns itself rather than a copy, since the context holds only the pool reference.
			/// </summary>
			public override SynchronizationContext CreateCopy() { return this; }
			public override void Post( SendOrPostCallback d, object state ) { _pool.Enqueue( () => d( state ) ); }
			/// <summary>
			/// Synchronous dispatch is refused; only Post is supported.
			/// </summary>
			public override void Send( SendOrPostCallback d, object state ) { throw new InvalidOperationException( "send not supported on FIFOThreadPool" ); }
		}

		/// <summary>
		/// Queue entry; EnqueueTime feeds the wait-time figure.
		/// </summary>
		private struct _WorkItem {
			public DateTime EnqueueTime;
			public Action   Action;
		}
	}

	/// <summary>
	/// Accumulates per-item wait and processing times in milliseconds, plus the last sampled queue
	/// and thread counts. Every mutation and Clone locks _statslock, while the getters read the
	/// fields without it.
	/// </summary>
	public class FIFOThreadPoolStats {
		readonly 	 object _statslock = new object();
		private 	 long   _workitemsprocessed;
		private 	 double _totalproctime;
		/// <summary>
		/// Minimums start at MaxValue so the first Update replaces them; with no items processed,
		/// the Min getters return double.MaxValue.
		/// </summary>
		private      double   _minproctime = double.MaxValue;
		private 	 double _maxproctime;
		private 	 double   _totalwaittime;
		private      double   _minwaittime = double.MaxValue;
		private 	 double _maxwaittime;
		private 	 int     _queuedepth;
		private 	 int     _busythreads;
		private 	 int     _idlethreads;

		public void Reset() {
			lock( _statslock ) {
				// NB: Not implementing for _stats_alltime
				_workitemsprocessed = 0;
				_totalproctime      = 0.0;
				_minproctime        = double.MaxValue;
				_maxproctime        = 0.0;
				_totalwaittime      = 0.0;
				_minwaittime        = double.MaxValue;
				_maxwaittime        = 0.0;
				_queuedepth         = 0;
				_busythreads        = 0;
				_idlethreads        = 0;
			}
		}

		public long WorkItemsProcessed { get { return _workitemsprocessed; } }

		public int QueueDepth { get { return _queuedepth; } }

		public int BusyThreadCount { get { return _busythreads; } }

		public int IdleThreadCount { get { return _idlethreads; } }

		/// <summary>
		/// With zero items processed this is 0.0 divided by 0, which is NaN; the same holds for
		/// AverageWaitTime.
		/// </summary>
		public double AverageProcessingTime { get { return _totalproctime / _workitemsprocessed; } }

		public double MaxProcessingTime { get { return _maxproctime; } }

		public double MinProcessingTime { get { return _minproctime; } }

		public double AverageWaitTime { get { return _totalwaittime / _workitemsprocessed; } }

		public double MaxWaitTime { get { return _maxwaittime; } }

		public double MinWaitTime { get { return _minwaittime; } }

		/// <summary>
		/// MemberwiseClone is shallow, so the copy's _statslock refers to the same lock object as
		/// the original.
		/// </summary>
		internal FIFOThreadPoolStats Clone() {
			lock( _statslock )
				return (FIFOThreadPoolStats)MemberwiseClone();
		}

		internal void UpdateThreadCounts( int busythreads, int idlethreads ) {
			lock( _statslock ) {
				_busythreads = busythreads;
				_idlethreads = idlethreads;
			}
		}

		internal void UpdateQueueDepth( int len ) {
			lock( _statslock ) {
				_queuedepth = len;
			}
		}

		/// <summary>
		/// E.g. Update(40,25) then Update(10,5) gives count 2, total wait 50, min wait 10, max wait
		/// 40 and average wait 25.
		/// </summary>
		internal void Update( double waittime, double proctime ) {
			lock( _statslock ) {
				_workitemsprocessed++;

				_totalwaittime += waittime;
				_totalproctime += proctime;

				_minwaittime = Math.Min( waittime, _minwaittime );
				_maxwaittime = Math.Max( waittime, _maxwaittime );
				_minproctime = Math.Min( proctime, _minproctime );
				_maxproctime = Math.Max( proctime, _maxproctime );
			}
		}
	}
}
