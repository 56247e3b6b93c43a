/*
 * Tests DetectionUtils.SortCurvesContiguous, which reorders the list in place so each curve ends
 * where the next begins, reversing curves as needed, and returns false when they can't be chained.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Xunit;

namespace Pritatro.Tests
{
    public class SortCurvesTests
    {
        [Fact]
        public void CurvesOutOfOrderComeBackEndToEndAndAGapGivesFalse()
        {
            // The corners of a 10 × 10 square.
            XYZ a = new XYZ(0, 0, 0), b = new XYZ(10, 0, 0), c = new XYZ(10, 10, 0), d = new XYZ(0, 10, 0);
            // a-b, then the arc d..c reversed against the loop's direction, then c-b reversed too.
            var curves = new List<Curve> { Line.CreateBound(a, b), Arc.Create(d, c, new XYZ(5, 12, 0)), Line.CreateBound(c, b), Line.CreateBound(d, a) };

            Assert.True(DetectionUtils.SortCurvesContiguous(curves));
            // The % wraps the last curve's end to the first curve's start, so closure is checked
            // too.
            for (int i = 0; i < curves.Count; i++)
                Assert.True(curves[i].GetEndPoint(1).IsAlmostEqualTo(curves[(i + 1) % curves.Count].GetEndPoint(0)), "curve " + i);
            // The sorted order is a-b, b-c, c-d, d-a, so the arc lands third and is still an Arc
            // after being reversed.
            Assert.IsType<Arc>(curves[2]);
            Assert.True(CurveLoop.Create(curves) != null);

            // a-b and c-d never touch, so no chain exists.
            var gap = new List<Curve> { Line.CreateBound(a, b), Line.CreateBound(c, d) };
            Assert.False(DetectionUtils.SortCurvesContiguous(gap));
        }
    }
}
