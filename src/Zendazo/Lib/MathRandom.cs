/*
 * A seeded System.Random: equal seeds repeat the same doubles in [0, 1).
 */
using System;

namespace Zendazo.Lib
{
	public class MathRandom
	{
		private readonly Random _rng;

		public MathRandom(int seed)
		{
			_rng = new Random(seed);
		}

		public double constmethod_next_double()
		{
			return _rng.NextDouble();
		}
	}
}
