/*
 * A fixed-capacity argument buffer that Push fills in order, with an optional name per slot. Index
 * is the next free slot and Length is the capacity.
 */
using System;
using Base;

namespace Zendazo.Runtime {
	public class ArgList {
		public static readonly ArgList Empty = new ArgList(0, null);
		
		public ArgList Previous;
		public int Length;
		public Value[] Values;
		public string[] Names;
		public int Index;

		public ArgList(int n) 
			: this(n, null) { }
		
		public ArgList(int n, ArgList previous) {
			Previous = previous;
			// Sizes of zero or less share the helper empty arrays, so any Push on such a list
			// throws IndexOutOfRangeException.
			if (n > 0) {
				Length = n;
				Values = new Value[n];
				Names = new string[n];
			}
			else {
				Length = 0;
				Values = Helpers.EmptyValues;
				Names = Helpers.EmptyStrings;
			}
		}

		/// <summary>
		/// Leaves Names[Index] null, which Function.Call treats as a positional argument.
		/// </summary>
		public void Push(Value val) {
			if (val == null) { throw new InvalidOperationException("pushed null arg"); }
			Values[Index++] = val;
		}

		public void Push(string name, Value val) {
			if (val == null) { throw new InvalidOperationException("pushed null arg"); }
			Names[Index] = name;
			Values[Index++] = val;
		}
	}
}
