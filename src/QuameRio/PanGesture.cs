using System;
using System.Collections.Generic;
using Action = System.Action;

namespace QuameRio
{
    // One drag (a touch, or a touchpad swipe) for PageGridWidget. Changed fires on each move, with XDistance/YDistance
    // the move since the previous Changed and TotalDistance the distance from where the drag started; Finished fires
    // when it ends. GetVelocity gives the speed (px/s) over the last moves.
    public class PanGesture
    {
        /// <summary>
        /// Only samples within this many ms of the newest one count toward velocity.
        /// </summary>
        const double VelocityWindow = 100;  // ms

        struct Sample
        {
            public DateTime Time;
            public float X, Y;
        }

        bool _active;
        float _startx, _starty, _lastx, _lasty;
        readonly List<Sample> _samples = new List<Sample>();

        public event Action Changed;
        public event Action Finished;

        public float XDistance { get; private set; }
        public float YDistance { get; private set; }
        public float TotalDistance { get; private set; }

        public void TouchStart(TouchStartEvent ev)
        {
            Begin(ev.X, ev.Y, ev.Time);
        }

        public void TouchMove(TouchMoveEvent ev)
        {
            if (_active)
                Move(ev.X, ev.Y, ev.Time);
        }

        public void TouchDone(TouchDoneEvent ev)
        {
            if (!_active)
                return;
            // A null event ends the drag at the last known position, without a final move.
            if (ev != null)
                Move(ev.X, ev.Y, ev.Time);
            End();
        }

        // A touchpad swipe scrolling the content by (dx, dy): the same as a finger moving by (-dx, -dy).
        public void Swipe(int dx, int dy, DateTime time, WheelPhase? phase)
        {
            // A swipe while idle, or a Began phase, starts a fresh drag at the last position, so
            // TotalDistance restarts at zero. For example, dx = 10 moves the virtual finger from
            // _lastx to _lastx - 10.
            if (!_active || phase == WheelPhase.Began)
                Begin(_lastx, _lasty, time);
            Move(_lastx - dx, _lasty - dy, time);
            // With no phase, the wheel event is a whole drag by itself: begin, one move, end.
            if (phase == null || phase == WheelPhase.Ended || phase == WheelPhase.Cancelled)
                End();
        }

        public void GetVelocity(out float vx, out float vy)
        {
            vx = vy = 0;
            // With fewer than two samples there is nothing to measure, so velocity stays zero.
            if (_samples.Count < 2)
                return;
            var last = _samples[_samples.Count - 1];
            var first = last;
            // Walk back to the oldest sample within the window. For samples at 0, 50, 120 and 180
            // ms, first is the 120 ms one, because 180 - 50 = 130 > 100. The velocity is then the
            // distance moved over 0.06 s.
            for (int i = _samples.Count - 2; i >= 0; i--)
            {
                if ((last.Time - _samples[i].Time).TotalMilliseconds > VelocityWindow)
                    break;
                first = _samples[i];
            }
            double s = (last.Time - first.Time).TotalSeconds;
            // All samples share one timestamp; returning zero avoids a division by zero.
            if (s <= 0)
                return;
            vx = (float)((last.X - first.X) / s);
            vy = (float)((last.Y - first.Y) / s);
        }

        void Begin(float x, float y, DateTime time)
        {
            _active = true;
            _startx = _lastx = x;
            _starty = _lasty = y;
            XDistance = YDistance = TotalDistance = 0;
            _samples.Clear();
            _samples.Add(new Sample { Time = time, X = x, Y = y });
        }

        void Move(float x, float y, DateTime time)
        {
            // The sample is recorded even when the position has not changed. A finger that rests
            // for over 100 ms before lifting therefore ends with first == last and zero velocity.
            _samples.Add(new Sample { Time = time, X = x, Y = y });
            if (x == _lastx && y == _lasty)
                return;
            XDistance = x - _lastx;
            YDistance = y - _lasty;
            _lastx = x;
            _lasty = y;
            // This is the straight-line distance from the start point, not the length of the path
            // travelled.
            TotalDistance = (float)Math.Sqrt((x - _startx) * (x - _startx) + (y - _starty) * (y - _starty));
            if (Changed != null)
                Changed();
        }

        void End()
        {
            _active = false;
            if (Finished != null)
                Finished();
        }
    }
}
