/*
 * Computes the size limits a parent hands a child widget during layout, and resolves the child's
 * measured size against them. A Mezz pairs a MeasureSpec mode with a span. MeasureChild takes the
 * parent's specs minus margins and extra space, caps them by the widget's MaxSize and measures. It
 * then measures again with Exactly specs for any dimension that came out below MinSize. Resolve
 * turns a measured child size into the final grid-fitted size for a given parent spec.
 */
using System;
using Zendazo;
using QuameRio;

namespace QuameRio {
	public struct Mezz {
		public MeasureSpec Spec { get; set; }
		public float Span { get; set; }

		public static Mezz AtMost(float span) {
			return new Mezz() {
				Spec = MeasureSpec.AtMost,
				Span = span
			};
		}

		public static Mezz Exactly(float span) {
			return new Mezz() {
				Spec = MeasureSpec.Exactly,
				Span = span
			};
		}

		/// <summary>
		/// Span is float.MaxValue so that subtracting padding in getChildMeasureSpec still leaves
		/// an effectively unbounded size.
		/// </summary>
		public static Mezz Unspecified = new Mezz() {
			Spec = MeasureSpec.Unspecified,
			Span = float.MaxValue
		};

		public static void MeasureChild(Widget widget, Padding childmargin, LayoutSize childsize, Mezz w, float wextra, Mezz h, float hextra, RectangleF clip) {
			var wspec = getChildMeasureSpec(w, childmargin.TotalWidth + wextra, childsize.Width.Value);
			var hspec = getChildMeasureSpec(h, childmargin.TotalHeight + hextra, childsize.Height.Value);

			// if the child widget declares a MaxSize, we have to enforce that
			var maxsize = widget.MaxSize.GridFitClosest(widget.Engine.ScaleFactor);
			// A zero or negative max dimension means no cap. Otherwise an Unspecified spec becomes
			// AtMost the cap, and a bounded span larger than the cap is lowered to it.
			if(maxsize.Width > 0) {
				switch(wspec.Spec) {
				case MeasureSpec.AtMost:
				case MeasureSpec.Exactly:
					if(wspec.Span > maxsize.Width) {
						wspec.Span = maxsize.Width;
					}
					break;
				case MeasureSpec.Unspecified:
					wspec = AtMost(maxsize.Width);
					break;
				default:
					throw new Exception("what is this spec? " + wspec.Spec.ToString());
				}
			}
			if(maxsize.Height > 0) {
				switch(hspec.Spec) {
				case MeasureSpec.AtMost:
				case MeasureSpec.Exactly:
					if(hspec.Span > maxsize.Height) {
						hspec.Span = maxsize.Height;
					}
					break;
				case MeasureSpec.Unspecified:
					hspec = AtMost(maxsize.Height);
					break;
				default:
					throw new Exception("what is this spec? " + hspec.Spec.ToString());
				}
			}

			widget.Measure(wspec, hspec, clip);

			// if the widget specifies a minimum size, and our allocation is
			// smaller than it, we have to say we want more space and re-measure
			var minsize = widget.MinSize.GridFitClosest(widget.Engine.ScaleFactor);
			var remeasure = false;
			// Only a dimension that fell short is forced to Exactly the minimum, and the other
			// dimension keeps its spec. For example, AtMost 90 measuring to 20 with a MinSize
			// width of 30 becomes Exactly 30, and the widget is measured a second time.
			if(widget.MeasuredWidth < minsize.Width) {
				remeasure = true;
				if(wspec.Spec == MeasureSpec.Exactly) {
					wspec.Span = minsize.Width;
				} else if(wspec.Spec == MeasureSpec.AtMost) {
					wspec = Exactly(minsize.Width);
				} else {
					wspec = Exactly(minsize.Width);
				}
			}
			if(widget.MeasuredHeight < minsize.Height) {
				remeasure = true;
				if(hspec.Spec == MeasureSpec.Exactly) {
					hspec.Span = minsize.Height;
				} else if(hspec.Spec == MeasureSpec.AtMost) {
					hspec = Exactly(minsize.Height);
				} else {
					hspec = Exactly(minsize.Height);
				}
			}
			if(remeasure) {
				widget.Measure(wspec, hspec, clip);
			}
		}

		/// <summary>
		/// The available size is the parent span minus padding, floored at 0. Under Exactly, Fill
		/// gets Exactly that size and Auto gets AtMost it. Under AtMost, both get AtMost, and under
		/// Unspecified both stay Unspecified. Any other child size becomes Exactly that value. For
		/// example, Exactly 100 with 10 of padding gives Auto as AtMost 90 and a child size of 40
		/// as Exactly 40.
		/// </summary>
		private static Mezz getChildMeasureSpec(Mezz parent, float padding, float childsize) {
			var size = parent.Span - padding;
			if(size < 0) {
				size = 0;
			}
			switch(parent.Spec) {
			case MeasureSpec.Exactly:
				if(childsize == LayoutSize.Fill) {
					return Exactly(size);
				}
				if(childsize == LayoutSize.Auto) {
					return AtMost(size);
				}
				return Exactly(childsize);
			case MeasureSpec.AtMost:
				if(childsize == LayoutSize.Fill) {
					return AtMost(size);
				}
				if(childsize == LayoutSize.Auto) {
					return AtMost(size);
				}
				return Exactly(childsize);
			case MeasureSpec.Unspecified:
				if(childsize == LayoutSize.Fill) {
					return Unspecified;
				}
				if(childsize == LayoutSize.Auto) {
					return Unspecified;
				}
				return Exactly(childsize);
			}
			throw new Exception("what is this spec? " + parent.Spec.ToString());
		}

		/// <summary>
		/// AtMost caps the child at the span, Exactly ignores the child and takes the span, and
		/// Unspecified takes the child as is. For example, a child of 120 under AtMost 100 resolves
		/// to 100 before grid fitting.
		/// </summary>
		public static float Resolve(float child, Mezz parent, Engine e) {
			switch(parent.Spec) {
			case MeasureSpec.AtMost:
				return e.GridFitClosest(Math.Min(child, parent.Span));
			case MeasureSpec.Exactly:
				return e.GridFitClosest(parent.Span);
			default:
				return e.GridFitClosest(child);
			}
		}

		public static bool operator==(Mezz left, Mezz right) {
			return (left.Span == right.Span && left.Spec == right.Spec);
		}
		
		public static bool operator!=(Mezz left, Mezz right) {
			return !(left == right);
		}

		public override bool Equals(object obj) {
			if(!(obj is Mezz)) {
				return false;
			}
			Mezz v = (Mezz)obj;
			return (v.Span == this.Span && v.Spec == this.Spec);
		}

		public override int GetHashCode() {
			return Span.GetHashCode() ^ ((int)Spec);
		}

		public override string ToString()
		{
			return string.Format("[{0},{1}]", Spec.ToString(), Span);
		}
	}
}
