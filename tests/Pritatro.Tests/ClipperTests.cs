/*
 * Checks the clipper class's intersect, add and subtract on plan loops, measuring each result with
 * Host.Area.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Xunit;

namespace Pritatro.Tests
{
    public class ClipperTests
    {
        static List<CurveLoop> Square(double x, double y, double size)
        {
            var loop = new CurveLoop();
            // Corners run counterclockwise, and (i + 1) % 4 joins the last corner back to the
            // first to close the loop.
            XYZ[] p = { new XYZ(x, y, 0), new XYZ(x + size, y, 0), new XYZ(x + size, y + size, 0), new XYZ(x, y + size, 0) };
            for (int i = 0; i < 4; i++)
                loop.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
            return new List<CurveLoop> { loop };
        }

        [Fact]
        public void IntersectAddAndSubtractOfTwoOverlappingSquares()
        {
            // Two 2 x 2 squares that share a 1 x 1 corner.
            var a = new clipper(Square(0, 0, 2));
            List<CurveLoop> b = Square(1, 1, 2);

            // The shared corner is 1, the union is 4 + 4 - 1 = 7, and a less the overlap is 4 - 1
            // = 3.
            Assert.Equal(1, Host.Area(a.Intersect(b)), 2);
            Assert.Equal(7, Host.Area(a.Add(b)), 2);
            Assert.Equal(3, Host.Area(a.Subtract(b)), 2);
        }
    }
}
