/*
 * Times named segments and the whole run, building a one-line report. The constructor starts both
 * stopwatches. Each TimeSegment records the time since the previous segment, or since
 * construction, and restarts that clock. StopAndShouldPrint stops both, appends the total and
 * hands back the report.
 */
using System.Diagnostics;
using System.Text;

namespace Eldelin
{
    public class ProfileTimer
    {
        public int TotalMs
        {
            get
            {
                return (int)_overall.ElapsedMilliseconds;
            }
        }

        public ProfileTimer(string name)
        {
            _sb = new StringBuilder();
            _sb.Append(name + " ProfileTimer result: ");
            _overall = Stopwatch.StartNew();
            _current = Stopwatch.StartNew();
        }

        public void TimeSegment(string name)
        {
            _current.Stop();
            // Produces text such as "load ms: 12, ".
            _sb.Append(string.Format("{0} ms: {1}, ", name, _current.ElapsedMilliseconds));
            _current.Restart();
        }

        public bool StopAndShouldPrint(int time_ms, out string message)
        {
            _overall.Stop();
            _current.Stop();

            _sb.Append(string.Format("Overall ms: {0}", _overall.ElapsedMilliseconds));

            message = _sb.ToString();

            // True only when the total strictly exceeds the threshold; the message is filled in
            // either way.
            return _overall.ElapsedMilliseconds > time_ms;
        }

        private Stopwatch _overall;
        private Stopwatch _current;
        private StringBuilder _sb;
    }
}
