using System;
using System.Collections.Generic;
using System.Drawing;
using Action = System.Action;

namespace QuameRio {
	// Kinetic scrolling for ScrollPanel, ListWidget and GridWidget: a scroll position inside a range that follows
	// touch drags (rubber-banding past the ends up to the bounce limit), flings on release, bounces back into the
	// range, and moves by wheel swipes, jumps (ScrollTo) and animated scrolls (SmoothScrollTo). Changed fires on each
	// move; the owner reads GetX/GetY (position inside the range and the overscroll past it).
	public class Flickable {
		const float DragThreshold = 10;         // px a touch moves before it scrolls (and children are cancelled)
		const float MinFlingVelocity = 150;     // px/s
		const float FastFlingVelocity = 1000;   // px/s: FastFling
		const double FlingTimeConstant = 325;   // ms: the fling velocity decays as e^(-t/tc)
		const double SettleTime = 300;          // ms: bounce back, SmoothScrollTo
		const double VelocityWindow = 100;      // ms of touch moves the release velocity is measured over

		struct Sample {
			public DateTime Time;
			public float X, Y;
		}

		readonly Engine _engine;
		readonly Widget _widget;
		readonly bool _nobounce;
		bool _scrollx, _scrolly = true;
		float _px, _py;                          // position, may be past the range by up to the bounce limit
		float _minx, _miny, _maxx, _maxy;
		bool _rangeset;
		float _bouncex, _bouncey;

		bool _touching, _dragging;
		float _lastx, _lasty, _startx, _starty;
		readonly List<Sample> _samples = new List<Sample>();

		int _anim;                               // id of the running animation, 0 for none
		int _lastanim;

		public event Action Changed;
		public event Action<int, int> FastFling;

		public Flickable(Engine engine, Widget widget, bool nobounce) {
			_engine = engine;
			_widget = widget;
			_nobounce = nobounce;
		}

		public void EnableScrolling(bool x, bool y) {
			_scrollx = x;
			_scrolly = y;
		}

		// true when the last move came from the user (touch, wheel, fling) rather than ScrollTo/SmoothScrollTo
		public bool UserScroll { get; private set; }

		public PointF Position {
			get { return new PointF(Clamp(_px, _minx, _maxx), Clamp(_py, _miny, _maxy)); }
		}

		public void GetX(out float pos, out float over) {
			pos = Clamp(_px, _minx, _maxx);
			// Negative past the start, positive past the end, 0 inside the range.
			over = _px - pos;
		}

		public void GetY(out float pos, out float over) {
			pos = Clamp(_py, _miny, _maxy);
			over = _py - pos;
		}

		public bool XIsAtStart { get { return _px <= _minx; } }
		public bool XIsAtEnd { get { return _px >= _maxx; } }
		public bool YIsAtStart { get { return _py <= _miny; } }
		public bool YIsAtEnd { get { return _py >= _maxy; } }

		public void SetRange(float x0, float y0, float x1, float y1) {
			_minx = x0;
			_miny = y0;
			// An inverted range collapses to its start, so max is never below min.
			_maxx = Math.Max(x0, x1);
			_maxy = Math.Max(y0, y1);
			_rangeset = true;
		}

		public void SetBounceLimit(float x, float y) {
			_bouncex = _nobounce ? 0 : x;
			_bouncey = _nobounce ? 0 : y;
		}

		/* Programmatic moves */

		public void ScrollTo(float x, float y) {
			_anim = 0;
			UserScroll = false;
			MoveTo(_scrollx ? Limit(x, _minx, _maxx) : _px, _scrolly ? Limit(y, _miny, _maxy) : _py);
		}

		public void SmoothScrollTo(float x, float y) {
			UserScroll = false;
			AnimateTo(_scrollx ? Limit(x, _minx, _maxx) : _px, _scrolly ? Limit(y, _miny, _maxy) : _py);
		}

		// before the first SetRange only the start of the range is known
		float Limit(float v, float min, float max) {
			return _rangeset ? Clamp(v, min, max) : Math.Max(v, min);
		}

		/* Wheel and touchpad */

		// Moves the content by (dx, dy), as a finger moving by (dx, dy) does (the callers pass -lines: a wheel turned
		// down scrolls down). A plain wheel (no phase) moves inside the range; a touchpad gesture may pull past the
		// ends and bounces back when it ends.
		public void Swipe(int dx, int dy, WheelPhase? phase) {
			_anim = 0;
			UserScroll = true;
			if (phase == null) {
				MoveTo(_scrollx ? Clamp(_px - dx, _minx, _maxx) : _px, _scrolly ? Clamp(_py - dy, _miny, _maxy) : _py);
				return;
			}
			if (phase == WheelPhase.Began || phase == WheelPhase.Changed) {
				Pull(-dx, -dy);
			}
			else {
				Settle();
			}
		}

		/* Touch */

		public void TouchStart(TouchStartEvent ev) {
			_anim = 0;   // a touch catches a fling
			_touching = true;
			_dragging = false;
			_startx = _lastx = ev.X;
			_starty = _lasty = ev.Y;
			_samples.Clear();
			_samples.Add(new Sample { Time = ev.Time, X = ev.X, Y = ev.Y });
		}

		// true once the touch has moved far enough along a scrolling axis to be a scroll
		public bool CheckTouchMove(TouchMoveEvent ev) {
			if (!_touching) {
				return false;
			}
			if (!_dragging) {
				float d = Math.Max(_scrollx ? Math.Abs(ev.X - _startx) : 0, _scrolly ? Math.Abs(ev.Y - _starty) : 0);
				if (d >= DragThreshold) {
					_dragging = true;
					// Moves start from here, so the threshold distance is not added as a jump.
					_lastx = ev.X;
					_lasty = ev.Y;
				}
			}
			return _dragging;
		}

		public void DoTouchMove(TouchMoveEvent ev) {
			if (!_touching) {
				return;
			}
			// Samples are kept before the threshold too, so they count toward the release
			// velocity.
			_samples.Add(new Sample { Time = ev.Time, X = ev.X, Y = ev.Y });
			if (!_dragging) {
				return;
			}
			float dx = _lastx - ev.X, dy = _lasty - ev.Y;
			_lastx = ev.X;
			_lasty = ev.Y;
			UserScroll = true;
			Pull(dx, dy);
		}

		// ev is null when the owner ends the touch itself (no fling then)
		public void TouchDone(TouchDoneEvent ev) {
			if (!_touching) {
				return;
			}
			_touching = false;
			bool dragged = _dragging;
			_dragging = false;
			if (!dragged) {
				// TouchStart stops a bounce where it is, so a tap must bring the position back. An
				// animation started during the touch is left to run.
				if (_anim == 0) {
					Settle();
				}
				return;
			}
			if (ev != null) {
				_samples.Add(new Sample { Time = ev.Time, X = ev.X, Y = ev.Y });
			}
			float vx, vy;
			GetVelocity(out vx, out vy);
			// A release past an end bounces back rather than flinging.
			if (ev == null || (Math.Abs(vx) < MinFlingVelocity && Math.Abs(vy) < MinFlingVelocity) || OutOfRange) {
				Settle();
				return;
			}
			if (Math.Abs(vx) >= FastFlingVelocity || Math.Abs(vy) >= FastFlingVelocity) {
				if (FastFling != null) {
					FastFling((int)vx, (int)vy);
				}
			}
			Fling(vx, vy);
		}

		// scroll velocity (px/s) over the last moves of the touch
		void GetVelocity(out float vx, out float vy) {
			vx = vy = 0;
			if (_samples.Count < 2) {
				return;
			}
			var last = _samples[_samples.Count - 1];
			var first = last;
			for (int i = _samples.Count - 2; i >= 0; i--) {
				// Keeps samples within the window of the last one; if none is, first equals last
				// and the velocity stays 0.
				if ((last.Time - _samples[i].Time).TotalMilliseconds > VelocityWindow) {
					break;
				}
				first = _samples[i];
			}
			double s = (last.Time - first.Time).TotalSeconds;
			if (s <= 0) {
				return;
			}
			// A finger moving up (Y falling) gives a positive velocity, the same sign Pull uses.
			vx = _scrollx ? (float)((first.X - last.X) / s) : 0;
			vy = _scrolly ? (float)((first.Y - last.Y) / s) : 0;
		}

		/* Moves */

		bool OutOfRange {
			get { return _px < _minx || _px > _maxx || _py < _miny || _py > _maxy; }
		}

		static float Clamp(float v, float min, float max) {
			return v < min ? min : (v > max ? max : v);
		}

		// follows the user: full speed inside the range, half speed past the ends, at most the bounce limit past them
		void Pull(float dx, float dy) {
			_anim = 0;
			MoveTo(_scrollx ? Pull(_px, dx, _minx, _maxx, _bouncex) : _px, _scrolly ? Pull(_py, dy, _miny, _maxy, _bouncey) : _py);
		}

		static float Pull(float p, float d, float min, float max, float bounce) {
			float n = p + d;
			if (p < min || p > max) {
				// Already past an end, the whole delta moves at half speed, even when pulling back
				// toward the range.
				n = p + d / 2;
			}
			else if (n > max) {
				// Only the part beyond max is halved: max 100, p 90, d 30 gives 110.
				n = max + (n - max) / 2;
			}
			else if (n < min) {
				n = min + (n - min) / 2;
			}
			// With nobounce the limits are 0, so a pull never leaves the range.
			return Clamp(n, min - bounce, max + bounce);
		}

		void MoveTo(float x, float y) {
			// Changed fires only when the position actually changes.
			if (x == _px && y == _py) {
				return;
			}
			_px = x;
			_py = y;
			if (Changed != null) {
				Changed();
			}
		}

		// back into the range, if out of it
		void Settle() {
			if (OutOfRange) {
				AnimateTo(Clamp(_px, _minx, _maxx), Clamp(_py, _miny, _maxy));
			}
		}

		// moves to (x, y) in SettleTime, easing out; a new move, touch or animation stops it
		void AnimateTo(float x, float y) {
			float x0 = _px, y0 = _py;
			Animate((ms) => {
				// Capping t makes the last frame land exactly on the target.
				double t = Math.Min(1, ms / SettleTime);
				// Ease-out cubic: halfway through the time (t = 0.5) it has covered 0.875 of the
				// distance.
				double e = 1 - Math.Pow(1 - t, 3);
				MoveTo((float)(x0 + (x - x0) * e), (float)(y0 + (y - y0) * e));
				return t < 1;
			});
		}

		// glides on with the release velocity, slowing down; stops at the end of the range and bounces back
		void Fling(float vx, float vy) {
			float x0 = _px, y0 = _py;
			Animate((ms) => {
				// Distance is the integral of v·e^(-t/tc), with tc in seconds. At 1000 px/s the
				// glide tends to 325 px and is about 205 px after 325 ms.
				double k = FlingTimeConstant / 1000 * (1 - Math.Exp(-ms / FlingTimeConstant));
				MoveTo((float)(x0 + vx * k), (float)(y0 + vy * k));
				double v = Math.Max(Math.Abs(vx), Math.Abs(vy)) * Math.Exp(-ms / FlingTimeConstant);
				if (OutOfRange) {
					Settle();
					return false;
				}
				// Stops below 10 px/s; from 1000 px/s that takes about 1.5 s.
				return v >= 10;
			});
		}

		// runs step(ms since start) each frame until it returns false or another animation starts
		void Animate(Func<double, bool> step) {
			// Every animation gets a new id, so frame calls of an older one see a different _anim
			// and stop; setting _anim to 0 stops the current one.
			int id = _anim = ++_lastanim;
			long start = _engine.DeviceTarget.Ticks;
			_engine.DeviceTarget.RegisterFrameCall((now) => {
				if (_anim != id) {
					return false;
				}
				if (!step(_engine.Timers.GetDiffTimeFromTicks(now, start))) {
					// The step may itself have started a new animation (a fling reaching the end
					// calls Settle), so _anim is cleared only while it is still ours; clearing it
					// anyway would cancel that bounce-back.
					if (_anim == id) {
						_anim = 0;
					}
					return false;
				}
				return true;
			});
		}
	}
}
