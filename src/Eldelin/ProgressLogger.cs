/*
 * Logs timed progress for named jobs, keyed by the pair of process and record names. Begin starts
 * a stopwatch and can load an expected total, either passed in or the final count that an earlier
 * End stored in EldelinRegistry. Update logs the rate and, when a total is known, an estimate of
 * the time remaining; End logs the final line, drops the key and stores the count for the next
 * run's estimate. The static dictionaries are used without locking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Base;

namespace Eldelin {
	public static class ProgressLogger {
		private static Dictionary<string, Stopwatch> _timers = new Dictionary<string, Stopwatch>();
		private static Dictionary<string, int> _totalcount = new Dictionary<string, int>();

		public static void Begin( string process_name, string records_name,bool estimate_eta = true, int? total_count = null ) {
			var key = _MakeKey( process_name, records_name );
			
			if( _timers.ContainsKey(key) )
				throw new InvalidOperationException( "process has already begun");

			_timers[ key ] = Stopwatch.StartNew();

			if( estimate_eta ) {
				// An explicit total_count is applied afterwards and replaces the stored value.
				var reg = EldelinRegistry.Get( "", key );
				if( reg.Exists ) _totalcount[ key ] = reg.Int;
			}
			if( total_count != null ) _totalcount[ key ] = total_count.Value;
		}

		public static void Update( string process_name, string records_name, int progress_count, bool final = false ) {
			var key      = _MakeKey( process_name, records_name );
			var et_sec   = _timers[ key ].ElapsedMilliseconds / 1000.0;
			// The indexer throws KeyNotFoundException if Begin was not called for this pair. The
			// rate is a whole number of items per second; e.g. 5000 items after 2.5 s gives
			// 2000/s.
			var per_sec  = (int)(progress_count / et_sec);

			if( final ) {
				Debug.WriteTrace( "[{0}] Finished processing {1:n0} {2} in {3} ({4:n0}/s).", process_name, progress_count, records_name, _FormatDuration( (int)et_sec ), per_sec );
			} else {
				int total;
				if( _totalcount.TryGetValue( key, out total ) ) {
					// E.g. a total of 10000 at progress 5000 and 2000/s gives 2.5 s, truncated to
					// 2 and shown as 00:00:02; progress past the total is clamped to zero
					// remaining.
					var remain_sec = ( Math.Max( total-progress_count, 0 ) / (double)per_sec );
					Debug.WriteTrace( "[{0}] {1:n0} {2} processed in {3} ({4:n0}/s). About {5} to go.", process_name, progress_count, records_name, _FormatDuration( (int)et_sec ), per_sec, _FormatDuration( (int)remain_sec ) );
				} else {
					Debug.WriteTrace( "[{0}] {1:n0} {2} processed in {3} ({4:n0}/s).", process_name, progress_count, records_name, _FormatDuration( (int)et_sec ), per_sec );
				}
			}
		}

		public static void End( string process_name, string records_name, int final_count, bool persist_count_for_eta = true ) {
			var key = _MakeKey( process_name, records_name );
			Update( process_name, records_name, final_count, final: true );
			// Removing the key lets Begin be called again for the same pair.
			_timers.Remove( key );
			_totalcount.Remove( key );
			if( persist_count_for_eta ) EldelinRegistry.Get( "", key ).Int = final_count;
		}

		public static string _MakeKey( string process_name, string records_name ) {
			return string.Format( "progress_{0}|{1}", process_name, records_name );
		}

		/// <summary>
		/// Formats whole seconds as a TimeSpan string, e.g. 3725 becomes "01:02:05".
		/// </summary>
		public static string _FormatDuration( int seconds ) {
			return TimeSpan.FromSeconds( seconds ).ToString();
		}
	}
}
