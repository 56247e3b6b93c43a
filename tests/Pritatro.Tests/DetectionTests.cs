using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Pritatro.Tests
{
    /// <summary>Coverage drawn by DetectionSingle and DetectionUtils.run on detection*.xml; plan areas in square feet.</summary>
    public class DetectionTests
    {
        // Camera 200 sees the triangle (0,0) (20,40) (-20,40). The wall's near corners (-5,20) and (5,20) cast the
        // shadow |x| <= y/4 from y = 20 to the view's end at y = 40: 20 * (10 + 20) / 2.
        const double View = 800, Shadow = 300;

        static List<FilledRegion> Regions(Document doc, string type) =>
            new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).Cast<FilledRegion>()
                .Where(r => doc.GetElement(r.GetTypeId()).Name == type).ToList();

        static double CoverageOfCamera200(string model)
        {
            Document doc = Host.Open(model);
            Assert.Equal(Result.Succeeded, Host.Run(new DetectionSingle(), doc, "", out _, 200));
            return Host.Area(Regions(doc, "Overall Coverage").Single().GetBoundaries());
        }

        [Fact]
        public void SelectedCameraGetsItsViewLessTheWallsShadowAndADetectionRegionInsideIt()
        {
            Document doc = Host.Open("detection.xml");
            Assert.Equal(Result.Succeeded, Host.Run(new DetectionSingle(), doc, "", out _, 200));

            var coverage = Regions(doc, "Overall Coverage").Single().GetBoundaries().ToList();
            Assert.Equal(View - Shadow, Host.Area(coverage), 0.1);

            // Detection Range 30: the view's sector of that radius (half angle atan(1/2)) less the shadow's
            // (half angle atan(1/4)) beyond y = 20, whose part before y = 20 is a triangle of 100.
            double r2 = 30 * 30, detection = r2 * Math.Atan(0.5) - (r2 * Math.Atan(0.25) - 100);
            var region = Regions(doc, "Detection").Single().GetBoundaries().ToList();
            Assert.Equal(detection, Host.Area(region), 0.5); // the range's circle is drawn as a 72-gon
            Assert.Equal(0, Host.Area(new clipper(region).Subtract(coverage)), 0.05);

            Assert.Empty(Regions(doc, "Overlap Coverage"));
        }

        [Fact]
        public void LowOpeningGivesBackTheShadowSeenThroughItAndAHighOneNothing()
        {
            // Opening 103 (top 1.5) counts: its line, moved the wall's width (0.5) toward the camera along the
            // sight line from its middle (20.25 across, 9 - 0.75 down), is at y = c, x -1..1. Rays through
            // its ends give back |x| <= y/c from y = 20 to 40. Window 104 (top 7) is above the 2-foot limit.
            double c = 20.25 - 0.5 * 20.25 / Math.Sqrt(20.25 * 20.25 + 8.25 * 8.25);
            Assert.Equal(View - Shadow + (40 * 40 - 20 * 20) / c, CoverageOfCamera200("detection-opening.xml"), 0.1);
        }

        [Fact]
        public void CurvedWallTakesItsFootprintAndTheRegionBetweenItsNearArcAndThatArcsChord()
        {
            // Radius 10 about (0,40), half sweep a = atan(6/8), width 0.5: the footprint (down face) is
            // a * (10.25^2 - 9.75^2), about 6.44. The camera-to-centre segment crosses the near (outer) arc,
            // whose chord lies h = 10.25 cos a = 8.2 from the centre, inside the inner arc: the region between
            // them also goes, the inner circle's segment beyond h, about 11.09. Nothing behind is shadowed.
            double a = Math.Atan2(6, 8), h = 8.2, ri = 9.75;
            double footprint = a * (10.25 * 10.25 - ri * ri);
            double segment = ri * ri * Math.Acos(h / ri) - h * Math.Sqrt(ri * ri - h * h);
            Assert.Equal(View - footprint - segment, CoverageOfCamera200("detection-arc.xml"), 0.2);
        }

        [Fact]
        public void CancelledPickFailsAndDrawsNothing()
        {
            Document doc = Host.Open("detection.xml");
            Assert.Equal(Result.Failed, Host.Run(new DetectionSingle(), doc, "", out _));
            Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)));
        }

        [Fact]
        public void TwoCamerasWithOverlappingViewsGetAnOverlapRegion()
        {
            // Camera 210's view meets 200's in the triangle (10,20) (0,40) (20,40), 200 sq ft; 200's shadow
            // takes the triangle (20/3,80/3) (0,40) (10,40) of it, 200/3. The wall is outside 210's view.
            Document doc = Host.Open("detection.xml");
            DetectionUtils.run(new[] { 200, 210 }.Select(i => (FamilyInstance)doc.GetElement(new ElementId(i))).ToList());
            Assert.Equal(2, Regions(doc, "Overall Coverage").Count);
            Assert.Equal(200 - 200 / 3.0, Host.Area(Regions(doc, "Overlap Coverage").Single().GetBoundaries()), 0.1);
        }
    }
}
