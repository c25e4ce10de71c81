/*
 * Represents a widget's interaction state as two bitmasks of the flag constants. PlusState holds
 * flags that are on or required, and MinusState holds flags that must be off. Set(string, bool)
 * parses a comma list of flag names into these masks, and ToString prints them back as +name and
 * -name entries. Match decides whether a pattern using both masks applies to a widget whose
 * current flags are in the other state's PlusState.
 */
using System;
using System.Collections.Generic;

namespace QuameRio {
	public struct WidgetState {

		public int PlusState;
		public int MinusState;

		public static bool operator== (WidgetState left, WidgetState right) {
			return left.PlusState == right.PlusState && left.MinusState == right.MinusState;
		}

		public static bool operator!= (WidgetState left, WidgetState right) {
			return !(left == right);
		}

		public override bool Equals(Object obj)
		{
			if(!(obj is WidgetState)) {
				return false;
			}
			var ss = ((WidgetState)obj);
			return ss.PlusState == PlusState && ss.MinusState == MinusState;
		}

		public override int GetHashCode()
		{
			// XOR of the two masks, so a state whose two masks are equal, such as Hover in both,
			// hashes to 0.
			return PlusState ^ MinusState;
		}

		public override string ToString() {
			var l = new List<string>();
			if((PlusState & Selected) != 0) {
				l.Add("+selected");
			}
			if((MinusState & Selected) != 0) {
				l.Add("-selected");
			}
			if((PlusState & Selected2) != 0) {
				l.Add("+selected2");
			}
			if((MinusState & Selected2) != 0) {
				l.Add("-selected2");
			}
			if((PlusState & Marked) != 0) {
				l.Add("+marked");
			}
			if((MinusState & Marked) != 0) {
				l.Add("-marked");
			}
			if((PlusState & Checked) != 0) {
				l.Add("+checked");
			}
			if((MinusState & Checked) != 0) {
				l.Add("-checked");
			}
			if((PlusState & Hover) != 0) {
				l.Add("+hover");
			}
			if((MinusState & Hover) != 0) {
				l.Add("-hover");
			}
			if((PlusState & Pressed) != 0) {
				l.Add("+pressed");
			}
			if((MinusState & Pressed) != 0) {
				l.Add("-pressed");
			}
			if((PlusState & Insensitive) != 0) {
				l.Add("+insensitive");
			}
			if((MinusState & Insensitive) != 0) {
				l.Add("-insensitive");
			}
			if((PlusState & LongPressed) != 0) {
				l.Add("+longpressed");
			}
			if((MinusState & LongPressed) != 0) {
				l.Add("-longpressed");
			}
			return string.Join(",", l.ToArray());
		}

		/// <summary>
		/// Each flag is a distinct bit, so flags combine with | and are tested with &amp;.
		/// </summary>
		public const int Selected = 1;
		public const int Selected2 = 2;
		public const int Marked = 4;
		public const int Checked = 8;
		public const int Hover = 16;
		public const int Pressed = 32;
		public const int Insensitive = 64;
		public const int LongPressed = 128;

		/// <summary>
		/// Default value, with both masks zero.
		/// </summary>
		public static WidgetState Empty;

		/// <summary>
		/// Only setstate.PlusState is consulted. A plus flag in the pattern requires that bit in
		/// setstate, a minus flag forbids it, and flags the pattern leaves out are ignored. For
		/// example, +pressed,-insensitive matches Pressed|Hover but not Pressed|Insensitive, and
		/// Empty matches any state.
		/// </summary>
		public static bool Match(WidgetState drawablestate, WidgetState setstate) {
			if((drawablestate.PlusState & Selected) != 0 && 
				(setstate.PlusState & Selected) == 0) {
				return false;
			}
			if((drawablestate.MinusState & Selected) != 0 && 
				(setstate.PlusState & Selected) != 0) {
				return false;
			}
			if((drawablestate.PlusState & Selected2) != 0 && 
				(setstate.PlusState & Selected2) == 0) {
				return false;
			}
			if((drawablestate.MinusState & Selected2) != 0 && 
				(setstate.PlusState & Selected2) != 0) {
				return false;
			}
			if((drawablestate.PlusState & Marked) != 0 && 
				(setstate.PlusState & Marked) == 0) {
				return false;
			}
			if((drawablestate.MinusState & Marked) != 0 && 
				(setstate.PlusState & Marked) != 0) {
				return false;
			}
			if((drawablestate.PlusState & Checked) != 0 && 
				(setstate.PlusState & Checked) == 0) {
				return false;
			}
			if((drawablestate.MinusState & Checked) != 0 && 
				(setstate.PlusState & Checked) != 0) {
				return false;
			}
			if((drawablestate.PlusState & Hover) != 0 && 
				(setstate.PlusState & Hover) == 0) {
				return false;
			}
			if((drawablestate.MinusState & Hover) != 0 && 
				(setstate.PlusState & Hover) != 0) {
				return false;
			}
			if((drawablestate.PlusState & Pressed) != 0 && 
				(setstate.PlusState & Pressed) == 0) {
				return false;
			}
			if((drawablestate.MinusState & Pressed) != 0 && 
				(setstate.PlusState & Pressed) != 0) {
				return false;
			}
			if((drawablestate.PlusState & Insensitive) != 0 && 
				(setstate.PlusState & Insensitive) == 0) {
				return false;
			}
			if((drawablestate.MinusState & Insensitive) != 0 && 
				(setstate.PlusState & Insensitive) != 0) {
				return false;
			}
			if((drawablestate.PlusState & LongPressed) != 0 && 
				(setstate.PlusState & LongPressed) == 0) {
				return false;
			}
			if((drawablestate.MinusState & LongPressed) != 0 && 
				(setstate.PlusState & LongPressed) != 0) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Backing copy for HoveredState, filled on first read.
		/// </summary>
		static WidgetState _hov;

		/// <summary>
		/// Both masks are reset first, so each call replaces the state, and null leaves it empty.
		/// Names are matched case-insensitively but not trimmed, so "hover, pressed" throws on "
		/// pressed". With support_negative, a leading + or - picks the mask, and bare names always
		/// go to PlusState. Any other token throws, including a signed name when support_negative
		/// is false and an empty token from "" or a trailing comma.
		/// </summary>
		public void Set(string val, bool support_negative) {
			PlusState = 0;
			MinusState = 0;
			if(val == null) {
				return;
			}
			var ss = val.Split(',');
			foreach(var s in ss) {
				if(support_negative) {
					switch(s.ToLower()) {
					case "-selected":
						MinusState |= Selected;
						continue;
					case "-selected2":
						MinusState |= Selected2;
						continue;
					case "-marked":
						MinusState |= Marked;
						continue;
					case "-checked":
						MinusState |= Checked;
						continue;
					case "-hover":
						MinusState |= Hover;
						continue;
					case "-pressed":
						MinusState |= Pressed;
						continue;
					case "-longpressed":
						MinusState |= LongPressed;
						continue;
					case "-insensitive":
						MinusState |= Insensitive;
						continue;
					case "+selected":
						PlusState |= Selected;
						continue;
					case "+selected2":
						PlusState |= Selected2;
						continue;
					case "+marked":
						PlusState |= Marked;
						continue;
					case "+checked":
						PlusState |= Checked;
						continue;
					case "+hover":
						PlusState |= Hover;
						continue;
					case "+pressed":
						PlusState |= Pressed;
						continue;
					case "+longpressed":
						PlusState |= LongPressed;
						continue;
					case "+insensitive":
						PlusState |= Insensitive;
						continue;
					}
				}
				// A signed token matched above continues the loop. Anything else, signed or not,
				// is tried here as a bare name.
				switch(s.ToLower()) {
				case "selected":
					PlusState |= Selected;
					continue;
				case "selected2":
					PlusState |= Selected2;
					continue;
				case "marked":
					PlusState |= Marked;
					continue;
				case "checked":
					PlusState |= Checked;
					continue;
				case "hover":
					PlusState |= Hover;
					continue;
				case "pressed":
					PlusState |= Pressed;
					continue;
				case "longpressed":
					PlusState |= LongPressed;
					continue;
				case "insensitive":
					PlusState |= Insensitive;
					continue;
				default:
					throw new Exception("invalid widget state specified: " + s);
				}
			}
		}

		public bool ContainsPlus(int s) {
			return (PlusState & s) != 0;
		}

		/// <summary>
		/// true adds the flag to PlusState and false adds it to MinusState. The opposite mask is
		/// never cleared, so setting a flag both ways leaves it in both.
		/// </summary>
		public void Set(int state, bool value) {
			if(value) {
				PlusState |= state;
			} else {
				MinusState |= state;
			}
		}

		/// <summary>
		/// value picks which mask loses the flag, matching the choice made by Set(int, bool), and
		/// the other mask is untouched.
		/// </summary>
		public void Unset(int state, bool value) {
			if(value) {
				PlusState &= ~state;
			} else {
				MinusState &= ~state;
			}
		}

		public void Clear() {
			PlusState = 0;
			MinusState = 0;
		}

		/// <summary>
		/// _hov starts equal to Empty, so the Hover bit is set on first read. The struct is
		/// returned by value, so changes to the result do not reach _hov.
		/// </summary>
		public static WidgetState HoveredState
		{
			get {
				if(_hov == Empty) {
					_hov.Set(Hover, true);
				}
				return _hov;
			}
		}
	}
}
