// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.DB
{
    internal static class Tolerance
    {
        /// <summary>Points closer than this (feet) are the same point.</summary>
        internal const double Point = 1e-6;
        /// <summary>Revit refuses curves shorter than this (feet).</summary>
        internal const double ShortCurve = 0.00256;
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();

        /// <summary>The unit vector; a zero vector stays zero.</summary>
        public XYZ Normalize()
        {
            double length = GetLength();
            return length == 0 ? new XYZ(0, 0, 0) : Divide(length);
        }

        /// <summary>The angle between the two vectors, 0 to pi.</summary>
        public double AngleTo(XYZ source) => Math.Atan2(CrossProduct(source).GetLength(), DotProduct(source));

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1e-9);

        /// <summary>Equal within tolerance, relative to the larger length when that exceeds 1.</summary>
        public bool IsAlmostEqualTo(XYZ source, double tolerance) =>
            DistanceTo(source) <= tolerance * Math.Max(1, Math.Max(GetLength(), source.GetLength()));

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9}, {2:F9})", X, Y, Z);
    }

    /// <summary>An affine transform: point = Origin + BasisX * x + BasisY * y + BasisZ * z.</summary>
    public class Transform
    {
        private Transform(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ)
        {
            Origin = origin; BasisX = basisX; BasisY = basisY; BasisZ = basisZ;
        }

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateTranslation(XYZ vector) =>
            new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>Rotation by angle (radians, right-handed) about an axis through the origin.</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            XYZ k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Func<XYZ, XYZ> rotate = v => v.Multiply(c).Add(k.CrossProduct(v).Multiply(s)).Add(k.Multiply(k.DotProduct(v) * (1 - c)));
            return new Transform(XYZ.Zero, rotate(XYZ.BasisX), rotate(XYZ.BasisY), rotate(XYZ.BasisZ));
        }

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            Transform rotation = CreateRotation(axis, angle);
            rotation.Origin = origin.Subtract(rotation.OfVector(origin));
            return rotation;
        }

        public XYZ OfVector(XYZ vec) => BasisX.Multiply(vec.X).Add(BasisY.Multiply(vec.Y)).Add(BasisZ.Multiply(vec.Z));
        public XYZ OfPoint(XYZ point) => Origin.Add(OfVector(point));

        public Transform Inverse
        {
            get
            {
                // The rows of the inverse matrix are the cross products of the basis columns over the determinant.
                double det = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                XYZ r0 = BasisY.CrossProduct(BasisZ).Divide(det);
                XYZ r1 = BasisZ.CrossProduct(BasisX).Divide(det);
                XYZ r2 = BasisX.CrossProduct(BasisY).Divide(det);
                var inverse = new Transform(XYZ.Zero, new XYZ(r0.X, r1.X, r2.X), new XYZ(r0.Y, r1.Y, r2.Y), new XYZ(r0.Z, r1.Z, r2.Z));
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public abstract class GeometryObject
    {
        internal GeometryObject() { }
    }

    public enum SetComparisonResult { LeftEmpty, RightEmpty, BothEmpty, Subset, Superset, Overlap, Disjoint, Equal }

    public class IntersectionResult
    {
        internal IntersectionResult(XYZ point) { XYZPoint = point; }
        public XYZ XYZPoint { get; }
    }

    public class IntersectionResultArray : IEnumerable
    {
        private readonly List<IntersectionResult> results;
        internal IntersectionResultArray(IEnumerable<XYZ> points) { results = points.Select(p => new IntersectionResult(p)).ToList(); }
        public int Size => results.Count;
        public IntersectionResult this[int index] => results[index];
        public IEnumerator GetEnumerator() => results.GetEnumerator();
    }

    public abstract class Curve : GeometryObject
    {
        internal Curve() { }

        /// <summary>The point at a raw parameter: distance along a line, angle (radians) along an arc.</summary>
        internal abstract XYZ PointAt(double parameter);
        /// <summary>The raw parameter at the end of a bound curve.</summary>
        internal abstract double EndParameter { get; }
        internal abstract Curve Transformed(Transform transform);

        public virtual bool IsBound => true;
        public abstract double Length { get; }

        public XYZ GetEndPoint(int index)
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            if (index != 0 && index != 1) throw new Autodesk.Revit.Exceptions.ArgumentException("The index must be 0 or 1.");
            return PointAt(index == 0 ? 0 : EndParameter);
        }

        public XYZ Evaluate(double parameter, bool normalized)
        {
            if (normalized && !IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return PointAt(normalized ? parameter * EndParameter : parameter);
        }

        /// <summary>Points along the curve, its two ends included and exact.</summary>
        public virtual IList<XYZ> Tessellate()
        {
            if (!IsBound) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The curve is unbound.");
            return new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
        }

        public Curve CreateTransformed(Transform transform) => Transformed(transform);

        public SetComparisonResult Intersect(Curve curve) => Intersect(curve, out _);

        /// <summary>Overlap with the meeting points when the curves cross or touch; Disjoint with null results otherwise.</summary>
        public SetComparisonResult Intersect(Curve curve, out IntersectionResultArray resultArray)
        {
            List<XYZ> points = CurveIntersections.Find(this, curve);
            resultArray = points.Count == 0 ? null : new IntersectionResultArray(points);
            return points.Count == 0 ? SetComparisonResult.Disjoint : SetComparisonResult.Overlap;
        }
    }

    public class Line : Curve
    {
        private readonly XYZ origin;
        private readonly XYZ direction;
        private readonly double length; // infinite for an unbound line
        private readonly XYZ end; // the exact second end of a bound line

        private Line(XYZ origin, XYZ direction, double length, XYZ end)
        {
            this.origin = origin; this.direction = direction; this.length = length; this.end = end;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            double length = endpoint1.DistanceTo(endpoint2);
            if (length < Tolerance.ShortCurve)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, endpoint2.Subtract(endpoint1).Divide(length), length, endpoint2);
        }

        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            if (direction.GetLength() < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentException("The direction is zero length.");
            return new Line(origin, direction.Normalize(), double.PositiveInfinity, null);
        }

        public XYZ Origin => origin;
        public XYZ Direction => direction;
        public override bool IsBound => !double.IsInfinity(length);
        public override double Length => length;
        internal override double EndParameter => length;

        internal override XYZ PointAt(double parameter) =>
            parameter == length && end != null ? end : origin.Add(direction.Multiply(parameter));

        internal override Curve Transformed(Transform transform) => IsBound
            ? CreateBound(transform.OfPoint(origin), transform.OfPoint(end))
            : CreateUnbound(transform.OfPoint(origin), transform.OfVector(direction));
    }

    /// <summary>A circular arc running counter-clockwise about Normal from its start to its end.</summary>
    public class Arc : Curve
    {
        private readonly XYZ start, end, xDirection, yDirection;
        private readonly double sweep;

        private Arc(XYZ start, XYZ end, XYZ center, double radius, XYZ normal, double sweep)
        {
            this.start = start; this.end = end; Center = center; Radius = radius; Normal = normal; this.sweep = sweep;
            xDirection = start.Subtract(center).Normalize();
            yDirection = normal.CrossProduct(xDirection);
        }

        /// <summary>The arc from end0 to end1 through pointOnArc.</summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
        {
            XYZ a = end0.Subtract(end1), b = pointOnArc.Subtract(end1), axb = a.CrossProduct(b);
            if (end0.DistanceTo(end1) < Tolerance.ShortCurve || axb.GetLength() < 1e-9 * Math.Max(1, a.GetLength() * b.GetLength()))
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("The points are coincident or collinear.");
            // Centre of the circle through the three points.
            XYZ center = end1.Add(b.Multiply(a.DotProduct(a)).Subtract(a.Multiply(b.DotProduct(b))).CrossProduct(axb).Divide(2 * axb.DotProduct(axb)));
            // end0, pointOnArc, end1 run counter-clockwise about this normal.
            XYZ normal = pointOnArc.Subtract(end0).CrossProduct(end1.Subtract(end0)).Normalize();
            double radius = end0.DistanceTo(center);
            var arc = new Arc(end0, end1, center, radius, normal, 0);
            return new Arc(end0, end1, center, radius, normal, arc.AngleOf(end1));
        }

        public XYZ Center { get; }
        public double Radius { get; }
        public XYZ Normal { get; }
        public override double Length => Radius * sweep;
        internal override double EndParameter => sweep;

        /// <summary>The angle of a point about the centre from the start, 0 to 2 pi.</summary>
        internal double AngleOf(XYZ point)
        {
            XYZ v = point.Subtract(Center);
            double angle = Math.Atan2(v.DotProduct(yDirection), v.DotProduct(xDirection));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        internal bool ContainsAngleOf(XYZ point)
        {
            double angle = AngleOf(point), eps = Tolerance.Point / Radius;
            return angle <= sweep + eps || angle >= 2 * Math.PI - eps;
        }

        internal override XYZ PointAt(double parameter)
        {
            if (parameter == 0) return start;
            if (parameter == sweep) return end;
            return Center.Add(xDirection.Multiply(Radius * Math.Cos(parameter))).Add(yDirection.Multiply(Radius * Math.Sin(parameter)));
        }

        /// <summary>A point at least every 5 degrees, the ends exact.</summary>
        public override IList<XYZ> Tessellate()
        {
            int n = Math.Max(2, (int)Math.Ceiling(sweep / (Math.PI / 36) - 1e-9));
            var points = new List<XYZ>();
            for (int i = 0; i <= n; i++) points.Add(PointAt(i == n ? sweep : sweep * i / n));
            return points;
        }

        internal override Curve Transformed(Transform transform) =>
            Create(transform.OfPoint(start), transform.OfPoint(end), transform.OfPoint(PointAt(sweep / 2)));
    }

    /// <summary>Only here so that code can test for it; nothing makes one.</summary>
    public abstract class Ellipse : Curve
    {
        internal Ellipse() { }
    }

    internal static class CurveIntersections
    {
        internal static List<XYZ> Find(Curve a, Curve b)
        {
            if (a is Line la && b is Line lb) return LineLine(la, lb);
            if (a is Line l1 && b is Arc a1) return LineArc(l1, a1);
            if (a is Arc a2 && b is Line l2) return LineArc(l2, a2);
            // Other pairs: the meeting points of their tessellations.
            var points = new List<XYZ>();
            foreach (Line sa in Segments(a))
                foreach (Line sb in Segments(b))
                    foreach (XYZ p in LineLine(sa, sb))
                        if (!points.Any(q => q.DistanceTo(p) < Tolerance.Point)) points.Add(p);
            return points;
        }

        private static IEnumerable<Line> Segments(Curve c)
        {
            IList<XYZ> pts = c.Tessellate();
            for (int i = 0; i + 1 < pts.Count; i++) yield return Line.CreateBound(pts[i], pts[i + 1]);
        }

        private static bool Within(Line line, double t) =>
            !line.IsBound || (t >= -Tolerance.Point && t <= line.Length + Tolerance.Point);

        private static List<XYZ> LineLine(Line a, Line b)
        {
            var points = new List<XYZ>();
            XYZ d1 = a.Direction, d2 = b.Direction, w = b.Origin.Subtract(a.Origin), n = d1.CrossProduct(d2);
            double nn = n.DotProduct(n);
            if (nn < 1e-18)
            {
                // Parallel: they meet only when on one line, over the overlap of their extents along a.
                if (w.CrossProduct(d1).GetLength() > Tolerance.Point) return points;
                double lo = a.IsBound ? 0 : double.NegativeInfinity, hi = a.IsBound ? a.Length : double.PositiveInfinity;
                if (b.IsBound)
                {
                    double t0 = b.GetEndPoint(0).Subtract(a.Origin).DotProduct(d1), t1 = b.GetEndPoint(1).Subtract(a.Origin).DotProduct(d1);
                    lo = Math.Max(lo, Math.Min(t0, t1));
                    hi = Math.Min(hi, Math.Max(t0, t1));
                }
                if (lo > hi + Tolerance.Point) return points;
                if (double.IsInfinity(lo)) lo = double.IsInfinity(hi) ? 0 : hi;
                points.Add(a.Origin.Add(d1.Multiply(lo)));
                if (!double.IsInfinity(hi) && hi - lo > Tolerance.Point) points.Add(a.Origin.Add(d1.Multiply(hi)));
                return points;
            }
            double ta = w.CrossProduct(d2).DotProduct(n) / nn, tb = w.CrossProduct(d1).DotProduct(n) / nn;
            XYZ pa = a.Origin.Add(d1.Multiply(ta)), pb = b.Origin.Add(d2.Multiply(tb));
            if (pa.DistanceTo(pb) <= Tolerance.Point && Within(a, ta) && Within(b, tb)) points.Add(pa);
            return points;
        }

        private static List<XYZ> LineArc(Line line, Arc arc)
        {
            var candidates = new List<double>();
            XYZ d = line.Direction, f = line.Origin.Subtract(arc.Center);
            double denominator = d.DotProduct(arc.Normal);
            if (Math.Abs(denominator) < 1e-9)
            {
                // The line lies in the arc's plane, or never meets it.
                if (Math.Abs(f.DotProduct(arc.Normal)) > Tolerance.Point) return new List<XYZ>();
                double half = f.DotProduct(d), disc = half * half - (f.DotProduct(f) - arc.Radius * arc.Radius);
                if (disc < -2 * arc.Radius * Tolerance.Point) return new List<XYZ>();
                double root = Math.Sqrt(Math.Max(disc, 0));
                candidates.Add(-half - root);
                if (root > 0) candidates.Add(-half + root);
            }
            else
            {
                candidates.Add(-f.DotProduct(arc.Normal) / denominator);
            }
            var points = new List<XYZ>();
            foreach (double t in candidates)
            {
                XYZ p = line.Origin.Add(d.Multiply(t));
                if (Within(line, t) && Math.Abs(p.DistanceTo(arc.Center) - arc.Radius) <= Tolerance.Point && arc.ContainsAngleOf(p))
                    points.Add(p);
            }
            return points;
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();

        public CurveLoop() { }

        /// <summary>Keeps the curves as given, unchecked.</summary>
        internal CurveLoop(IEnumerable<Curve> curves) { this.curves.AddRange(curves); }

        private const double JoinTolerance = 1e-3;

        public void Append(Curve curve)
        {
            if (!curve.IsBound) throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is unbound.");
            if (curves.Count > 0 && curves[curves.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > JoinTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not contiguous with the previous curve of the loop.");
            curves.Add(curve);
        }

        /// <summary>A closed loop of the curves in order; throws when they are not end to end or do not close.</summary>
        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (Curve c in curves) loop.Append(c);
            if (loop.curves.Count == 0 || loop.curves[0].GetEndPoint(0).DistanceTo(loop.curves[loop.curves.Count - 1].GetEndPoint(1)) > JoinTolerance)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curves do not form a closed loop.");
            return loop;
        }

        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Plane
    {
        private Plane(XYZ normal, XYZ origin) { Normal = normal; Origin = origin; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal.Normalize(), origin);
        public XYZ Normal { get; }
        public XYZ Origin { get; }
    }
}
