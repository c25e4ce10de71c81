/*
 * Stateless helpers that scripts can call: logging, clock readings, tick-based date parsing,
 * sleeping and integer ranges. Each clock property reads DateTime.Now again on every access, so
 * two reads in one expression can disagree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Base;
using Zendazo.Runtime;

namespace Zendazo.Lib
{
	public class UtilLibrary
	{
		public object constmethod_trace(string key, object o)
		{
			Log.WriteInfo("{0}: {1}", key, o);
			// Returns its input unchanged, so a trace can wrap any expression without changing its
			// value.
			return o;
		}

		public double property_now_ms
		{
			get
			{
				// Ticks are 100 ns units, so dividing by 10,000 gives whole milliseconds,
				// truncated by integer division before the result becomes a double.
				return DateTime.Now.Ticks / 10000L;
			}
		}

		public double property_now_seconds
		{
			get
			{
				// There are 10,000,000 ticks per second, so 25,000,000 ticks gives 2 and not 2.5.
				return DateTime.Now.Ticks / 10000000L;
			}
		}

		public bool constmethod_is_null(object o)
		{
			return o == null;
		}

		public DateTime property_now_datetime
		{
			get
			{
				return DateTime.Now;
			}
		}

		public object constmethod_datetime_from_string(string str)
		{
			if (str == null)
			{
				return null;
			}
			if (str.Trim() == "")
			{
				return null;
			}
			try
			{
				// The text is read as a tick count, not as a date format: "10000000" is one second
				// after midnight on 1 January of year 1. Text that can't be parsed, or an
				// out-of-range count, lands in the catch and gives null.
				return new DateTime(long.Parse(str));
			}
			catch
			{
				return null;
			}
		}

		public void method_sleep(int ms)
		{
			Thread.Sleep(ms);
		}

		public int property_now_month
		{
			get
			{
				return DateTime.Now.Month;
			}
		}

		public int property_now_year
		{
			get
			{
				return DateTime.Now.Year;
			}
		}

		public int property_now_day
		{
			get
			{
				return DateTime.Now.Day;
			}
		}

		public int property_now_day_of_year
		{
			get
			{
				return DateTime.Now.DayOfYear;
			}
		}

		public bool constmethod_is_leap_year(int i)
		{
			return DateTime.IsLeapYear(i);
		}

		public IEnumerable<int> constmethod_range(int i)
		{
			// Yields 0 to i-1; zero or a negative i yields nothing.
			if (i > 0)
			{
				for (int a = 0; a < i; a++)
				{
					yield return a;
				}
			}
		}

		public IEnumerable<int> constmethod_range(int i, int j)
		{
			// Half-open, so range(2, 5) yields 2, 3 and 4.
			if (i < j)
			{
				for (int a = i; a < j; a++)
				{
					yield return a;
				}
			}
		}

		public IEnumerable<int> constmethod_range(int i, int j, int k)
		{
			if (i < j)
			{
				// range(0, 10, 3) yields 0, 3, 6 and 9.
				for (int a = i; a < j; a += k)
				{
					yield return a;
				}
			}
		}

		public ZendazoList constmethod_listofrange(int i)
		{
			return new ZendazoList(constmethod_range(i).Select((int x) => Value.Make(x)).ToList());
		}

		public bool is_really_false(bool? o)
		{
			// Only false gives true; both null and true give false.
			return o == false;
		}
	}
}
