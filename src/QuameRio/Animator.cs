/*
 * Turns a time fraction into an eased position. Tween.Get maps a lowercase curve name such as
 * "quadratic_inout" to a new Tween instance, and the caller then calls GetPos on it for each time
 * value. Each concrete tween keeps only the TweenType given to its constructor, so one instance
 * serves any number of GetPos calls.
 */
using System;
using Zendazo;

namespace QuameRio
{
public abstract class Tween {
	public enum TweenType {
		In = 0, Out = 1, InOut = 2
	}
	public abstract double GetPos (double time);

	/// <summary>
	/// Each call builds a fresh instance. Matching is exact and case-sensitive, so "Linear" or a
	/// bare "quadratic" reaches the default branch and throws.
	/// </summary>
	public static Tween Get (string name)
	{
		switch (name) {

		case "linear":
			return new TweenLinear ();

		case "quadratic_in":
			return new TweenQuadratic (TweenType.In);
		case "quadratic_out":
			return new TweenQuadratic (TweenType.Out);
		case "quadratic_inout":
			return new TweenQuadratic (TweenType.InOut);
			
		case "cubic_in":
			return new TweenCubic (TweenType.In);
		case "cubic_out":
			return new TweenCubic (TweenType.Out);
		case "cubic_inout":
			return new TweenCubic (TweenType.InOut);

		case "quartic_in":
			return new TweenQuartic (TweenType.In);
		case "quartic_out":
			return new TweenQuartic (TweenType.Out);
		case "quartic_inout":
			return new TweenQuartic (TweenType.InOut);

		case "quintic_in":
			return new TweenQuintic (TweenType.In);
		case "quintic_out":
			return new TweenQuintic (TweenType.Out);
		case "quintic_inout":
			return new TweenQuintic (TweenType.InOut);

		case "sinusoidal_in":
			return new TweenSinusoidal (TweenType.In);
		case "sinusoidal_out":
			return new TweenSinusoidal (TweenType.Out);
		case "sinusoidal_inout":
			return new TweenSinusoidal (TweenType.InOut);

		case "exponential_in":
			return new TweenExponential (TweenType.In);
		case "exponential_out":
			return new TweenExponential (TweenType.Out);
		case "exponential_inout":
			return new TweenExponential (TweenType.InOut);

		case "circular_in":
			return new TweenCircular (TweenType.In);
		case "circular_out":
			return new TweenCircular (TweenType.Out);
		case "circular_inout":
			return new TweenCircular (TweenType.InOut);

		case "elastic_in":
			return new TweenElastic (TweenType.In);
		case "elastic_out":
			return new TweenElastic (TweenType.Out);

		case "back_in":
			return new TweenBack (TweenType.In);
		case "back_out":
			return new TweenBack (TweenType.Out);
		case "back_inout":
			return new TweenBack (TweenType.InOut);

		case "back_easeout":
			return new TweenBackEase (TweenType.Out);
		case "back_easein":
			return new TweenBackEase (TweenType.In);

		default:
			throw new Exception ("move action: invalid tween name: " + name);
		}
	}
}
public class TweenLinear : Tween
{
	public override double GetPos (double time)
	{
		return time;
	}
}
public class TweenQuadratic : Tween
{
	Tween.TweenType _type;

	public TweenQuadratic (TweenType t)
	{
		_type = t;
	}
	public override double GetPos (double time)
	{
		switch (_type) {
		case TweenType.In:
			
			return time * time;

		case TweenType.Out:
			
			// Expands to 2t - t², which rises fast and then flattens: 0.5 gives 0.75 and 1 gives
			// 1.
			return -time * (time - 2);
			
		case TweenType.InOut:

			// The first half is 2t² and the second half mirrors it. Both give 0.5 at t = 0.5, so
			// the curve joins without a jump.
			if (time < 0.5)
				return time * time * 2;
			
			// Shifting time down by one lets the mirror reuse the same square: t = 0.75 becomes
			// -0.25, giving -2·0.0625 + 1 = 0.875.
			--time;
			return -time * time * 2 + 1;

		default:
			// Reached only by a TweenType value outside In, Out and InOut, such as an integer cast
			// to the enum.
			throw new Exception ("what type of tween is this: " + _type.ToString ());
		}
	}
}
}
