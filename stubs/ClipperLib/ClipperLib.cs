// Stand-in for the ClipperLib API that the add-in's clipper.cs calls, handing the work to the Clipper2 package; not ClipperLib's code.
using System;
using System.Collections.Generic;
using Clipper2Lib;

namespace ClipperLib
{
    public struct IntPoint : IEquatable<IntPoint>
    {
        public long X;
        public long Y;

        public IntPoint(long X, long Y)
        {
            this.X = X;
            this.Y = Y;
        }

        public bool Equals(IntPoint other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is IntPoint p && Equals(p);
        public override int GetHashCode() => unchecked(X.GetHashCode() * 397 ^ Y.GetHashCode());
    }

    public enum PolyType { ptSubject, ptClip }

    /// <summary>
    /// This enum has no ctXor, unlike ClipperLib's ClipType.
    /// </summary>
    public enum ClipType { ctIntersection, ctUnion, ctDifference }

    public class PolyNode
    {
        public List<IntPoint> Contour { get; } = new List<IntPoint>();
        public List<PolyNode> Childs { get; } = new List<PolyNode>();
        public bool IsHole { get; internal set; }
        public int ChildCount => Childs.Count;
    }

    public class PolyTree : PolyNode
    {
    }

    /// <summary>Collects subject and clip polygons and runs one boolean operation, filling even-odd.</summary>
    public class Clipper
    {
        private readonly Paths64 subjects = new Paths64();
        private readonly Paths64 clips = new Paths64();

        public bool AddPolygons(List<List<IntPoint>> ppg, PolyType polyType)
        {
            foreach (List<IntPoint> polygon in ppg)
            {
                Path64 path = new Path64(polygon.Count);
                foreach (IntPoint p in polygon) path.Add(new Point64(p.X, p.Y));
                (polyType == PolyType.ptSubject ? subjects : clips).Add(path);
            }
            // This stub always returns true. ClipperLib's AddPolygons returns false when it could
            // add none of the polygons, such as ones with fewer than three points.
            return true;
        }

        public bool Execute(ClipType clipType, PolyTree polytree)
        {
            Clipper64 clipper = new Clipper64();
            clipper.AddSubject(subjects);
            clipper.AddClip(clips);
            PolyTree64 tree = new PolyTree64();
            Clipper2Lib.ClipType type = clipType switch
            {
                ClipType.ctIntersection => Clipper2Lib.ClipType.Intersection,
                ClipType.ctUnion => Clipper2Lib.ClipType.Union,
                _ => Clipper2Lib.ClipType.Difference,
            };
            bool ok = clipper.Execute(type, FillRule.EvenOdd, tree);
            polytree.Contour.Clear();
            polytree.Childs.Clear();
            Copy(tree, polytree);
            return ok;
        }

        private static void Copy(PolyPath64 from, PolyNode to)
        {
            for (int i = 0; i < from.Count; i++)
            {
                PolyPath64 child = from[i];
                PolyNode node = new PolyNode { IsHole = child.IsHole };
                foreach (Point64 p in child.Polygon) node.Contour.Add(new IntPoint(p.X, p.Y));
                to.Childs.Add(node);
                Copy(child, node);
            }
        }
    }
}
