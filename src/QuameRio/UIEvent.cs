/*
 * Defines the event objects passed through TouchNode's dispatch: a UIEvent base carrying the Block
 * flag, the hit list and a creation time, and derived wheel and touch events that add pointer
 * coordinates and further details. MouseEnterEvent and MouseLeaveEvent do not derive from UIEvent,
 * so they carry no Block flag. The ToString overrides build bracketed one-line text descriptions.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace QuameRio {
	public class UIEvent {
		/// <summary>
		/// Set by handlers to stop propagation; TouchNode clears it between the preview and normal
		/// passes.
		/// </summary>
		public bool Block;
		public HitList Hits;
		/// <summary>
		/// Stamped with local time via DateTime.Now when the event is constructed.
		/// </summary>
		public DateTime Time;
		public UIEvent() { Time = DateTime.Now; }
		/// <summary>
		/// Property wrapper whose reads and writes go straight to the Block field.
		/// </summary>
		public bool property_block { get { return Block; } set { Block = value; } }
	}

	/// <summary>
	/// Not a UIEvent, so hover dispatch has no Block flag to stop it.
	/// </summary>
	public class MouseEnterEvent {
		public float X; public float Y;
		public HitList Hits;
		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("[MouseEnterEvent: ");
			sb.AppendFormat("X,Y: {0},{1}", X, Y);
			// Hits is printed through HitList's own ToString; a null list formats as an empty
			// string.
			sb.AppendFormat("Hits: {0}", Hits);
			sb.Append("]");
			return sb.ToString();
		}
	}

	public class MouseLeaveEvent {
	}

	public class MouseWheelEvent : UIEvent {
		public float X; public float Y;
		public double VerticalLines; public double HorizontalLines;
		public bool Reversed; public bool IsPixels;
		public WheelPhase? Phase;
		public bool HandledHorizontal; public bool HandledVertical;

		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("[MouseWheelEvent: ");
			sb.AppendFormat("X,Y: {0},{1}", X, Y);
			sb.AppendFormat(", H,V: {0},{1}", HorizontalLines, VerticalLines);
			if(Reversed) { sb.Append(", Reversed"); }
			// Always prints one of ", IsPixels" or ", IsNotPixels".
			sb.AppendFormat(", Is{0}Pixels", IsPixels ? "" : "Not");
			// E.g. X=1, Y=2, H=0, V=3, not pixels, no phase and no flags gives "[MouseWheelEvent:
			// X,Y: 1,2, H,V: 0,3, IsNotPixels, UnFinal]".
			if(Phase != null) {
				sb.AppendFormat(", Phase: {0}", Phase.Value);
			} else {
				sb.Append(", UnFinal");
			}
			if(HandledVertical) { sb.Append(", HandledVertical"); }
			// HandledHorizontal appears as ", Horizontal".
			if(HandledHorizontal) { sb.Append(", Horizontal"); }
			sb.Append("]");
			return sb.ToString();
		}
	}

	/// <summary>
	/// The five touch event classes share the same Shifted, X and Y fields and ToString layout,
	/// differing only in the printed name.
	/// </summary>
	public class TouchStartEvent : UIEvent {
		public bool Shifted;
		public float X; public float Y;
		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("[TouchStartEvent: ");
			sb.AppendFormat("X,Y: {0},{1}", X, Y);
			// E.g. X=5, Y=7 with Shifted prints "[TouchStartEvent: X,Y: 5,7, Shifted]"; floats are
			// formatted in the current culture.
			if(Shifted) { sb.Append(", Shifted"); }
			sb.Append("]");
			return sb.ToString();
		}
	}

	public class TouchDoneEvent : UIEvent {
		public bool Shifted;
		public float X; public float Y;
		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("[TouchDoneEvent: ");
			sb.AppendFormat("X,Y: {0},{1}", X, Y);
			if(Shifted) { sb.Append(", Shifted"); }
			sb.Append("]");
			return sb.ToString();
		}
	}

	/// <summary>
	/// DoTouchMove dispatches this, so a preview that sets its Block trims the hit list.
	/// </summary>
	public class TouchMoveEvent : UIEvent {
		public bool Shifted;
		public float X; public float Y;
		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("[TouchMoveEvent: ");
			sb.AppendFormat("X,Y: {0},{1}", X, Y);
			if(Shifted) { sb.Append(", Shifted"); }
			sb.Append("]");
			return sb.ToString();
		}
	}

	public class TouchRightClickEvent : UIEvent {
		public bool Shifted;
		public float X; public float Y;
		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("[TouchRightClickEvent: ");
			sb.AppendFormat("X,Y: {0},{1}", X, Y);
			if(Shifted) { sb.Append(", Shifted"); }
			sb.Append("]");
			return sb.ToString();
		}
	}

	/// <summary>
	/// Dispatched through _CommonTraversal like the right-click and wheel events.
	/// </summary>
	public class TouchDoubleClickEvent : UIEvent {
		public bool Shifted;
		public float X; public float Y;
		public override string ToString() {
			var sb = new StringBuilder();
			sb.Append("[TouchDoubleClickEvent: ");
			sb.AppendFormat("X,Y: {0},{1}", X, Y);
			if(Shifted) { sb.Append(", Shifted"); }
			sb.Append("]");
			return sb.ToString();
		}
	}
}
