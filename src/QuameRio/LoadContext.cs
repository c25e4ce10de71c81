/*
 * Keeps named colors, atlas images, icons and strings for one loading scope, and falls back to an
 * optional parent context when a name is not found locally. LoadAtlas reads a list of available
 * scales, picks one against the window's scale factor, and then reads that scale's spec file. It
 * creates one texture per distinct atlas file and registers a rectangle for every other spec line.
 * GetIcon turns names into icons, either from those rectangles or, for names starting with '#',
 * from colors drawn with the single-pixel image. An atlas containing that pixel must be loaded
 * before any color icon is requested.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Base;
using Zendazo.Runtime;
using System.Drawing;

namespace QuameRio
{
	public class LoadContext
	{
		public readonly LoadContext Parent;
		public readonly Engine Engine;
		public readonly ZendazoContext ZendazoContext;

		public ImageDefinition SolidSinglePixelImage = null;

		public readonly Dictionary<string, Drawable> DrawableCache = new Dictionary<string, Drawable>();
		public readonly Dictionary<string, string> DefaultStyleCache = new Dictionary<string, string>();
		public readonly Dictionary<string, StyleRoot> StyleRootCache = new Dictionary<string, StyleRoot>();
		public readonly Dictionary<string, Component> ComponentCache = new Dictionary<string, Component>();

		Dictionary<string, uint> _named_colors = new Dictionary<string, uint>();
		Dictionary<string, ImageDefinition> _atlas_images = new Dictionary<string, ImageDefinition>();
		Dictionary<string, Icon> _named_icons = new Dictionary<string, Icon>();
		Dictionary<string, Str> _allstrs = new Dictionary<string, Str>();

		public LoadContext(Engine engine, ZendazoContext cx, LoadContext parent = null)
		{
			Engine = engine;
			Parent = parent;
			ZendazoContext = cx;
			// The field initializers have already created the dictionaries, so default-style setup
			// can use this context while the constructor runs.
			StyleRoot.InitDefaultStyles(this);
		}
		
		public void LoadAtlas(string directory, string atlasname)
		{
			// Opening with every share flag lets the file stay readable while other processes
			// write to it or delete it.
			LoadAtlas(atlasname, (filename) => File.Open(Path.Combine(directory, filename), FileMode.Open, FileAccess.Read, FileShare.Read|FileShare.Write|FileShare.Delete));
		}

		public void LoadAtlasByName(string atlasname)
		{
			LoadAtlas(atlasname, (filename) => File.Open(Base.Utils.PathForResource(filename, false), FileMode.Open, FileAccess.Read, FileShare.Read|FileShare.Write|FileShare.Delete));
		}
		
		void LoadAtlas(string atlasname, Func<string, Stream> open_file)
		{
			Stopwatch timer = Stopwatch.StartNew();

			List<double> list = new List<double>();
			PT.Start("load atlas list");
			using (var reader = new StreamReader(open_file(atlasname+"_atlas.list")))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
					list.Add(Convert.ToDouble(line, CultureInfo.InvariantCulture));
			}

			double scale = 1.0;

			// Picks the last entry before the first one that is no larger than the current pick
			// and below the window scale, which assumes the list runs from largest to smallest.
			// With [3,2,1] and window scale 1.5, 3 and then 2 are taken, 1 stops the loop, and the
			// result is 2. An empty list leaves 1.0.
			for (int i = 0; i < list.Count; ++i)
			{
				double s = list[i];

				if (s <= scale && s < Engine.Window.ScaleFactor)
					break;

				scale = s;
			}

			Log.WriteTrace("[quamerio] Loaded atlas list. {0}ms", timer.ElapsedMilliseconds);
			PT.End();

			Log.WriteTrace("[quamerio] Window is running in scale {0}", Engine.Window.ScaleFactor);
			Log.WriteTrace("[quamerio] Using atlas scale {0}", scale);

			PT.Start("load atlas");

			timer.Reset();
			timer.Start();

			var atlases = new Dictionary<string, DeviceTexture>();
			using (var reader = new StreamReader(open_file(atlasname+"_atlas@"+scale.ToString(CultureInfo.InvariantCulture)+"x.spec")))
			{
				string data;
				while ((data = reader.ReadLine()) != null)
				{
					// Each line must have at least nine comma-separated fields (file, x, y, w, h,
					// alpha flag, smooth flag, scale, name); a shorter line throws on indexing.
					var split = data.Split(',');

					var file = split[0];
					var x = Convert.ToInt32(split[1]);
					var y = Convert.ToInt32(split[2]);
					var w = Convert.ToInt32(split[3]);
					var h = Convert.ToInt32(split[4]);
					var alpha = split[5] == "a";
					var smooth = split[6] == "s";
					var atlas_scale = Convert.ToDouble(split[7], CultureInfo.InvariantCulture);
					var name = split[8];

					DeviceTexture atlas;
					// Lines that share a file reuse one texture, so every atlas file is created
					// only once per load.
					if (!atlases.TryGetValue(file, out atlas))
					{
						var t = new Stopwatch();
						t.Start();
						PT.Start("load atlas texture");
						atlases[file] = atlas = Engine.DeviceTarget.NewAtlasTexture(file);
						Log.WriteTrace("[quamerio] Loaded atlas texture {0}. {1}ms", file, t.ElapsedMilliseconds);
						PT.End();
					}

					// The solid pixel goes on its texture and on SolidSinglePixelImage but not
					// into _atlas_images, so it cannot be looked up by name. A later match
					// replaces an earlier one.
					if (name.StartsWith("___1x1"))
					{
						var img = new ImageDefinition()
						{
							Name = name,
							Width = w, Height = h,
							X = x, Y = y,
							Scale = atlas_scale,
							HasAlpha = alpha,
							Smooth = false,
							Premultiplied = false,
							Texture = atlas,
						};

						atlas.SinglePixel = img;
						SolidSinglePixelImage = img;
					}
					else
					{
						AddImageDefinition(new ImageDefinition()
						{
							Name = name,
							Width = w, Height = h,
							X = x, Y = y,
							Scale = atlas_scale,
							HasAlpha = alpha,
							Smooth = true,
							Premultiplied = false,
							Texture = atlas,
						});
					}
				}
			}

			Log.WriteTrace("[quamerio] Loaded atlas. {0}ms", timer.ElapsedMilliseconds);
		}

		public Str GetStr(string name)
		{
			object res;
			ZendazoContext.TryGetObject("string", name, out res);

			Str s;
			// Only this context and its ancestors are searched; the first match wins, and a name
			// defined nowhere throws.
			if (_allstrs.TryGetValue(name, out s))
				return s;

			if (Parent != null)
				return Parent.GetStr(name);

			throw new Exception("failed to find Str named: "+name);
		}

		public void SetStr(string name, Str s)
		{
			// A null name is ignored, and a null value removes the local entry so that lookups
			// fall back to the parent.
			if (name == null) return;

			if (s == null)
				_allstrs.Remove(name);
			else
				_allstrs[name] = s;
		}

		public void AddColorDefinition(string name, string color)
		{
			// Duplicates are checked only in this context, so a child can shadow a color its
			// parent defines.
			if (_named_colors.ContainsKey(name))
				throw new Exception("duplicate color defined: \""+name+"\"");

			_named_colors[name] = (uint)ParseColor(color).ToArgb();
		}

		public void AddColorDefinition(string name, uint color)
		{
			if (_named_colors.ContainsKey(name))
				throw new Exception("duplicate color defined: \""+name+"\"");

			_named_colors[name] = color;
		}

		public void AddImageDefinition(ImageDefinition image)
		{
			// A later image with the same name silently replaces the earlier one.
			_atlas_images[image.Name] = image;
		}

		public Color ParseColor(string c, bool parsename = true)
		{
			// A null input gives opaque magenta (alpha 255, red 255, green 0, blue 255) rather
			// than an error.
			if (c == null)
				return Color.FromArgb(255, 255, 0, 255);

			c = c.Trim();

			uint v;

			if (c.Length == 7)
			{ //#dd00ff
				// The first character is skipped without being checked. "#dd00ff" gives 0xdd00ff,
				// and OR-ing in 0xff000000 makes it opaque. If the hex parse fails, the code falls
				// through to the later forms.
				if (UInt32.TryParse(c.Substring(1), NumberStyles.HexNumber, null, out v))
					return Color.FromArgb((int)v|unchecked((int)0xff000000));
			}
			else if (c.Length == 9)
			{ //#ddff00ff
				if (UInt32.TryParse(c.Substring(1), NumberStyles.HexNumber, null, out v))
					return Color.FromArgb((int)v);
			}

			if (c.Length > 4 && c[3] == ':')
			{ //#00:ff00ff or #00:red
				// "#80:ff00ff" gives v = 0xff00ff and a = 0x80000000, so the result is 0x80ff00ff.
				// "#80:red" keeps the named color's RGB but replaces its alpha with 0x80.
				if (c.Length != 10 || !UInt32.TryParse(c.Substring(4), NumberStyles.HexNumber, null, out v))
				{
					if (parsename)
					{
						v = ParseNamedColor(c.Substring(4)) & 0x00ffffff;
					}
					else
						throw new Exception("could not parse color: "+c);
				}

				uint a = 0;
				if (c[1] >= '0' && c[1] <= '9')
					a |= (uint)(c[1] - '0') << 28;
				else if (c[1] >= 'a' && c[1] <= 'f')
					a |= (uint)(c[1] - 'a' + 0xa) << 28;
				else if (c[1] >= 'A' && c[1] <= 'F')
					a |= (uint)(c[1] - 'A' + 0xA) << 28;
				else
					throw new Exception("could not parse color: "+c);

				if (c[2] >= '0' && c[2] <= '9')
					a |= (uint)(c[2] - '0') << 24;
				else if (c[2] >= 'a' && c[2] <= 'f')
					a |= (uint)(c[2] - 'a' + 0xa) << 24;
				else if (c[2] >= 'A' && c[2] <= 'F')
					a |= (uint)(c[2] - 'A' + 0xA) << 24;
				else
					throw new Exception("could not parse color: "+c);
				
				return Color.FromArgb((int)(v|a));
			}
			else if (c.Length > 4 && c[3] == '%')
			{ // supports #N0% N0 with N = [0-9] like #90% or #60%
				uint A = 255;
				// A named color keeps its own alpha here so the percentage can scale it, whereas a
				// hex value starts from 255.
				if (c.Length != 10 || !UInt32.TryParse(c.Substring(4), NumberStyles.HexNumber, null, out v))
				{
					if (parsename)
					{
						uint full = ParseNamedColor(c.Substring(4));
						A = full >> 24;
						v = full & 0x00ffffff;
					}
					else
						throw new Exception("could not parse color: "+c);
				}

				int tens;
				if (c[1] >= '0' && c[1] <= '9')
					tens = 10*(c[1] - '0');
				else
					throw new Exception("could not parse color: "+c);
				
				if (c[2] >= '0' && c[2] <= '9')
					tens += c[2] - '0';
				else
					throw new Exception("could not parse color: "+c);

				// "#60%ff0000" gives round(255 × 0.6 × 1) = 153 (0x99). A named color with alpha
				// 128 at 50% gives round(255 × 0.5 × 128/255) = 64.
				A = (uint)Math.Round(255f * (tens / 100f) * (A / 255f));
				
				return Color.FromArgb((int)A << 24 | (int)v);
			}

			// Plain names such as "#red" keep the named color's full ARGB value, including its
			// alpha.
			return Color.FromArgb((int)ParseNamedColor(c.Substring(1)));
		}

		uint ParseNamedColor(string c)
		{
			uint val;
			if (_named_colors.TryGetValue(c, out val))
				return val;

			object r;
			// After the ZendazoContext reports a color by this name, the value is read from the
			// local table, so that entry must exist by then or the indexer throws.
			if (ZendazoContext.TryGetObject("color", c, out r))
				return _named_colors[c];

			if (Parent != null)
				return Parent.ParseNamedColor(c);

			throw new Exception("invalid color name: \"#"+c+"\"");
		}

		public Icon GetIcon(Color c)
		{
			var pixel = SolidSinglePixelImage.Texture;
			// U1 equals U2 and V1 equals V2, so every pixel samples the texture's one solid texel
			// tinted by c. Alpha blending is only requested when c is not fully opaque.
			return new Icon() { Size = new Size(1,1), Color = c, U1 = pixel.SingleSolidPixelU, U2 = pixel.SingleSolidPixelU, V1 = pixel.SingleSolidPixelV, V2 = pixel.SingleSolidPixelV, HasAlpha = c.A != 255, Texture = pixel, Smooth = false };
		}

		public Icon GetIconFromFile(string name, NullSize size = default(NullSize), bool wrap = false, bool premultiplied = false)
		{
			string runtime = name;

			if (name[0] == '~')
			{
				// "~/ui/a.png" skips the tilde and slashes and resolves "ui/a.png" under the
				// Images resource folder; a missing file throws instead of being passed on.
				int si = 1;while (name[si] == '/') ++si;

				var loc = Path.Combine(Base.Utils.PathForResource("Images"), name.Substring(si));

				if (File.Exists(loc))
					runtime = loc;
				else
					throw new Exception(String.Format("could not load file {0} resolved as {1}", name, loc));
			}

			var icon = new Icon();
			icon.HasAlpha = false;
			icon.Smooth = true;
			icon.Premultiplied = premultiplied;

			// The texture, UVs and size of the icon are only assigned inside this callback. A null
			// width or height is passed through as no requested dimension.
			OpenGlTexture.LoadResourceFullSync(Engine.DeviceTarget, runtime, size.Width != null ? (int?)size.Width : null, size.Height != null ? (int?)size.Height : null, true, wrap, premultiplied, true, null, delegate(DeviceTexture texture, ulong group, int memsize, float u1, float v1, float u2, float v2, int origw, int origh)
			{
				icon.Texture = texture;
				icon.U1 = u1;
				icon.V1 = v1;
				icon.U2 = u2;
				icon.V2 = v2;
				icon.Size = new Size(origw, origh);
			});

			return icon;
		}
		
		public Icon GetIcon(string name)
		{
			// Trimming first means " logo " and "logo" share one cache entry.
			name = name.Trim();

			Icon icon;

			if (_named_icons.TryGetValue(name, out icon))
				return icon;

			if (name.StartsWith("#"))
			{
				icon = GetIcon(ParseColor(name));
			}
			else
			{
				icon = new Icon();

				ImageDefinition params_;
				if (_atlas_images.TryGetValue(name, out params_))
				{
					var atlas = params_.Texture;

					int atlasw = atlas.Width;
					int atlash = atlas.Height;

					icon.Texture = atlas;
					// Pixel coordinates become fractions of the atlas: X = 64 and Width = 32 on a
					// 256-wide atlas give U1 = 0.25 and U2 = 0.375.
					icon.U1 = (float)params_.X / (float)atlasw;
					icon.V1 = (float)params_.Y / (float)atlash;
					icon.U2 = ((float)(params_.X + params_.Width) / (float)atlasw);
					icon.V2 = ((float)(params_.Y + params_.Height) / (float)atlash);
					icon.HasAlpha = params_.HasAlpha;

					// Dividing by the image's scale gives logical size, so a 64-pixel image at
					// scale 2 is 32 units wide.
					icon.Size = new Size((int)(params_.Width / params_.Scale), (int)(params_.Height / params_.Scale));
					icon.Smooth = params_.Smooth;

					icon.Premultiplied = params_.Premultiplied;
				}
				else
				{
					if (Parent != null)
						return Parent.GetIcon(name);

					throw new Exception("trying to use an image that was not defined: "+name);
				}
			}

			_named_icons[name] = icon;

			return icon;
		}

	}
}
