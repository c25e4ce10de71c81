/*
 * Looks fonts up by name and size through a subclass, and also turns combined "size-name" strings
 * such as "12.5-Body" into that lookup.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Fontagoo
{
	public abstract class FontSource
	{
		public abstract Font GetFont(string name, float size);


		public Font GetFont(string comboName)
		{
			Font font = null;
			var comboParts = comboName.Split(new[] { '-' });
			float size;
			// Needs exactly one hyphen and a size written in invariant-culture form, so a name
			// that itself holds '-' fails; every failure logs to the console and returns null.
			if (comboParts.Length == 2 && float.TryParse(comboParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out size))
			{
				font = GetFont(comboParts[1], size);
				if (font == null)
				{
					Console.WriteLine(string.Format("Unable to get font {0} with size {1} from font source :(", comboParts[1], size));
				}
			}
			else
			{
				Console.WriteLine("ComplexTextFormat: Problem parsing font combo name: \"" + comboName + "\"");
			}
			return font;
		}
	}
}
