/*
 * Routes touch, wheel, click and hover input to the widgets in a HitList in two passes: a preview
 * pass from the last hit back to the first, then a normal pass from the first hit forward. A
 * preview that sets Block trims the list so the normal pass starts at the blocking widget, and a
 * normal handler that sets Block stops the pass. Touch start and move store the list and index in
 * __currentnode so the cancel callback given to widgets can act on them. Hover state lives in four
 * static sets that each DoMouseHover call rotates, so entered and left widgets are found by set
 * difference.
 */
using System;
using System.Collections.Generic;

namespace QuameRio {

	public static class TouchNode {

		/* Touch */

		public static void DoTouchStart(HitList hits, TouchStartEvent ev) {
			// Any tooltip is hidden as soon as a touch begins, before any widget sees the event.
			Widget.HideToolTip();

			var i = hits.Count - 1;
			for(; i >= 0; i -= 1) {
				hits[i].Widget.PreviewTouchStart(ev);
				// RemoveRange(0, i) drops the hits before index i, so the blocking widget becomes
				// index 0; e.g. with four hits and a block at i=2, the old hits[2] and hits[3]
				// remain as the new [0] and [1].
				if(ev.Block) { hits.RemoveRange(0, i); break; }
			}
			// call PreviewTouchStart for all hits in reverse order
			ev.Block = false;
			// Block was just cleared, so the forward pass stops only when a TouchStart handler
			// sets it again.
			i = 0;
			for(; i < hits.Count; i += 1) {
				// for each hit in order, call TouchStart until one does block=true
				__currentnode = Tuple.Create(hits, i);
				hits[i].Widget.TouchStart(ev, __TouchCancelChildren);
				if(ev.Block) { break; }
			}
		}

		public static void DoTouchDone(HitList hits, TouchDoneEvent ev) {
			var i = hits.Count - 1;
			for(; i >= 0; i -= 1) {
				// The Block check runs on every hit, so once a PreviewTouchDone sets it, later
				// hits in this pass and all hits in the forward pass get the cancel calls instead;
				// the list is not trimmed here.
				if(ev.Block) { hits[i].Widget.PreviewTouchCancel(); } else { hits[i].Widget.PreviewTouchDone(ev); }
				// for each hit in reverse order, call PreviewTouchCancel or PreviewTouchDone
			}
			i = 0;
			for(; i < hits.Count; i += 1) {
				if(ev.Block) { hits[i].Widget.TouchCancel(); } else { hits[i].Widget.TouchDone(ev); }
			}
			// TouchDone calls are in the same order as TouchStart calls
		}

		public static void DoTouchMove(HitList hits, TouchMoveEvent ev) {
			var i = hits.Count - 1;
			for(; i >= 0; i -= 1) {
				hits[i].Widget.PreviewTouchMove(ev);
				// Same trimming as in DoTouchStart, so only the blocking widget and the hits after
				// it see TouchMove.
				if(ev.Block) { hits.RemoveRange(0, i); break; }
			}
			ev.Block = false;
			i = 0;
			for(; i < hits.Count; i += 1) {
				__currentnode = Tuple.Create(hits, i);
				hits[i].Widget.TouchMove(ev, __TouchCancelChildren);
				if(ev.Block) { break; }
			}
		}

		/// <summary>
		/// Cancel callback for the widget at __currentnode: calls TouchCancel on every hit before
		/// that index, last to first, then removes them so that widget becomes index 0 of the list.
		/// </summary>
		private static void __TouchCancelChildren() {
			var l = __currentnode.Item1; var i = __currentnode.Item2 - 1;
			for(; i >= 0; i -= 1) {
				l[i].Widget.TouchCancel();
			}
			i = __currentnode.Item2;
			l.RemoveRange(0, i);
		}

		/* General UI Propagation */

		private static void _CommonTraversal(HitList hits, UIEvent ev, Action<Widget> preview, Action<Widget> normal) {
			// Same two-pass scheme as the touch methods but with no cancel callback; the forward
			// pass checks Block before each call, so it stops right after the handler that set it.
			var i = hits.Count - 1;
			for(; i >= 0; i -= 1) {
				preview(hits[i].Widget);
				if(ev.Block) { hits.RemoveRange(0, i); break; }
			}
			ev.Block = false;
			i = 0;
			for(; i < hits.Count; i += 1) {
				if(ev.Block) { break; }
				normal(hits[i].Widget);
			}
		}

		public static void DoMouseWheel(HitList hits, MouseWheelEvent ev) {
			// The traversal runs over ev.Hits, the list stored on the event.
			_CommonTraversal(ev.Hits, ev, w => w.PreviewMouseWheel(ev), w => w.MouseWheel(ev));
		}

		public static void DoTouchRightClick(HitList hits, TouchRightClickEvent ev) {
			_CommonTraversal(ev.Hits, ev, w => w.PreviewTouchRightClick(ev), w => w.TouchRightClick(ev));
		}

		public static void DoTouchDoubleClick(HitList hits, TouchDoubleClickEvent ev) {
			_CommonTraversal(ev.Hits, ev, w => w.PreviewTouchDoubleClick(ev), w => w.TouchDoubleClick(ev));
		}

		/* Hovering */

		// track state across calls in here
		private static HashSet<Widget> __oldfloated = new HashSet<Widget>();
		/// <summary>
		/// The old sets hold the previous call's widgets; DoMouseHover strikes from them each
		/// widget still under the pointer, so whatever remains afterwards is what the pointer left.
		/// </summary>
		private static HashSet<Widget> __floated = new HashSet<Widget>();
		private static HashSet<Widget> __oldhovered = new HashSet<Widget>();
		private static HashSet<Widget> __hovered = new HashSet<Widget>();

		public static void DoMouseHover(HitList hits, MouseEnterEvent ev) {
			// E.g. if A and B were floated and hits now hold B and C, C gets MouseEnter, B is
			// removed from __oldfloated, and A alone is left there to receive MouseLeave at the
			// end.
			__oldfloated = __floated;
			__oldhovered = __hovered;
			__floated = new HashSet<Widget>();
			__hovered = new HashSet<Widget>();

			// A null hits list skips every loop, so all widgets from the previous call are treated
			// as left.
			var i = hits == null ? -1 : hits.Count - 1;
			for(; i >= 0; i -= 1) {
				var w = hits[i].Widget;
				if(__oldfloated.Contains(w)) {
					__oldfloated.Remove(w);
				} else {
					if(!w.Floated) { w.Floated = true; w.MouseEnter(); }
				}
				__floated.Add(w);
			}

			i = 0; var l = hits == null ? 0 : hits.Count;
			for(; i < l; i += 1) {
				var w = hits[i].Widget;
				// Only the first hit that reports NeedsHover starts hover marking; HoverMouseEnter
				// then spreads it to that widget's descendants.
				if(w.NeedsHover(hits[i])) {
					HoverMouseEnter(w, ev);
					break;
				}
			}

			// The first hit that is a ToolTipWidget or a sensitive widget with a tooltip decides
			// tooltip handling.
			i = 0; Widget ttw = null;
			for(; i < l; i += 1) {
				var w = hits[i].Widget;
				if((w is ToolTipWidget) || (w.HasToolTip && w.Sensitive)) { ttw = w; break; } // sensitive so we don't popup over modal
			}
			if(!(ttw is ToolTipWidget)) { // if we're already over this item, skip toggle, otherwise hide then show as needed
				if(ttw == null || !ttw.IsToolTipShown) { Widget.HideToolTip(); if(ttw != null) { ttw.SoonShowTooltip(); } }
			}

			// Leaves come after enters, and dropped hovered widgets lose their flag without a
			// MouseLeave call.
			foreach(var w in __oldfloated) { if(w.Floated) { w.Floated = false; w.MouseLeave(); } }
			foreach(var w in __oldhovered) { if(w.Hovered) { w.Hovered = false; } }
		}

		private static void HoverMouseEnter(Widget w, MouseEnterEvent ev) {
			if(__oldhovered.Contains(w)) {
				__oldhovered.Remove(w);
			} else {
				if(!w.Hovered) { w.Hovered = true; }
			}
			w.OnHover(ev);
			__hovered.Add(w);

			// Children for which NeedsHover(null) is true are skipped along with their subtrees;
			// all others get OnHover and are recursed into.
			foreach(var c in w.AllChildren) {
				if(c.NeedsHover(null)) { continue; }
				HoverMouseEnter(c, ev);
			}
		}

		/// <summary>
		/// Clears every tracked widget, old and current, calls MouseLeave for hovered ones too,
		/// then empties all four sets so the next hover starts fresh.
		/// </summary>
		public static void DoMouseLeaveWindow() {
			foreach(var w in __oldfloated) { if(w.Floated) { w.Floated = false; w.MouseLeave(); } }
			foreach(var w in __floated) { if(w.Floated) { w.Floated = false; w.MouseLeave(); } }
			foreach(var w in __oldhovered) { if(w.Hovered) { w.Hovered = false; w.MouseLeave(); } }
			foreach(var w in __hovered) { if(w.Hovered) { w.Hovered = false; w.MouseLeave(); } }
			__oldfloated.Clear(); __floated.Clear(); __oldhovered.Clear(); __hovered.Clear();
		}

		/// <summary>
		/// Shared by DoTouchStart, DoTouchMove and __TouchCancelChildren; holds the list and index
		/// of the widget currently handling a touch call.
		/// </summary>
		private static Tuple<HitList, int> __currentnode;
	}
}
