/*
 * Immutable, serializable three-value tuple with read-only accessors. ToString renders, for
 * example, "(1, 2,3)" and throws if a reference-type component is null.
 */
namespace Eldelin
{
	[System.Serializable]
	public struct Triple<TFirst, TSecond, TThird>
	{
		public Triple(TFirst first, TSecond second, TThird third)
		{
			_first = first;
			_second = second;
			_third = third;
		}

		public TFirst	First	{ get { return _first; } }
		public TSecond	Second	{ get { return _second; } }
		public TThird	Third	{ get { return _third; } }

		public override string ToString()
		{
			return "(" + _first.ToString() + ", " + _second.ToString() + "," + _third.ToString() + ")";
		}

		private TFirst _first;
		private TSecond _second;
		private TThird _third;
	}
}
