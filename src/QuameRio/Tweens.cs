/*
 * Computes eased positions for a time from 0 to 1. In starts slow, Out ends slow, and InOut runs
 * In over the first half and a mirrored Out over the second. TweenPower covers the power curves
 * for its subclasses with exponents 3, 4 and 5. Each other class computes its own formula.
 */
using System;

namespace QuameRio
{
// The easing curves Tween.Get names (Animator.cs), over time 0..1, in the pattern of TweenQuadratic.
public class TweenPower : Tween
{
	Tween.TweenType _type;
	int _power;

	/// <summary>
	/// This is protected, so only the fixed-exponent subclasses below create power curves.
	/// </summary>
	protected TweenPower (TweenType t, int power)
	{
		_type = t;
		_power = power;
	}
	public override double GetPos (double time)
	{
		switch (_type) {
		case TweenType.In:
			return Math.Pow (time, _power);
		case TweenType.Out:
			return 1 - Math.Pow (1 - time, _power);
		// For cubic at time 0.25, (0.5)^3/2 gives 0.0625. At 0.75, 1 - (0.5)^3/2 gives 0.9375.
		case TweenType.InOut:
			if (time < 0.5)
				return Math.Pow (time * 2, _power) / 2;
			return 1 - Math.Pow ((1 - time) * 2, _power) / 2;
		default:
			throw new Exception ("what type of tween is this: " + _type.ToString ());
		}
	}
}
public class TweenCubic : TweenPower
{
	public TweenCubic (TweenType t) : base (t, 3)
	{
	}
}
public class TweenQuartic : TweenPower
{
	public TweenQuartic (TweenType t) : base (t, 4)
	{
	}
}
public class TweenQuintic : TweenPower
{
	public TweenQuintic (TweenType t) : base (t, 5)
	{
	}
}
public class TweenSinusoidal : Tween
{
	Tween.TweenType _type;

	public TweenSinusoidal (TweenType t)
	{
		_type = t;
	}
	public override double GetPos (double time)
	{
		switch (_type) {
		case TweenType.In:
			return 1 - Math.Cos (time * Math.PI / 2);
		case TweenType.Out:
			return Math.Sin (time * Math.PI / 2);
		case TweenType.InOut:
			return (1 - Math.Cos (time * Math.PI)) / 2;
		default:
			throw new Exception ("what type of tween is this: " + _type.ToString ());
		}
	}
}
public class TweenExponential : Tween
{
	Tween.TweenType _type;

	public TweenExponential (TweenType t)
	{
		_type = t;
	}
	public override double GetPos (double time)
	{
		// The exponential formulas give 2^-10 (about 0.001) at time 0 rather than 0. The endpoints
		// are therefore pinned to exactly 0 and 1.
		if (time <= 0 || time >= 1)
			return time <= 0 ? 0 : 1;
		switch (_type) {
		case TweenType.In:
			return Math.Pow (2, 10 * (time - 1));
		case TweenType.Out:
			return 1 - Math.Pow (2, -10 * time);
		case TweenType.InOut:
			if (time < 0.5)
				return Math.Pow (2, 20 * time - 10) / 2;
			return 1 - Math.Pow (2, 10 - 20 * time) / 2;
		default:
			throw new Exception ("what type of tween is this: " + _type.ToString ());
		}
	}
}
public class TweenCircular : Tween
{
	Tween.TweenType _type;

	public TweenCircular (TweenType t)
	{
		_type = t;
	}
	public override double GetPos (double time)
	{
		switch (_type) {
		case TweenType.In:
			return 1 - Math.Sqrt (1 - time * time);
		case TweenType.Out:
			return Math.Sqrt (1 - (time - 1) * (time - 1));
		case TweenType.InOut:
			if (time < 0.5)
				return (1 - Math.Sqrt (1 - 4 * time * time)) / 2;
			return (1 + Math.Sqrt (1 - (2 * time - 2) * (2 * time - 2))) / 2;
		default:
			throw new Exception ("what type of tween is this: " + _type.ToString ());
		}
	}
}
public class TweenElastic : Tween
{
	Tween.TweenType _type;

	public TweenElastic (TweenType t)
	{
		_type = t;
	}
	public override double GetPos (double time)
	{
		// The ends are pinned here too. At time 1, Out would give 1 + 2^-10 × sin(π/6), which is
		// about 1.0005.
		if (time <= 0 || time >= 1)
			return time <= 0 ? 0 : 1;
		// Only In and Out have a curve here. Any other type reaches the throw.
		switch (_type) {
		case TweenType.In:
			return -Math.Pow (2, 10 * (time - 1)) * Math.Sin ((time - 1.075) * 2 * Math.PI / 0.3);
		case TweenType.Out:
			// The 0.075 offset is a quarter of the 0.3 period. At time 0 the sine is sin(-π/2) =
			// -1, so 1 + (-1) gives a start at 0.
			return Math.Pow (2, -10 * time) * Math.Sin ((time - 0.075) * 2 * Math.PI / 0.3) + 1;
		default:
			throw new Exception ("what type of tween is this: " + _type.ToString ());
		}
	}
}
// Overshoots (by s = 1.70158) before settling.
public class TweenBack : Tween
{
	Tween.TweenType _type;
	double _s;

	public TweenBack (TweenType t) : this (t, 1.70158)
	{
	}
	protected TweenBack (TweenType t, double s)
	{
		_type = t;
		_s = s;
	}
	public override double GetPos (double time)
	{
		switch (_type) {
		case TweenType.In:
			// With s = 1.70158, time 1 gives 1 × (2.70158 - 1.70158) = 1. Small times go below 0
			// first.
			return time * time * ((_s + 1) * time - _s);
		case TweenType.Out:
			--time;
			return time * time * ((_s + 1) * time + _s) + 1;
		case TweenType.InOut:
			// The InOut overshoot uses s scaled by 1.525 over each half.
			double s = _s * 1.525;
			time *= 2;
			if (time < 1)
				return time * time * ((s + 1) * time - s) / 2;
			time -= 2;
			return (time * time * ((s + 1) * time + s) + 2) / 2;
		default:
			throw new Exception ("what type of tween is this: " + _type.ToString ());
		}
	}
}
// A gentler overshoot than TweenBack (s = 1).
public class TweenBackEase : TweenBack
{
	public TweenBackEase (TweenType t) : base (t, 1.0)
	{
	}
}
}
