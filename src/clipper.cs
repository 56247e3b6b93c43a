using Autodesk.Revit.DB;
using ClipperLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Paths = System.Collections.Generic.List<System.Collections.Generic.List<ClipperLib.IntPoint>>;
using Path = System.Collections.Generic.List<ClipperLib.IntPoint>;

namespace Pritatro
{
    /// <summary>
    /// Wraps Revit curve loops as Clipper integer polygons so they can be intersected, united or
    /// subtracted with other loops. Only X and Y are kept, so the loops are treated as lying in
    /// plan.
    /// </summary>
    public class clipper
    {
        /// <summary>
        /// Curve Loops are Autodesk Revit API CurveLoop objects (a closed co-planer set of curves)
        /// </summary>
        public List<CurveLoop> RevitLoops { get; private set; }

        /// <summary>
        /// Clipper objects that are loaded from CurveLoops.
        /// </summary>
        public List<List<IntPoint>> Polygons { get; private set; }

        /// <summary>
        /// Converts from curve loops to Clipper type polygons
        /// </summary>
        /// <param name="curveLoop"></param>
        public clipper(List<CurveLoop> curveLoop)
        {
            RevitLoops = curveLoop;
            Polygons = convertToClipperLoops(RevitLoops);
        }

        /// <summary>
        /// Lengths smaller than this in magnitude round to zero, and edges no longer than it are
        /// dropped when loops are rebuilt.
        /// </summary>
        private const double minLength = 1E-09; // In feet
        /// <summary>
        /// Millimetres per foot. Coordinates are scaled so that Clipper works in whole millimetres.
        /// </summary>
        private const double feetToMilsConversion = 304.79999999999995;

        /// <summary>
        /// Converts the length in feet to millimeters.
        /// </summary>
        /// <param name="lnft">the passed length in feet</param>
        /// <returns>the converted length in milimeters</returns>
        private static Int64 convertFtToMils(double lnft)
        {
            // Rounds half away from zero because the cast truncates toward zero. 1 ft gives 304.8
            // + 0.5 = 305.3, which casts to 305. -1 ft gives -304.8 - 0.5 = -305.3, which casts to
            // -305.
            if (0 < lnft)
            {
                if (minLength > lnft) { return 0; } else
                {
                    return (Int64)(feetToMilsConversion * lnft + 0.5);
                }
            } else
            {
                if (minLength > -lnft) { return 0; }
                else
                {
                    return (Int64)(feetToMilsConversion * lnft - 0.5);
                }
            }
        }

        /// <summary>
        /// Converts from milim to feet
        /// </summary>
        /// <param name="milimeters"></param>
        /// <returns></returns>
        private double convertMilsToFt(Int64 milimeters)
        {
            // Converts whole millimetres back to feet. 305 gives about 1.0007 ft, so a round trip
            // can move a point by up to half a millimetre.
            return (milimeters / feetToMilsConversion);
        }

        /// <summary>
        /// Converts a revit XYZ to a Clipper IntPoint
        /// </summary>
        /// <param name="revitPoint"></param>
        /// <returns></returns>
        private IntPoint convertToIntPoint(XYZ revitPoint)
        {
            return new IntPoint(convertFtToMils(revitPoint.X), convertFtToMils(revitPoint.Y));
        }

        /// <summary>
        /// Converts a Clipper IntPoint to a Revit XYZ
        /// </summary>
        /// <param name="clipperPoint">an IntPoint representing a vertex in a polygon</param>
        /// <returns>a Revit XYZ</returns>
        private XYZ convertToXYZ(IntPoint clipperPoint, double Z = 0)
        {
            // A Clipper point has no height, so the caller supplies Z, which defaults to 0.
            return new XYZ(convertMilsToFt(clipperPoint.X), convertMilsToFt(clipperPoint.Y), Z);
        }

        /// <summary>
        /// converts a list of Revit CurveLoop(s) into a list of List<IntPoint>
        /// </summary>
        /// <remarks>
        /// IntPoint and CurveLoop are data types that represent a set of vertices and the set of vertices respectively
        /// </remarks>
        /// <param name="loops">A collection of Loops, each loop is a set vertices representing a polygon</param>
        /// <returns>a collection of clipper paths</returns>
        private List<List<IntPoint>> convertToClipperLoops(List<CurveLoop> loops)
        {
            Paths clipperPath = new Paths();

            foreach (CurveLoop curveLoop in loops)
            {
                // Null loops are skipped, so the result can hold fewer paths than the input list.
                if (curveLoop == null) continue;

                // Adjacent curves share end points and each tessellation includes both ends, so
                // the set keeps a single copy of each rounded vertex.
                HashSet<IntPoint> vertices = new HashSet<IntPoint>();

                foreach (var c in curveLoop)
                {
                    foreach (XYZ p in c.Tessellate())
                    {
                        vertices.Add(convertToIntPoint(p));
                    }
                }
                // A loop whose curves yield no points still adds an empty path.
                clipperPath.Add(vertices.ToList());
            }

            return clipperPath;
        }

        /// <summary>
        /// converts a clipperlib polytree to list of revit curve loops
        /// </summary>
        /// <param name="parent">the parent node to convert, all the children are converted as well </param>
        /// <param name="excludeHoles">determines whether to exclude holes from the loops</param>
        /// <param name="excludeFaces">determines whether to exclude exterior lines from the loops</param>
        /// <returns>returns a list of revit curve loops</returns>
        private List<CurveLoop> convertToLoops(PolyNode parent, bool excludeHoles = false, bool excludeFaces = false)
        {
            List<CurveLoop> loops = new List<CurveLoop>();

            foreach (var child in parent.Childs)
            {
                // Each kept node is followed in the list by its nested loops, depth first.
                if (child.IsHole && excludeHoles || !child.IsHole && excludeFaces)
                    continue;
                else {
                    loops.Add(convertToLoop(child));

                    if (child.ChildCount > 0)
                        loops.AddRange(convertToLoops(child));

                }
            }
            return loops;
        }

        /// <summary>
        /// converts a polytree to a revit curve loop
        /// </summary>
        /// <param name="child"></param>
        /// <returns></returns>
        private CurveLoop convertToLoop(PolyNode child)
        {
            CurveLoop loop = new CurveLoop();
            XYZ pointOne;
            XYZ pointTwo;
            // Walks each edge of the contour and wraps the last vertex back to the first so the
            // loop closes.
            for (int i = 0; i < child.Contour.Count; i++)
            {
                int first = i; int second = i + 1;
                if (second == child.Contour.Count) second = 0;

                pointOne = convertToXYZ(child.Contour[first]);
                pointTwo = convertToXYZ(child.Contour[second]);

                // Revit rejects a bound line between coincident points, so near-zero edges are
                // skipped.
                if (pointOne.DistanceTo(pointTwo) > minLength)
                {
                    Curve line = Line.CreateBound(pointOne, pointTwo);
                    loop.Append(line);
                }
            }

            return loop;
        }

        /// <summary>
        /// performs an intersection proscription of stored CurveLoop vs the passed curveloop using ClipperLib API
        /// </summary>
        /// <param name="clip">a collection of revit curveloops to intersect with the stored curveloop</param>
        /// <returns>a union of all curve loops intersected</returns>
        public List<CurveLoop> Intersect(List<CurveLoop> clip)
        {
            // The stored polygons are the subject and the passed loops are the clip. The result is
            // rebuilt from the whole polygon tree, holes included.
            Clipper c = new Clipper();
            //sets the allowable value to stored curve loops polygon
            c.AddPolygons(Polygons, PolyType.ptSubject);
            //sets other passed curveloops polygons to clip value
            c.AddPolygons(convertToClipperLoops(clip), PolyType.ptClip);
            PolyTree intersection = new PolyTree();
            c.Execute(ClipType.ctIntersection, intersection);
            
            return convertToLoops(intersection);
        }

        /// <summary>
        /// performs a union proscription of stored CurveLoop vs the passed curveloop using ClipperLib API
        /// </summary>
        /// <param name="clip">a collection of revit curveloops to union with the stored curveloop</param>
        /// <returns>a union of all curve loops populated</returns>
        public List<CurveLoop> Add(List<CurveLoop> clip)
        {
            Clipper c = new Clipper();
            //sets the allowable value to stored curve loops polygon
            c.AddPolygons(Polygons, PolyType.ptSubject);
            //sets other passed curveloops polygons to clip value
            c.AddPolygons(convertToClipperLoops(clip), PolyType.ptClip);
            PolyTree union = new PolyTree();
            c.Execute(ClipType.ctUnion, union);
            return convertToLoops(union);
        }

        /// <summary>
        /// Returns the area of the stored loops that lies outside the passed loops.
        /// </summary>
        public List<CurveLoop> Subtract(List<CurveLoop> clip)
        {
            Clipper c = new Clipper();
            //sets the allowable value to stored curve loops polygon
            c.AddPolygons(Polygons, PolyType.ptSubject);
            //sets other passed curveloops polygons to clip value
            c.AddPolygons(convertToClipperLoops(clip), PolyType.ptClip);
            PolyTree difference = new PolyTree();
            c.Execute(ClipType.ctDifference, difference);
            return convertToLoops(difference);
        }
    }
}
