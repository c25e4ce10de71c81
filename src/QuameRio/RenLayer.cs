/*
 * Groups draw batches and nested layers into a tree and draws them in depth order. FindOrCreate
 * hands out one batch per distinct collected render state, and AddToLayer links layers under a
 * parent. Sort must run before Render, because Render walks the ordered list that Sort builds.
 * Discard tears down a layer together with all its batches and child layers.
 */
using System;
using Zendazo;
using System.Collections.Generic;
using System.Linq;

namespace QuameRio
{
	public class RenLayer : IComparable<RenLayer>, IRenderable
	{
		static ulong __id;

		protected ulong _id;
		
		/// <summary>
		/// Keyed by RenNode value equality, so state nodes with equal drawing fields share one
		/// batch.
		/// </summary>
		Dictionary<RenNode, RenBatch> _batches;

		public float Z { get; set; }
		
		public IEnumerable<IRenderable> Renderables { get { return _sorted; } }

		public RenNode Node;
		
		/// <summary>
		/// Batches and child layers in draw order; null until Sort runs and again after Discard.
		/// </summary>
		List<IRenderable> _sorted;

		RenLayer _parent;
		List<RenLayer> _layers;

		public GlMatrix Projection;

		public RenLayer(RenNode node, float z)
		{
			_id = __id++;
			
			Node = node;

			Z = z;
		}

		/// <summary>
		/// A root is its own parent, which ends the PrintableId walk, so the root's id never shows
		/// up in descendant ids.
		/// </summary>
		public void SetRoot()
		{
			_parent = this;
		}

		/// <summary>
		/// Detaches from the old parent first, so the layer moves rather than being listed twice;
		/// passing null only detaches.
		/// </summary>
		public void AddToLayer(RenLayer parent)
		{
			if (_parent != null)
			{
				_parent.RemoveLayer(this);
			}

			_parent = parent;

			if (_parent != null)
			{
				if (_parent._layers == null)
				{
					_parent._layers = new List<RenLayer>();
				}
				_parent._layers.Add(this);
			}
		}

		/// <summary>
		/// Rebuilds the list from batches and child layers, sorts each child layer too, then orders
		/// by Z. At equal Z, layers come before batches. Example: a batch at Z 2, a layer at Z 2
		/// and a batch at Z 1 sort as batch 1, layer 2, batch 2.
		/// </summary>
		public void Sort()
		{
			if (_batches != null)
			{
				_sorted = new List<IRenderable>(_batches.Values);
				
				if (_layers != null)
				{
					_sorted.AddRange(_layers);
					foreach (var l in _layers)
					{
						l.Sort();
					}
				}
			}
			else if (_layers != null)
			{
				_sorted = new List<IRenderable>(_layers);
				
				foreach (var l in _layers)
				{
					l.Sort();
				}
			}
			else 
			{
				_sorted = new List<IRenderable>();
			}

			_sorted.Sort((IRenderable a, IRenderable b) => 
				{
					var z = a.Z.CompareTo(b.Z);
					if (z != 0)
					{
						return z;
					}

					var at = a.GetType();
					var bt = b.GetType();
					if (at != bt)
					{
						if (at == typeof(RenLayer))
							return -1;
						return 1;
					}
					if (at == typeof(RenLayer))
						return ((RenLayer)a).CompareTo((RenLayer)b);
					return ((RenBatch)a).CompareTo((RenBatch)b);
				});
		}

		public void RemoveLayer(RenLayer l)
		{
			_layers.Remove(l);
			if (_sorted != null)
				_sorted.Remove(l);
		}

		public void RemoveBatch(RenBatch b)
		{
			_batches.Remove(b.BuiltFrom);
			if (_sorted != null)
				_sorted.Remove(b);
		}

		public RenBatch FindOrCreate(RenNode node)
		{
			RenBatch b;
			if (_batches == null)
			{
				_batches = new Dictionary<RenNode, RenBatch>();
				b = new RenBatch(this, node);
				_batches[node] = b;
				
				return b;
			}
			if (!_batches.TryGetValue(node, out b))
			{
				b = new RenBatch(this, node);
				_batches[node] = b;
			}
			return b;
		}

		internal void Discard()
		{
			if (_parent != null && _parent._layers != null)
				_parent.RemoveLayer(this);
			_parent = null;
			if (_batches != null)
			{
				foreach (var b in _batches.Values)
				{
					b.Discard();
				}
				_batches = null;
			}
			if (_layers != null)
			{
				// Loops over a copy because each child's Discard removes it from _layers.
				foreach (var l in _layers.ToList())
				{
					l.Discard();
				}
				_layers = null;
			}
			_sorted = null;
		}

		public int CompareTo(RenLayer other)
		{
			if (other == null)
				return 1;
			return Z.CompareTo(other.Z);
		}

		public string PrintableId
		{	
			get
			{
				var sb = new System.Text.StringBuilder();
				sb.AppendFormat("L{0}", _id);

				// Example: layer 5 under layer 3 under root 0 yields L5:3.
				for (var l = _parent; l != null && l != l._parent; l = l._parent)
				{
					sb.AppendFormat(":{0}", l._id);
				}

				return sb.ToString();
			}
		}

		public override string ToString()
		{
			var sb = new System.Text.StringBuilder();
			sb.AppendFormat("RenLayer[{0}", PrintableId);
			sb.AppendFormat(", Z:{0}", Z);
			sb.AppendFormat("]");

			return sb.ToString();
		}

		public void Render(DeviceTarget deviceTarget)
		{
			_RenderChildren(deviceTarget, Projection);
		}

		/// <summary>
		/// Child layers render with their own Projection; only batches receive this one.
		/// </summary>
		void _RenderChildren(DeviceTarget DeviceTarget, GlMatrix projection)
		{
			foreach (var child in _sorted)
			{
				if (child is RenLayer)
				{
					((RenLayer)child).Render(DeviceTarget);
				}
				else
				{
					((RenBatch)child).Render(DeviceTarget, projection);
				}
			}
		}
	}
}
