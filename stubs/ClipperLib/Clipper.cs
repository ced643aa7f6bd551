// Stand-in for the Clipper 6 API (ClipperLib) that SkiaHelper calls; the clipping itself is done by the served Clipper2.
using System.Collections.Generic;
using Clipper2Lib;

namespace ClipperLib
{
	public struct IntPoint
	{
		public long X;
		public long Y;
		public long Z;

		public IntPoint(long x, long y, long z = 0) { X = x; Y = y; Z = z; }
		public IntPoint(double x, double y, double z = 0) { X = (long)x; Y = (long)y; Z = (long)z; }
	}

	public enum PolyType { ptSubject, ptClip }

	public enum ClipType { ctIntersection, ctUnion, ctDifference, ctXor }

	public class PolyNode
	{
		public List<IntPoint> Contour { get; } = new List<IntPoint>();
		public List<PolyNode> Childs { get; } = new List<PolyNode>();
		public int ChildCount => Childs.Count;
		public bool IsOpen { get; internal set; }
	}

	/// <summary>Result tree; open paths (lines) come as leaf children of the root, as in Clipper 6.</summary>
	public class PolyTree : PolyNode
	{
	}

	public class Clipper
	{
		private readonly Clipper64 _clipper = new Clipper64();

		public bool AddPath(List<IntPoint> path, PolyType type, bool closed)
		{
			var p = new Path64(path.Count);
			foreach (var pt in path) p.Add(new Point64(pt.X, pt.Y));
			// An open clip path is added as a closed clip here, whereas Clipper 6 throws for it.
			if (type == PolyType.ptClip) _clipper.AddClip(p);
			else if (closed) _clipper.AddSubject(p);
			else _clipper.AddOpenSubject(p);
			// This is always true here, whereas Clipper 6 returns false for a path it drops, such
			// as a closed one under three points.
			return true;
		}

		public bool Execute(ClipType clipType, PolyTree tree)
		{
			var closed = new PolyTree64();
			var open = new Paths64();
			var ok = _clipper.Execute(ToClipper2(clipType), FillRule.EvenOdd, closed, open);
			tree.Childs.Clear();
			AddChildren(closed, tree);
			foreach (var path in open) tree.Childs.Add(ToNode(path, true));
			return ok;
		}

		private static void AddChildren(PolyPath64 from, PolyNode to)
		{
			for (int i = 0; i < from.Count; i++)
			{
				var node = ToNode(from[i].Polygon, false);
				AddChildren(from[i], node);
				to.Childs.Add(node);
			}
		}

		private static PolyNode ToNode(Path64 path, bool open)
		{
			var node = new PolyNode { IsOpen = open };
			if (path != null)
				foreach (var pt in path) node.Contour.Add(new IntPoint(pt.X, pt.Y, 0L));
			return node;
		}

		private static Clipper2Lib.ClipType ToClipper2(ClipType t)
		{
			switch (t)
			{
				case ClipType.ctUnion: return Clipper2Lib.ClipType.Union;
				case ClipType.ctDifference: return Clipper2Lib.ClipType.Difference;
				case ClipType.ctXor: return Clipper2Lib.ClipType.Xor;
				default: return Clipper2Lib.ClipType.Intersection;
			}
		}
	}
}
