/*
 * Builds draw batches from a node tree and answers point hit tests against that tree. BuildBatches
 * walks the tree depth first: it folds each dirty node's settings into an accumulated state,
 * places nodes that have geometry into the layer's batch for that state, and computes screen-space
 * Bounds for every visited node. HitTest uses those Bounds to skip subtrees and tests the quads
 * under the point. It then orders the hits front to back, groups them by widget, and returns the
 * top widget followed by its parent chain. BuildBatches therefore needs to run after changes so
 * HitTest sees the same bounds that are drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fontagoo;
using Imagoo;
using System.Drawing;

namespace QuameRio
{
	/// <summary>
	/// One quad under the point. IsDisplayGeometry is false when the quad came from
	/// HitTestVertexes. X is measured from the transformed corner 0, Y from corner 1.
	/// </summary>
	public class HitItem
	{
		public bool IsDisplayGeometry;
		public RenNode Node;
		public Vertex[] Quad;
		public float X;
		public float Y;

		public override string ToString()
		{
			return string.Format("node[{0}]{1} x,y[{2},{3}] quad[{4},{5}|{6},{7}|{8},{9}|{10},{11}]", Node, IsDisplayGeometry ? "" : " fakegeo", X, Y, Quad[0].x, Quad[0].y, Quad[1].x, Quad[1].y, Quad[2].x, Quad[2].y, Quad[3].x, Quad[3].y);
		}
	}

	public class Hit
	{
		public Widget Widget;

		public List<HitItem> Items = new List<HitItem>();

		public override string ToString()
		{
			return string.Format("w[{0}] items[{1}]", Widget.Name, string.Join(", ", Items));
		}
	}

	/// <summary>
	/// Ordered hits; GetHit is a linear search by widget.
	/// </summary>
	public class HitList : IEnumerable<Hit>
	{
		List<Hit> _l = new List<Hit>();
		
		public Hit GetHit(Widget w)
		{
			foreach (var h in _l)
			{
				if (h.Widget == w)
				{
					return h;
				}
			}
			return null;
		}

		public override string ToString()
		{
			return string.Format("hits[{0}]", string.Join(", ", _l));
		}

		public bool constmethod_has_widget(Widget w)
		{
			return GetHit(w) != null;
		}

		public int Count { get { return _l.Count; } }

		public Hit this[int i] { get { return _l[i]; } }

		public void Add(Hit h)
		{
			_l.Add(h);
		}

		public void RemoveAt(int i)
		{
			_l.RemoveAt(i);
		}

		public void RemoveRange(int i, int cnt)
		{
			_l.RemoveRange(i, cnt);
		}

		IEnumerator<Hit> IEnumerable<Hit>.GetEnumerator()
		{
			foreach (var w in _l)
			{
				yield return w;
			}
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			foreach (var w in _l)
			{
				yield return w;
			}
		}
	}

	public static class RenderHelper
	{
		/// <summary>
		/// Returns early when neither flag is set, so an unchanged tree costs one check at the
		/// root. A dirty node re-derives its state from parentstate and passes dirty down as
		/// forcedirty, so its whole subtree is recollected. Each child gets z plus its own ExtraZ.
		/// </summary>
		public static void BuildBatches(DeviceTarget dev, RenLayer parentlayer, RenNode node, RenNode parentstate, bool forcedirty, float z)
		{
			var dirty = node.Dirty || forcedirty;

			if (!node.NeedsUpdate && !dirty)
			{
				return;
			}

			node.NeedsUpdate = false;
			node.Z = z;
			
			RenNode state;

			if (dirty)
			{
				node.Dirty = false;

				// Non-recursive: the children are handled when they are visited with forcedirty
				// set.
				node.RemoveFromOldBatch(false);
			
				state = new RenNode(parentstate, z);

				if (node.CustomShader != null)
				{
					state.CustomShader = node.CustomShader;
				}

				if (node.BlendColorspace != BlendColorspace.Linear)
				{
					state.BlendColorspace = node.BlendColorspace;
				}

				// Opacity, saturation and value multiply down the tree, while hue adds. Example:
				// parent opacity 0.5 and node opacity 0.5 give 0.25.
				if (node.Opacity != 1)
				{
					state.Opacity *= node.Opacity;
				}

				if (node.Saturation != 1)
				{
					state.Saturation *= node.Saturation;
				}

				if (node.Value != 1)
				{
					state.Value *= node.Value;
				}

				if (node.AlphaMaskOnly)
				{
					state.AlphaMaskOnly = true;
				}

				if (node.Hue != 0)
				{
					state.Hue += node.Hue;
				}

				if (node.GradientMap == Tri.Yes)
				{
					state.GradientMap = Tri.Yes;
					state.GradientMapColor1 = node.GradientMapColor1;
					state.GradientMapColor2 = node.GradientMapColor2;
					state.GradientMapColor3 = node.GradientMapColor3;
					state.GradientMapColor2Pos = node.GradientMapColor2Pos;
				}

				if (!node.Transform.IsIdentity)
				{
					// Composes the node's transform with the inherited one, node on the left. The
					// scissor and the bounds below both use the result.
					state.Transform = node.Transform * state.Transform;
				}

				if (!node.Scissor.IsAll)
				{
					// The node's scissor is mapped by the combined transform, then intersected
					// with the inherited scissor, so the clip can only shrink going down the tree.
					state.Scissor = RectangleF.Intersect(state.Scissor, RectangleF.Transform(node.Scissor, state.Transform));
				}

				if (node.Texture != 0)
				{
					state.Texture = node.Texture;
				}

				if (node.SmoothTexture != Tri.NotSet)
				{
					state.SmoothTexture = node.SmoothTexture;
				}

				if (node.Premultiplied != Tri.NotSet)
				{
					state.Premultiplied = node.Premultiplied;
				}

				if (node.WrapTexture != Tri.NotSet)
				{
					state.WrapTexture = node.WrapTexture;
				}

				if (node.ExtraZ != 0)
				{
					state.ExtraZ = node.ExtraZ;
				}
				
				if (node.Z != z)
				{
					state.Z = z;
				}

				// Only nodes with geometry join a batch. The state copy is the batch key, so nodes
				// with equal collected state share a batch.
				if (node.VertexesFilled != 0)
				{
					var b = parentlayer.FindOrCreate(state);
					b.AddNode(node);
					node.Batch = b;
				}

				node.CollectedState = state;
				node.DirtyGeometry = false;
			}
			else
			{
				// A clean node below a changed one reuses its last state, or its parent's state if
				// none was ever collected. Its bounds are still refreshed and its children still
				// visited.
				state = node.CollectedState;
				if (state == null)
				{
					state = parentstate;
				}
			}

			// Bounds span every display and hit-test vertex after transform.
			var xmin = float.MaxValue;
			var xmax = float.MinValue;
			var ymin = float.MaxValue;
			var ymax = float.MinValue;
			var zmin = float.MaxValue;
			var zmax = float.MinValue;
			if (node.VertexesFilled != 0 || node.HitTestVertexes != null)
			{
				if (node.VertexesFilled != 0)
				{
					var i = 0;
					while (i < node.VertexesFilled)
					{
						var v = node.Vertexes[i++];

						var r = state.Transform * new GlVector(v.x, v.y, 0.0f, 1.0f);

						if (r.m1 < xmin) xmin = r.m1;
						if (r.m1 > xmax) xmax = r.m1;
						
						if (r.m2 < ymin) ymin = r.m2;
						if (r.m2 > ymax) ymax = r.m2;
						
						if (r.m3 < zmin) zmin = r.m3;
						if (r.m3 > zmax) zmax = r.m3;
					}
				}

				if (node.HitTestVertexes != null)
				{
					var i = 0;
					while (i < node.HitTestVertexes.Length)
					{
						var v = node.HitTestVertexes[i++];

						var r = state.Transform * new GlVector(v.x, v.y, 0.0f, 1.0f);

						if (r.m1 < xmin) xmin = r.m1;
						if (r.m1 > xmax) xmax = r.m1;
						
						if (r.m2 < ymin) ymin = r.m2;
						if (r.m2 > ymax) ymax = r.m2;
						
						if (r.m3 < zmin) zmin = r.m3;
						if (r.m3 > zmax) zmax = r.m3;
					}
				}

				node.Bounds = new RectangleF(xmin, ymin, xmax - xmin, ymax - ymin);
			}
			else
			{
				// No geometry gives a rectangle starting at float.MaxValue. Unless children widen
				// it, HitTest rejects every point at this node.
				node.Bounds = new RectangleF(float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
			}

			if (node.Children != null)
			{
				foreach (var ch in node.Children)
				{
					// Each child is built before its bounds are merged, so the union sees fresh
					// values.
					BuildBatches(dev, parentlayer, ch, state, dirty, z + ch.ExtraZ);

					node.Bounds = RectangleF.Union(node.Bounds, ch.Bounds);
				}
			}

			if (!state.Scissor.IsAll)
			{
				// Clipping to the accumulated scissor keeps hit testing away from content cut off
				// by a clip.
				node.Bounds = RectangleF.Intersect(node.Bounds, state.Scissor);
			}
		}

		public static HitList HitTest(RenNode node, float x, float y, HitFlags flags = HitFlags.None)
		{
			var hits = new List<HitItem>();
			HitTest(node, GlMatrix.Identity, x, y, RectangleF.All, hits);

			// Sorts by descending Z, where hit-test-only items add HitTestExtraZ. At equal Z, a
			// display hit comes first. Example: a display hit at Z 3 and a hit-test item at Z 2
			// with extra 2 put the latter first (4 > 3).
			hits.Sort((a, b) =>
			{
				var az = b.Node.Z;
				var bz = a.Node.Z; // invert a and b
				if (!b.IsDisplayGeometry)
				{
					az += b.Node.HitTestExtraZ;
				}
				if (!a.IsDisplayGeometry)
				{
					bz += a.Node.HitTestExtraZ;
				}
				if (az != bz)
				{
					return az.CompareTo(bz);
				}
				if (b.IsDisplayGeometry == a.IsDisplayGeometry)
				{
					return 0;
				}
				if (b.IsDisplayGeometry)
				{
					return 1;
				}
				
				return -1;
			});

			var tmp = new HitList();

			// Groups hits by widget in first-seen order, so tmp starts with the front-most widget.
			// Hits whose node has no widget are dropped.
			var widgetToHit = new Dictionary<Widget, Hit>();
			
			foreach (var hit in hits)
			{
				if (hit.Node.Widget != null)
				{
					Hit found;
					if (widgetToHit.TryGetValue(hit.Node.Widget, out found))
					{
						found.Items.Add(hit);
					} 
					else
					{
						found = new Hit();
						found.Widget = hit.Node.Widget;
						found.Items.Add(hit);

						tmp.Add(found);

						widgetToHit[found.Widget] = found;
					}
				}
			}

			// Filters entries by their top-level window according to flags. i advances only when
			// an entry is kept, because RemoveAt shifts the remaining entries down.
			for (var i = 0; i < tmp.Count; )
			{
				bool withdraw = false;

				if (!withdraw && (flags & HitFlags.IncludeToolTips) == 0 && tmp[i].Widget.ToplevelParent is ToolTipWidget)
				{
					withdraw = true;
				}

				if (!withdraw && (flags & HitFlags.IncludeTransparent) == 0 && ((WindowWidget)tmp[i].Widget.ToplevelParent).IsTransparent)
				{
					withdraw = true;
				}

				if (!withdraw && (flags & HitFlags.ExcludeTransparentForWheel) != 0)
				{
					if (tmp[i].Widget.ToplevelParent.IsTransparentToWheel)
					{
						withdraw = true;
					}
					else if (tmp[i].Widget.IsTransparentToWheel)
					{
						withdraw = true;
					}
				}

				if (withdraw)
				{
					tmp.RemoveAt(i);
				}
				else {
					++i;
				}
			}
			
			// The result is the front-most remaining widget followed by each ancestor. An ancestor
			// reuses its Hit when it was also hit, and gets an empty Hit otherwise.
			var hitlist = new HitList();
			if (tmp.Count > 0)
			{
				hitlist.Add(tmp[0]);

				for (var wp = tmp[0].Widget.Parent; wp != null; wp = wp.Parent)
				{
					Hit found;
					if (widgetToHit.TryGetValue(wp, out found))
					{
						hitlist.Add(found);
					}
					else
					{
						found = new Hit();
						found.Widget = wp;
						hitlist.Add(found);
					}
				}
			}

			return hitlist;
		}

		/// <summary>
		/// Returns early when the point lies outside Bounds from BuildBatches; those bounds include
		/// descendants, so whole subtrees are pruned. The transform is recomposed node by node in
		/// the same order BuildBatches uses.
		/// </summary>
		public static void HitTest(RenNode node, GlMatrix transform, float x, float y, RectangleF scissor, List<HitItem> hits)
		{
			if (node.HiddenFromHitTest)
			{
				return;
			}

			if (x < node.Bounds.X) return;
			if (y < node.Bounds.Y) return;
			if (x > node.Bounds.X + node.Bounds.Width) return;
			if (y > node.Bounds.Y + node.Bounds.Height) return;

			int added = 0;
			transform = node.Transform * transform;
			
			// Reads quads of four vertices. Each edge that crosses the horizontal line through y
			// at or left of x toggles hit. Example: square (0,0),(10,0),(10,10),(0,10) at point
			// (5,5) crosses only the x=0 edge, so the point is a hit. Only the first quad hit per
			// node is recorded.
			if (node.VertexesFilled != 0)
			{
				for (var i = 0; i < node.VertexesFilled; i += 4)
				{
					var p0 = transform * new GlVector(node.Vertexes[i + 0].x, node.Vertexes[i + 0].y, 0.0f, 1.0f);
					var p1 = transform * new GlVector(node.Vertexes[i + 1].x, node.Vertexes[i + 1].y, 0.0f, 1.0f);
					var p2 = transform * new GlVector(node.Vertexes[i + 2].x, node.Vertexes[i + 2].y, 0.0f, 1.0f);
					var p3 = transform * new GlVector(node.Vertexes[i + 3].x, node.Vertexes[i + 3].y, 0.0f, 1.0f);

					var hit = false;
					
					// Half-open at the ends (<= below, > above), so a vertex lying exactly on the
					// line counts for one edge, not both.
					if ((p0.m2 <= y && p3.m2 > y) || (p3.m2 <= y && p0.m2 > y))
					{
						if (p0.m1 <= x || p3.m1 <= x)
						{
							hit ^= p0.m1 + (y - p0.m2) / (p3.m2 - p0.m2) * (p3.m1 - p0.m1) <= x;
						}
					}
					if ((p1.m2 <= y && p0.m2 > y) || (p0.m2 <= y && p1.m2 > y))
					{
						if (p1.m1 <= x || p0.m1 <= x)
						{
							hit ^= p1.m1 + (y - p1.m2) / (p0.m2 - p1.m2) * (p0.m1 - p1.m1) <= x;
						}
					}
					if ((p2.m2 <= y && p1.m2 > y) || (p1.m2 <= y && p2.m2 > y))
					{
						if (p2.m1 <= x || p1.m1 <= x)
						{
							hit ^= p2.m1 + (y - p2.m2) / (p1.m2 - p2.m2) * (p1.m1 - p2.m1) <= x;
						}
					}
					if ((p3.m2 <= y && p2.m2 > y) || (p2.m2 <= y && p3.m2 > y))
					{
						if (p3.m1 <= x || p2.m1 <= x)
						{
							hit ^= p3.m1 + (y - p3.m2) / (p2.m2 - p3.m2) * (p2.m1 - p3.m1) <= x;
						}
					}
					if (hit)
					{
						var hi = new HitItem();
						hi.Node = node;
						hi.IsDisplayGeometry = true;
						hi.Quad = new Vertex[4];
						hi.Quad[0] = node.Vertexes[i + 0];
						hi.Quad[1] = node.Vertexes[i + 1];
						hi.Quad[2] = node.Vertexes[i + 2];
						hi.Quad[3] = node.Vertexes[i + 3];
						hi.X = x - p0.m1;
						hi.Y = y - p1.m2;
						hits.Add(hi);
						++added;
						break;
					}
				}
			}
			if (node.HitTestVertexes != null)
			{
				for (var i = 0; i < node.HitTestVertexes.Length; i += 4)
				{
					var p0 = transform * new GlVector(node.HitTestVertexes[i + 0].x, node.HitTestVertexes[i + 0].y, 0.0f, 1.0f);
					var p1 = transform * new GlVector(node.HitTestVertexes[i + 1].x, node.HitTestVertexes[i + 1].y, 0.0f, 1.0f);
					var p2 = transform * new GlVector(node.HitTestVertexes[i + 2].x, node.HitTestVertexes[i + 2].y, 0.0f, 1.0f);
					var p3 = transform * new GlVector(node.HitTestVertexes[i + 3].x, node.HitTestVertexes[i + 3].y, 0.0f, 1.0f);

					var hit = false;
					
					// Same test with the half-open ends swapped and a strict x comparison. A point
					// exactly on a left edge therefore hits display quads but not these quads.
					if ((p0.m2 < y && p3.m2 >= y) || (p3.m2 < y && p0.m2 >= y))
					{
						if (p0.m1 <= x || p3.m1 <= x)
						{
							hit ^= p0.m1 + (y - p0.m2) / (p3.m2 - p0.m2) * (p3.m1 - p0.m1) < x;
						}
					}
					if ((p1.m2 < y && p0.m2 >= y) || (p0.m2 < y && p1.m2 >= y))
					{
						if (p1.m1 <= x || p0.m1 <= x)
						{
							hit ^= p1.m1 + (y - p1.m2) / (p0.m2 - p1.m2) * (p0.m1 - p1.m1) < x;
						}
					}
					if ((p2.m2 < y && p1.m2 >= y) || (p1.m2 < y && p2.m2 >= y))
					{
						if (p2.m1 <= x || p1.m1 <= x)
						{
							hit ^= p2.m1 + (y - p2.m2) / (p1.m2 - p2.m2) * (p1.m1 - p2.m1) < x;
						}
					}
					if ((p3.m2 < y && p2.m2 >= y) || (p2.m2 < y && p3.m2 >= y))
					{
						if (p3.m1 <= x || p2.m1 <= x)
						{
							hit ^= p3.m1 + (y - p3.m2) / (p2.m2 - p3.m2) * (p2.m1 - p3.m1) < x;
						}
					}

					if (hit)
					{
						var hi = new HitItem();
						hi.Node = node;
						hi.IsDisplayGeometry = false;
						hi.Quad = new Vertex[4];
						hi.Quad[0] = node.HitTestVertexes[i + 0];
						hi.Quad[1] = node.HitTestVertexes[i + 1];
						hi.Quad[2] = node.HitTestVertexes[i + 2];
						hi.Quad[3] = node.HitTestVertexes[i + 3];
						hi.X = x - p0.m1;
						hi.Y = y - p1.m2;
						hits.Add(hi);
						++added;
						break;
					}
				}
			}

			if (node.Children != null)
			{
				// Walks a snapshot, so changes to Children during the walk do not disturb the
				// loop.
				foreach (var child in node.Children.ToList())
				{
					HitTest(child, transform, x, y, scissor, hits);
				}
			}
		}
	}
}
