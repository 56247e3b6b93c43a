/*
 * Computes the plan area that each camera can see and draws it as filled regions in the active
 * view. For each camera and lens, GetCoverageLoops projects the camera's field-of-view solid onto
 * its level and limits it to floor, ceiling and roof faces. It then cuts out the plan shape and
 * shadow of each wall, column, stair and ramp, from the host model and from loaded links, and adds
 * back what shows through low rectangular wall openings. run extrudes each footprint into a thin
 * solid, intersects the solids of different cameras to find overlap, and clips each footprint to
 * discs sized by the camera's range parameters. The downward faces of these solids become filled
 * regions, whose types are found or created by name and colour. Boolean steps go through
 * SafeBooleanOperation, which retries with tiny shifts and rotations, and each drawing step starts
 * and commits its own transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Linq;
using System.Collections.Generic;
using VCExtensibleStorageExtension;
using VCExtensibleStorageExtension.Attributes;
using System;

namespace Pritatro
{
    public static class DetectionUtils
    {


        /// <summary>
        /// Draws coverage for the given cameras in the active view. The list must hold at least one
        /// camera, because the document is taken from the first element.
        /// </summary>
        public static void run(List<FamilyInstance> instances)
        {
            Document doc = instances.First().Document;
            
            // Each entry pairs a camera's integer element id with one extruded footprint. A camera
            // with several lenses adds several entries under the same id, and the overlap loop
            // relies on that id to skip pairs from one camera.
            List<Tuple<int, Solid>> FovSolids = new List<Tuple<int, Solid>>();
            foreach (FamilyInstance cameraInstance in instances)
            {
                List<string> lensNames = Utils.GetLensNames(cameraInstance);
                // A camera with no lens names still gets one pass, with an empty name, for which
                // GetCameraFOV looks for a sub-component named with plain FoV.
                if (!lensNames.Any())
                {
                    lensNames.Add("");
                }
                foreach (string lensName in lensNames)
                {
                    List<CurveLoop> loopList = GetCoverageLoops(cameraInstance, lensName);
                    // GetCoverageLoops shows its own error dialog before returning null, so such a
                    // lens is skipped and adds no solid.
                    if (loopList == null || !loopList.Any())
                    {
                        continue;
                    }
                    // The footprint lies in the level plane, and extruding it 1 unit up gives a
                    // solid whose bottom face is that footprint. MakeFilledRegion later reads that
                    // face back as the -Z face.
                    Solid solid = GeometryCreationUtilities.CreateExtrusionGeometry(loopList, XYZ.BasisZ, 1);
                    FovSolids.Add(new Tuple<int, Solid> (cameraInstance.Id.IntegerValue, solid));

                }
                Utils.SetFOV(cameraInstance, false);
            }
            Solid outSolid = null;
            // Every ordered pair of solids from different cameras is intersected, so each pair is
            // done twice (a with b, then b with a). Lenses of the same camera share Item1 and are
            // skipped. With a single camera outSolid stays null, and the overlap region below is
            // not drawn.
            foreach (Tuple<int, Solid> one in FovSolids)
            {
                foreach (Tuple<int, Solid> two in FovSolids)
                {
                    if (one.Item1 == two.Item1)
                    {
                        continue;
                    }

                    // A null from SafeBooleanOperation means every retry threw, so this pair adds
                    // nothing.
                    Solid firstSolid = SafeBooleanOperation(one.Item2, two.Item2, BooleanOperationsType.Intersect);
                    if (firstSolid == null)
                    {
                        continue;
                    }
                    if (outSolid == null)
                    {
                        outSolid = firstSolid;
                    }
                    else
                    {
                        // If the union fails, the overlap gathered so far is kept, so one bad
                        // union loses only this pair's contribution.
                        outSolid = SafeBooleanOperation(firstSolid, outSolid, BooleanOperationsType.Union) ?? outSolid;
                    }
                }
                
            }

            // Each footprint solid, one per camera lens, gets an Overall Coverage region plus one
            // band region for each range parameter its camera has.
            foreach (var one in FovSolids)
            {
                Solid ss = one.Item2;
                // GetFilledRegionType is evaluated as an argument before MakeFilledRegion runs, so
                // any transaction it opens to create the type is committed before the drawing
                // transaction starts. The type is created on the first call and found by name on
                // later ones.
                MakeFilledRegion(doc, ss, GetFilledRegionType(doc, "Overall Coverage", 66, 160, 255));


                foreach (var s in rangeParamNames)
                {
                    // FovSolids keeps only the integer id, so the camera element is fetched again
                    // from it here.
                    FamilyInstance instance = doc.GetElement(new ElementId(one.Item1)) as FamilyInstance;
                    Parameter param = instance.LookupParameter(s.Item1);
                    // A camera without this range parameter simply gets no band of that kind.
                    if (param == null)
                    {
                        continue;
                    }
                    double radius = param.AsDouble();
                    XYZ pt = (instance.Location as LocationPoint).Point;

                    // The cylinder reaches 100 units above and below the camera point. It
                    // therefore contains the whole 1-unit-thick footprint whenever the camera is
                    // less than about 99 units above its level.
                    Solid solidRange = makeCylinder(pt, radius, 100);

                    // This is a plain boolean call rather than SafeBooleanOperation, so a failure
                    // here throws out of run.
                    Solid finalSolid = BooleanOperationsUtils.ExecuteBooleanOperation(solidRange, ss, BooleanOperationsType.Intersect);

                    // Each band uses its own type name and colour from rangeParamNames; for
                    // example, Detection is drawn with (255, 231, 212).
                    MakeFilledRegion(doc, finalSolid, GetFilledRegionType(doc, s.Item2, s.Item3, s.Item4, s.Item5));


                }
                
                
            }
            
            // This is drawn last, after all per-camera regions. When outSolid is null (a single
            // camera or no overlaps), MakeFilledRegion returns without drawing, but
            // GetFilledRegionType has already found or created the Overlap Coverage type.
            MakeFilledRegion(doc, outSolid, GetFilledRegionType(doc, "Overlap Coverage", 242, 115, 36));

        }

        /// <summary>
        /// Builds a vertical cylinder of the given radius, centred on point and reaching height
        /// above and below it. The circle is two half arcs from p1 (point minus radius along Y) to
        /// p2 (point plus radius along Y), one passing through the +X side and one through the -X
        /// side. Example: point (0,0,5), radius 10 and height 100 give a solid from Z -95 to Z 105.
        /// </summary>
        public static Solid makeCylinder(XYZ point, double radius, double height)
        {
            CurveLoop curveLoop = new CurveLoop();

            XYZ p1 = point.Subtract(XYZ.BasisY.Multiply(radius));
            XYZ p2 = point.Add(XYZ.BasisY.Multiply(radius));
            curveLoop.Append(Arc.Create(p1, p2, point.Add(XYZ.BasisX.Multiply(radius))));
            curveLoop.Append(Arc.Create(p2, p1, point.Subtract(XYZ.BasisX.Multiply(radius))));

            List<CurveLoop> loops = new List<CurveLoop>(1) { curveLoop };

            // The same loop is extruded once up and once down and the two are unioned, so the
            // loop's plane lies in the middle of the solid.
            Solid solid1 = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ, height);
            Solid solid2 = GeometryCreationUtilities.CreateExtrusionGeometry(loops, XYZ.BasisZ.Negate(), height);

            Solid solid = BooleanOperationsUtils.ExecuteBooleanOperation(solid1, solid2, BooleanOperationsType.Union);

            return solid;
        }

        /// <summary>
        /// Unions a list of solids into one, starting from the first. Later solids with Volume
        /// below minVolume are skipped, but the first is kept whatever its size. A union that
        /// throws is ignored and the running result stays as it was. An empty list gives null and a
        /// list of one gives that solid itself.
        /// </summary>
        private static Solid MergeSolids(List<Solid> solids, double minVolume)
        {
            if (!solids.Any())
            {
                return null;
            }
            Solid s1 = solids.First();
            for (int i = 1; i < solids.Count(); i++)
            {
                Solid s2 = solids[i];
                if (s2.Volume < minVolume)
                {
                    continue;
                }
                try
                {
                    s1 = BooleanOperationsUtils.ExecuteBooleanOperation(s1, s2, BooleanOperationsType.Union);
                }
                catch
                {

                }
            }
            return s1;
        }

        /// <summary>
        /// Returns the FilledRegionType called name. When none exists, it duplicates the first
        /// FilledRegionType in the document, gives the copy the first solid-fill pattern as its
        /// foreground, and colours it (r, g, b). The document needs at least one region type and
        /// one solid fill pattern for this. Each int is cast to byte, so values outside 0 to 255
        /// wrap. Later calls with the same name return the existing type, so the colour arguments
        /// only take effect on the first call.
        /// </summary>
        private static FilledRegionType GetFilledRegionType(Document doc, string name, int r, int g, int b)
        {
            FilledRegionType type = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault(q => q.Name == name);
            if (type != null)
            {
                return type;
            }
            using (var tr = new Transaction(doc, "Create Filled Region Type"))
            {
                tr.Start();
                type = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault().Duplicate(name) as FilledRegionType;
                FillPatternElement pattern = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().First(a => a.GetFillPattern().IsSolidFill);
                type.ForegroundPatternId = pattern.Id;
                type.ForegroundPatternColor = new Autodesk.Revit.DB.Color((byte)r, (byte)g, (byte)b);
                tr.Commit();
            }
            return type;
        }

        /// <summary>
        /// Picks a region type whose lower-cased name starts with diagonal and does not contain
        /// crosshatch. Otherwise it returns the first FilledRegionType, or null when the document
        /// has none.
        /// </summary>
        private static FilledRegionType GetFilledRegionTypeDiagonal(Document doc)
        {
            FilledRegionType diagonal = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault(q => q.Name.ToLower().StartsWith("diagonal") && !q.Name.ToLower().Contains("crosshatch"));
            if (diagonal != null)
            {
                return diagonal;
            }
            FilledRegionType other = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();

            return other;
        }

        /// <summary>
        /// Picks a region type whose name contains crosshatch, ignoring case. Otherwise it returns
        /// the first FilledRegionType, or null when the document has none.
        /// </summary>
        private static FilledRegionType GetFilledRegionTypeCrosshatch(Document doc)
        {
            FilledRegionType crosshatch = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault(q => q.Name.ToLower().Contains("crosshatch"));
            if (crosshatch != null)
            {
                return crosshatch;
            }
            FilledRegionType other = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().FirstOrDefault();
            return other;
        }

        /// <summary>
        /// Draws the plan outline of solid s in the active view. Loops from all planar faces facing
        /// -Z become one filled region of type frt, tagged with a RegionEntity. It returns null for
        /// a null solid, for a solid with no such face, or when creation fails. For the 1-unit
        /// extrusions made in run, the bottom face is the original footprint at level height.
        /// </summary>
        private static FilledRegion MakeFilledRegion(Document doc, Solid s, FilledRegionType frt)
        {
            if (s == null) return null;
            FilledRegion region = null;
            // IsAlmostEqualTo compares within Revit's small default tolerance, so sloped and
            // vertical faces are left out.
            var list = s.Faces.Cast<Face>().Where(q => q is PlanarFace).Cast<PlanarFace>().Where(q => q.FaceNormal.IsAlmostEqualTo(XYZ.BasisZ.Negate())).ToList();
            List<CurveLoop> curveLoops = new List<CurveLoop>();
            foreach (PlanarFace face in list)
            {
                curveLoops.AddRange(face.GetEdgesAsCurveLoops().ToList());
            }
            if (curveLoops == null || !curveLoops.Any())
            {
                return null;
            }
            using (var tr = new Transaction(doc, "Camera FOV"))
            {
                tr.Start();

                try
                {
                    // Loops from every matching face are passed together, so several separate
                    // bottom faces end up in one region.
                    region = FilledRegion.Create(doc, frt.Id, doc.ActiveView.Id, curveLoops);
                    // SetEntity stores the flag through the RegionEntity schema declared at the
                    // end of this class.
                    region.SetEntity(new RegionEntity() { IsFovBlockRegion = true });
                }
                catch (Exception e)
                {
                    // On failure, the outline is traced instead with model lines, one per straight
                    // edge; arcs are not drawn. The transaction is still committed so those lines
                    // persist, and null is returned.
                    TaskDialog.Show("Failed to create filled region", e.Message);
                    foreach (var loop in curveLoops)
                    {
                        foreach (var curve in loop)
                        {
                            if (curve is Line line)
                            {
                                // makeLine cannot start a second transaction while this one is
                                // open. Its Start throws inside its own try, and the line is
                                // created in this transaction.
                                makeLine(doc, line);
                            }
                        }
                    }
                    tr.Commit();
                    return null;
                }
                tr.Commit();
            }
            return region;
        }

        /// <summary>
        /// Runs a boolean operation on a and b, retrying with b moved slightly whenever Revit
        /// throws. It first translates b by (offset, offset, offset) for offsets 0, 0.001 and so on
        /// below 0.01, so the first try uses b unmoved. It then rotates b about a vertical axis
        /// through its bounding-box centre by the same series of angles, in radians. The result can
        /// therefore come from b shifted by under 0.02 units or turned by under 0.01 radians. A
        /// null return means every attempt threw.
        /// </summary>
        private static Solid SafeBooleanOperation(Solid a, Solid b, BooleanOperationsType operation)
        {
            // First, try the operation at the original position
            for (var offset = 0.0; offset < 0.01; offset += 0.001)
            {
                try
                {

                    // Create a transform that moves the second solid by a small offset
                    Transform transform = Transform.CreateTranslation(new XYZ(offset, offset, offset));
                    Solid bMoved = SolidUtils.CreateTransformed(b, transform);

                    // Try the operation
                    Solid result = BooleanOperationsUtils.ExecuteBooleanOperation(a, bMoved, operation);
                    // Returns on the first attempt that does not throw; the result's volume is not
                    // checked.
                    return result;

                }
                catch { }
            }
            {
                // If the operation fails at the original position, rotate the second solid by a small amount
                var box = b.GetBoundingBox();
                // Centre of b's bounding box, taken as the midpoint of the Min to Max diagonal and
                // shifted by the box transform's origin. The rotations below pivot about this
                // point.
                var c = Line.CreateBound(box.Min, box.Max).Evaluate(0.5, true).Add(box.Transform.Origin);
                // rot starts at 0, so the first rotation attempt repeats the unmoved case once
                // more before b is turned.
                for (var rot = 0.0; rot < 0.01; rot += 0.001)
                {
                    try
                    {

                        Transform rotationTransform = Transform.CreateRotationAtPoint(XYZ.BasisZ, rot, c);
                        Solid bMoved = SolidUtils.CreateTransformed(b, rotationTransform);
                        Solid result = BooleanOperationsUtils.ExecuteBooleanOperation(a, bMoved, operation);
                        return result;
                    }
                    catch { }
                }

                return null;
            }
        }


        /// <summary>
        /// Computes the plan footprint one camera lens can see, as curve loops at the elevation of
        /// the camera's level. Obstructions then cut away their own plan shape and the shadow they
        /// cast away from the camera. It returns null after an error dialog when the FOV solid is
        /// missing or nearly empty, with a volume under 0.0001.
        /// </summary>
        private static List<CurveLoop> GetCoverageLoops(FamilyInstance cameraInstance, string lensName)
        {


            Document doc = cameraInstance.Document;
            XYZ pt = (cameraInstance.Location as LocationPoint).Point;
            Solid cameraSolid = GetCameraFOV(cameraInstance, lensName);
            if (cameraSolid == null)
            {
                TaskDialog.Show("Error", "Could not find Field of View geometry");
                return null;
            }
            if (cameraSolid.Volume < 0.0001)
            {
                TaskDialog.Show("Error", "Camera instance solid has no geometry");
                return null;
            }
            // The level comes from the Schedule Level parameter, then from Level, and otherwise is
            // the highest level strictly below the camera point. For example, with levels at 0, 12
            // and 24 and a camera at Z 20, it is the level at 12. With no level below the camera,
            // Last throws.
            Level level = null;
            if (cameraInstance.LookupParameter("Schedule Level") != null)
            {

                level = doc.GetElement(cameraInstance.LookupParameter("Schedule Level").AsElementId()) as Level;
            }
            else if (cameraInstance.LookupParameter("Level") != null)
            {
                level = doc.GetElement(cameraInstance.LookupParameter("Level").AsElementId()) as Level;
            }
            else
            {
                level = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().Where(q => q.Elevation < pt.Z).OrderBy(q => q.Elevation).Last();
            }

            // ExtrusionAnalyzer projects the FOV solid along Z onto a horizontal plane at the
            // level's elevation. The edges of the base face it returns are the full, unobstructed
            // footprint.
            clipper cFov = new clipper(ExtrusionAnalyzer.Create(cameraSolid, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation)), XYZ.BasisZ).GetExtrusionBase().GetEdgesAsCurveLoops().ToList());
            // cFov is replaced by new clipper objects later on, so this keeps the unclipped
            // footprint. Wall openings are added back from it in ProcessElement.
            clipper cFovOriginal = cFov;

            List<HostObject> facesInFOV = GetHostObjectsInFOV(cameraInstance, cameraSolid);
            clipper blockingLines = null;
            foreach (HostObject ho in facesInFOV)
            {
                // Both the bottom and the top planar faces of each floor, ceiling or roof are
                // taken. All their edge loops are unioned into blockingLines, the combined plan
                // area of these elements.
                var bf = Autodesk.Revit.DB.HostObjectUtils.GetBottomFaces(ho).Select(q => ho.GetGeometryObjectFromReference(q)).Where(q => q is Autodesk.Revit.DB.PlanarFace).Cast<PlanarFace>().ToList();
                var tf = Autodesk.Revit.DB.HostObjectUtils.GetTopFaces(ho).Select(q => ho.GetGeometryObjectFromReference(q)).Where(q => q is Autodesk.Revit.DB.PlanarFace).Cast<PlanarFace>().ToList();

                List<PlanarFace> faces = new List<PlanarFace>();
                faces.AddRange(bf);
                faces.AddRange(tf);
                var curveLoopLists = faces.Select(q => q.GetEdgesAsCurveLoops()).ToList();
                foreach (IList<CurveLoop> loopList in curveLoopLists)
                {
                    if (blockingLines == null)
                    {
                        blockingLines = new clipper(loopList.ToList());
                    }
                    else
                    {
                        blockingLines = new clipper(blockingLines.Add(loopList.ToList()));
                    }
                }


            }
            if (blockingLines != null)
            {
                // The footprint is cut down to the area those faces cover. With no floors,
                // ceilings or roofs in the FOV, it is left unchanged.
                cFov = new clipper(cFov.Intersect(blockingLines.RevitLoops));


            }

            List<Tuple<Element, Transform>> obstructions = GetObstructionsInFOV(cameraInstance, cameraSolid);
            // Walls go first because ProcessElement adds back area seen through wall openings.
            // Processing the other obstructions afterwards lets their shadows still remove parts
            // of that re-added area.
            foreach (Tuple<Element, Transform> obstruction in obstructions.Where(q => q.Item1 is Wall))
            {
                cFov = ProcessElement(level, cFov, obstruction.Item1, obstruction.Item2, pt, cFovOriginal);
            }
            foreach (Tuple<Element, Transform> obstruction in obstructions.Where(q => !(q.Item1 is Wall)))
            {
                cFov = ProcessElement(level, cFov, obstruction.Item1, obstruction.Item2, pt, cFovOriginal);
            }

            return cFov.RevitLoops;
        }

        /// <summary>
        /// Makes one filled region from the clipper's loops in the active view and writes comment
        /// into its Comments parameter, inside a transaction of its own. An empty clipper still
        /// commits an empty transaction. On any failure, including a missing Comments parameter, it
        /// shows a dialog and returns without committing. Disposing the transaction then rolls it
        /// back, so no region is kept.
        /// </summary>
        private static void RegionFromClipper(Document doc, clipper clip, FilledRegionType frt, string comment)
        {
            using (var trans = new Transaction(doc, "cHostFaces"))
            {
                trans.Start();
                if (clip.RevitLoops.Count() > 0)
                {
                    try
                    {
                        FilledRegion r = FilledRegion.Create(doc, frt.Id, doc.ActiveView.Id, clip.RevitLoops);
                        r.LookupParameter("Comments").Set(comment);
                    }
                    catch (Exception err)
                    {
                        TaskDialog.Show("Error", err.Message);
                        return;
                    }
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// Does the same as RegionFromClipper for plain loops, but joins the caller's open
        /// transaction when the document is already modifiable. It starts its own transaction only
        /// when the document is not modifiable. On failure it returns early: its own transaction is
        /// then rolled back on disposal, and a caller's transaction is left to the caller.
        /// </summary>
        private static void RegionFromCurveLoop(Document doc, FilledRegionType frt, List<CurveLoop> loopList, string comment)
        {
            using (var trans = new Transaction(doc, "cHostFaces"))
            {
                bool started = false;
                if (!doc.IsModifiable)
                {
                    trans.Start();
                    started = true;
                }
                try
                {
                    FilledRegion r = FilledRegion.Create(doc, frt.Id, doc.ActiveView.Id, loopList);
                    r.LookupParameter("Comments").Set(comment);
                }
                catch (Exception err)
                {
                    TaskDialog.Show("Error", err.Message);
                    return;
                }
                if (started)
                {
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Wraps a single loop in a list for the overload above.
        /// </summary>
        private static void RegionFromCurveLoop(Document doc, FilledRegionType frt, CurveLoop loop, string comment)
        {
            RegionFromCurveLoop(doc, frt, new List<CurveLoop>() { loop }, comment);
        }

        /// <summary>
        /// Removes from cFov what obstruction e hides from a camera at pt, and returns the new
        /// clipper. It first subtracts the element's downward face, which is its plan shape. It
        /// then subtracts the shadow behind it: for arc walls, the segment between the nearer arc
        /// face and its chord; for other elements, the wedge from GetNegativeShapeFromPoint. For
        /// walls, the wedges behind low rectangular openings are clipped to cFovOriginal and added
        /// back. transform is the link transform for linked elements and null otherwise.
        /// </summary>
        private static clipper ProcessElement(Level level, clipper cFov, Element e, Transform transform, XYZ pt, clipper cFovOriginal)
        {
            Document doc = level.Document;
            // getDownFace applies transform, so for linked elements down is already in host
            // coordinates.
            Face down = getDownFace(GetSolids(e.get_Geometry(new Options())), transform);
            // linkTransform keeps the link transform for the arc-wall branch even after transform
            // is cleared below.
            Transform linkTransform = transform;
            bool isCurtainWall = false;
            // The down face already carries the link transform from getDownFace. Clearing
            // it for linked elements stops GetNegativeShapeFromPoint applying it a second time.
            // Curtain walls keep the transform.
            if (e is Wall w0)
            {
                if (w0.WallType.Kind == WallKind.Curtain)
                {
                    isCurtainWall = true;
                }
            }
            if (e.Document.IsLinked && !isCurtainWall)
            {
                transform = null;
            }
            if (down != null)
            {
                cFov = new clipper(cFov.Subtract(down.GetEdgesAsCurveLoops().ToList()));
            }
            // Walls on an arc are caught here before the general LocationCurve branch, so that
            // branch never receives one.
            if (e is Wall w && w.Location is LocationCurve lc && lc.Curve is Arc arc)
            {
                XYZ center = linkTransform == null ? arc.Center : linkTransform.OfPoint(arc.Center);
                // Everything in this branch is flattened to Z 0 so plan shapes can be intersected.
                XYZ start = changePointZ(pt, 0);
                Line unboundLine = Line.CreateUnbound(start, changePointZ(center, 0));
                Line boundLine = Line.CreateBound(start, changePointZ(center, 0));
                double testDistance = Double.PositiveInfinity;
                Arc testArc = null;
                Arc circleArc = null;
                // The down face's arcs that share the wall's centre (within 0.001) are its inner
                // and outer sides. The one whose crossing with the camera-to-centre line is
                // nearest the camera is kept as testArc.
                foreach (CurveLoop loop in down.GetEdgesAsCurveLoops())
                {
                    foreach (Curve c in loop)
                    {
                        if (c is Arc testArc0)
                        {
                            if (testArc0.Center.DistanceTo(center) < 0.001)
                            {
                                circleArc = Arc.Create(changePointZ(testArc0.Evaluate(0, true), 0), changePointZ(testArc0.Evaluate(1, true), 0), changePointZ(testArc0.Evaluate(0.5, true), 0));
                                // The unbound line through the camera and the centre is tried
                                // first; if it gives no result, the bound segment is tried.
                                unboundLine.Intersect(circleArc, out var sa);
                                if (sa == null)
                                {
                                    boundLine.Intersect(circleArc, out sa);
                                }
                                if (sa != null && sa.Size > 0)
                                {
                                    // Only the first intersection point is measured against the
                                    // current nearest distance.
                                    var ina = sa.Cast<Autodesk.Revit.DB.IntersectionResult>().First();
                                    var xyzNa = ina.XYZPoint;
                                    var distNa = start.DistanceTo(xyzNa);
                                    if (distNa < testDistance)
                                    {
                                        testDistance = distNa;
                                        testArc = circleArc;
                                    }
                                }
                            }
                        }
                    }
                }
                if (testArc != null)
                {
                    // The camera-to-centre segment crosses the nearest arc only when the camera
                    // lies outside the arc's circle and the arc spans that direction. Only then is
                    // the region between the arc and its chord subtracted.
                    if (boundLine.Intersect(testArc) == SetComparisonResult.Overlap)
                    {
                        CurveLoop negativeShape = new CurveLoop();
                        negativeShape.Append(testArc);
                        // The chord runs from the arc's end back to its start, which closes the
                        // loop.
                        negativeShape.Append(Line.CreateBound(testArc.Evaluate(1, true), testArc.Evaluate(0, true)));
                        cFov = new clipper(cFov.Subtract(new List<CurveLoop>() { negativeShape }));

                    }
                }
            }
            else if (e.Location is LocationCurve lc2)
            {
                // For straight walls and other curve-based elements, down is passed too, and when
                // present it takes precedence over the curve in GetNegativeShapeFromPoint.
                CurveLoop negativeShape = GetNegativeShapeFromPoint(doc, down, lc2.Curve, pt, transform);
                cFov = new clipper(cFov.Subtract(new List<CurveLoop>() { negativeShape }));
            }
            else
            {
                // Elements without a location curve rely on down alone for their outline points.
                CurveLoop negativeShape = GetNegativeShapeFromPoint(doc, down, null, pt, transform);
                cFov = new clipper(cFov.Subtract(new List<CurveLoop>() { negativeShape }));
            }


            if (e is Wall wall2)
            {
                // Openings are searched in the level's document, and only rectangular openings
                // hosted by this wall are kept.
                List<Opening> wallOpenings = new FilteredElementCollector(doc).OfClass(typeof(Opening)).Cast<Opening>().Where(q => q.Host != null && q.Host.Id == wall2.Id && q.IsRectBoundary).ToList();
                // offset is in internal length units and sets how far above the level an opening's
                // first boundary point may sit.
                double offset = 2;
                foreach (Opening opening in wallOpenings)
                {

                    var coords = opening.BoundaryRect.ToList();
                    double top = coords[0].Z;
                    // An opening is skipped when its first BoundaryRect point is more than offset
                    // above the level. For example, with the level at 0, a point at Z 1.5 is kept
                    // and one at Z 3 is skipped.
                    if (top - offset > level.Elevation)
                    {
                        continue;
                    }
                    var openingLine = Line.CreateBound(coords[0], coords[1]);
                    Wall wall = opening.Host as Wall;

                    // The opening's base line is moved toward the camera by the wall's width,
                    // along the direction from its midpoint to the camera. The wedge behind it is
                    // then built from that line alone.
                    var normalVector = Line.CreateBound(openingLine.Evaluate(0.5, true), pt).Direction.Normalize().Multiply(wall.Width);

                    var normalLine = Line.CreateBound(openingLine.GetEndPoint(0).Add(normalVector), openingLine.GetEndPoint(1).Add(normalVector));
                    var neg = GetNegativeShapeFromPoint(doc, null, normalLine, pt, transform);


                    // The re-added wedge is clipped to cFovOriginal so no area outside the
                    // unobstructed footprint returns, and is then unioned into cFov.
                    clipper negClip = new clipper(cFovOriginal.Intersect(new List<CurveLoop>() { neg }));
                    cFov = new clipper(cFov.Add(negClip.RevitLoops));
                }
            }
            return cFov;
        }

        /// <summary>
        /// Returns the floors, ceilings and roofs in the camera's own document whose geometry
        /// intersects the FOV solid. The search covers the whole model, not just the active view,
        /// and linked models are not searched.
        /// </summary>
        private static List<HostObject> GetHostObjectsInFOV(FamilyInstance cameraInstance, Solid fov)
        {
            Document doc = cameraInstance.Document;

            List<HostObject> hostObjects = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>() { BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings, BuiltInCategory.OST_Roofs}))
                .WherePasses(new ElementIntersectsSolidFilter(fov))
                .Cast<HostObject>()
                .Where(q=>q.Id != cameraInstance.Id)
                .ToList();

            return hostObjects;
        }

        /// <summary>
        /// Collects walls, columns, structural columns, stairs and ramps that intersect the FOV
        /// solid, each paired with the transform from its document into the host. Host elements are
        /// limited to those in the active view and get a null transform. Each loaded link is
        /// searched over its whole document, with the FOV moved into link coordinates by the
        /// inverse total transform, and its elements carry that total transform.
        /// </summary>
        private static List<Tuple<Element, Transform>> GetObstructionsInFOV(FamilyInstance cameraInstance, Solid fov)
        {
            Document doc = cameraInstance.Document;

            var filter = new ElementMulticategoryFilter(new List<BuiltInCategory>() { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Columns, BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Ramps });

            List<Tuple<Element, Transform>> hostObjects = new FilteredElementCollector(doc, doc.ActiveView.Id)
                .WhereElementIsNotElementType()
                .WherePasses(filter)
                .WherePasses(new ElementIntersectsSolidFilter(fov))
                .Cast<Element>()
                .Where(q => q.Id != cameraInstance.Id)
                .Select(q => new Tuple<Element, Transform>(q, null))
                .ToList();


            List<RevitLinkInstance> links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            foreach (RevitLinkInstance link in links)
            {
                var transform = link.GetTotalTransform();
                var linkDoc = link.GetLinkDocument();
                // A link whose document is not loaded returns null here and is skipped.
                if (linkDoc == null)
                {
                    continue;
                }
                foreach (var ele in new FilteredElementCollector(linkDoc)
                .WhereElementIsNotElementType()
                .WherePasses(filter)
                .WherePasses(new ElementIntersectsSolidFilter(SolidUtils.CreateTransformed(fov, transform.Inverse))))
                {
                    hostObjects.Add(new Tuple<Element, Transform>(ele, transform));
                }
            }
            return hostObjects;
        }

        /// <summary>
        /// Finds the camera's nested FOV family by name and returns its solids merged into one. The
        /// name is FoV plus the lens name with "Lens " replaced by an underscore, so Lens 2 gives
        /// FoV_2. An empty lens name gives FoV, which Contains also matches inside FoV_2, so the
        /// first match wins. First throws when no sub-component matches. After the first solid,
        /// solids under 0.1 in volume are dropped. With no solids, the dialog is shown and
        /// MergeSolids returns null.
        /// </summary>
        private static Solid GetCameraFOV(FamilyInstance cameraInstance, string lensName)
        {
            Document doc = cameraInstance.Document;
            string fovName = "FoV";
            if (!string.IsNullOrEmpty(lensName))
            {
                fovName += lensName.Replace("Lens ", "_");
            }
            FamilyInstance fov = cameraInstance.GetSubComponentIds().Select(q => doc.GetElement(q)).Cast<FamilyInstance>().First(q => q.Name.Contains(fovName));
            List<Solid> solids = GetSolids(fov.get_Geometry(new Options()));
            if (!solids.Any())
            {
                TaskDialog.Show("Error", "Could not find solid for " + fovName);
            }
            return MergeSolids(solids, 0.1);
        }


        /// <summary>
        /// Returns the first planar face, taking solids in order, whose normal has a Z component of
        /// at most -0.9, that is within about 26 degrees of straight down. Each solid is moved by
        /// transform first when one is given. It returns null when no solid has such a face.
        /// </summary>
        private static PlanarFace getDownFace(List<Solid> solids, Autodesk.Revit.DB.Transform transform)
        {

            foreach (Solid solid in solids)
            {
                Solid solidTransformed = solid;
                if (transform != null )
                {
                    solidTransformed = SolidUtils.CreateTransformed(solid, transform);
                }

                foreach (Face f in solidTransformed.Faces)
                {
                    if (f is PlanarFace pf)
                    {
                        if (pf.FaceNormal.Z <= -0.9)
                        {
                            return pf;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Flattens a geometry element into its solids, descending into GeometryInstance objects
        /// through GetInstanceGeometry, which applies the instance transform. Solids with no faces
        /// are dropped, and so is all other geometry, such as curves.
        /// </summary>
        private static List<Solid> GetSolids(Autodesk.Revit.DB.GeometryElement geomElem)
        {
            List<Solid> solids = new List<Solid>();
            foreach (GeometryObject geomObj in geomElem)
            {
                if (geomObj is Solid solid)
                {
                    if (solid.Faces.Size > 0)
                    {
                        solids.Add(solid);
                    }
                }
                else if (geomObj is GeometryInstance gInst)
                {
                    solids.AddRange(GetSolids(gInst.GetInstanceGeometry()));
                }

            }
            return solids;
        }

        /// <summary>
        /// Builds the plan-view shadow an object casts away from a point. Outline points come from
        /// triangulating face, or else from tessellating curve; they are flattened to Z 0 and then
        /// moved by transform when one is given. The two points seen from the camera at the widest
        /// angle are the silhouette edges. Each is pushed 500 units along its ray, and the four
        /// points form the loop. Example: a camera at (0,0) with silhouette points (10,-1) and
        /// (10,1) gives far corners near (507.5,-50.8) and (507.5,50.8).
        /// </summary>
        private static CurveLoop GetNegativeShapeFromPoint(Document doc, Face face, Curve curve, XYZ point, Transform transform)
        {
            List<XYZ> points = new List<XYZ>();

            if (face != null)
            {
                points = face.Triangulate(1).Vertices.ToList();
            }
            else if (curve != null)
            {
                points = curve.Tessellate().ToList();
            }

            points = points.Select(q => changePointZ(q, 0)).ToList();

            if (transform != null)
            {
                points = points.Select(q => transform.OfPoint(q)).ToList();
            }

            XYZ pt = changePointZ(point, 0);


            double maxAngle = 0;
            XYZ maxPoint = null;
            XYZ maxPoint2 = null;
            XYZ maxVector = null;
            XYZ maxVector2 = null;
            foreach (var p1 in points)
            {
                var v1 = Line.CreateBound(pt, p1).Direction.Normalize();
                foreach (var p2 in points)
                {
                    // Points closer than 0.001 apart count as the same point and are not paired.
                    if (p1.DistanceTo(p2) < 0.001)
                    {
                        continue;
                    }
                    var v2 = Line.CreateBound(pt, p2).Direction.Normalize();
                    var angle = v1.AngleTo(v2);
                    // The strict comparison keeps the first pair found at the widest angle.
                    // AngleTo is symmetric, so the reversed pair never replaces it.
                    if (angle > maxAngle)
                    {
                        maxPoint = p1;
                        maxPoint2 = p2;
                        maxVector = v1;
                        maxVector2 = v2;
                        maxAngle = angle;
                    }
                }
            }

            XYZ pa = maxPoint;
            // d is how far the shadow reaches beyond the object, in internal length units.
            double d = 500;
            var pd = maxPoint.Add(maxVector.Multiply(d));
            var pd2 = maxPoint2.Add(maxVector2.Multiply(d));
            var pb = maxPoint2;
            try
            {
                List<Curve> curveList = new List<Curve>() { Line.CreateBound(pa, pd), Line.CreateBound(pd, pd2), Line.CreateBound(pd2, pb) };
                bool arcPutIn = false;
                // When curve is an arc, a face edge arc ending at pb is added instead of the
                // straight closing line back to pa. This branch needs face to be non-null.
                if (curve is Arc a)
                {
                    foreach (CurveLoop loop in face.GetEdgesAsCurveLoops())
                    {
                        foreach (Curve ic in loop)
                        {
                            if (ic is Arc aa)
                            {
                                if (aa.GetEndPoint(0).DistanceTo(pb) < 0.001 || aa.GetEndPoint(1).DistanceTo(pb) < 0.001)
                                {
                                    curveList.Add(aa);
                                    arcPutIn = true;
                                }
                            }
                        }

                    }
                }
                if (!arcPutIn)
                {
                    curveList.Add(Line.CreateBound(pb, pa));
                }
                // SortCurvesContiguous reorders and flips the curves in place so each starts where
                // the previous one ends. Any exception from CurveLoop.Create is shown in the
                // dialog below, and null is returned.
                SortCurvesContiguous(curveList);
                CurveLoop negativeShape = CurveLoop.Create(curveList);
                return negativeShape;
            }
            catch (Exception e)
            {
                TaskDialog.Show("e", e.Message + e.StackTrace);
            }
            return null;
        }

        private static XYZ changePointZ(XYZ pt, double z)
        {
            return new XYZ(pt.X, pt.Y, z);
        }

        /// <summary>
        /// Reorders curves in place into a chain in which each curve starts at the previous curve's
        /// end, within the _sixteenth tolerance. For each position i, it searches later curves for
        /// one starting at curve i's end and swaps it into i+1. A curve ending there instead is
        /// reversed and moved into i+1. It returns false when a curve has no successor, or for a
        /// lone ellipse, and curves already moved stay moved. The last curve needs no successor, so
        /// the closure back to the first curve is not checked.
        /// </summary>
        public static Boolean SortCurvesContiguous(IList<Curve> curves)
        {
            if (curves.Count == 1 && curves[0] is Ellipse) return false;
            bool bRet = false;

            int n = curves.Count;
            for (int i = 0; i < n; ++i)
            {
                Curve curve = curves[i];
                if (curve == null)
                {
                    continue;
                }

                XYZ pt1 = curve.GetEndPoint(1); // must match this one

                XYZ pt2;

                bool bMatchFound = (i + 1 >= n); // last one is automatically ok

                for (int j = i + 1; j < n; j++)
                {
                    pt2 = curves[j].GetEndPoint(0);

                    if (_sixteenth > pt2.DistanceTo(pt1))
                    {
                        if (bRet)
                            System.Diagnostics.Debug.Print("{0} start point, swap with {1}", j, i + 1);

                        if (i + 1 != j)
                        {
                            Curve tmp = curves[i + 1];
                            curves[i + 1] = curves[j];
                            curves[j] = tmp;
                        }

                        bMatchFound = true;
                        break; // we're good
                    }

                    pt2 = curves[j].GetEndPoint(1);

                    if (_sixteenth > pt2.DistanceTo(pt1))
                    {
                        if (i + 1 == j) // just flip this one
                        {
                            if (bRet)
                                System.Diagnostics.Debug.Print("{0} end point, reverse {1}", j, i + 1);

                            // curves[j] has static type Curve, so this binds to the private
                            // overload. That overload handles lines and arcs and throws for other
                            // curve types.
                            curves[i + 1] = CreateReversedCurve(curves[j]);
                        }
                        else // flip and switch
                        {
                            if (bRet)
                                System.Diagnostics.Debug.Print("{0} end point, swap with reverse {1}", j, i + 1);

                            Curve tmp = curves[i + 1];
                            curves[i + 1] = CreateReversedCurve(curves[j]);
                            curves[j] = tmp;
                        }

                        bMatchFound = true;
                        break; // we're good
                    }
                }

                if (!bMatchFound)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the same geometry traversed the other way. An arc is rebuilt through its own
        /// midpoint, so it keeps its bulge side.
        /// </summary>
        private static Curve CreateReversedCurve(Curve orig)
        {
            if (orig is Line)
            {
                return Line.CreateBound(orig.GetEndPoint(1), orig.GetEndPoint(0));
            }
            else if (orig is Arc)
            {
                return Arc.Create(orig.GetEndPoint(1), orig.GetEndPoint(0), orig.Evaluate(0.5, true));
            }
            else
            {
                throw new NotImplementedException("CreateReversedCurve for type " + orig.GetType().Name);
            }
        }

        /// <summary>
        /// This overload is chosen only when the argument's static type is Line.
        /// </summary>
        public static Line CreateReversedCurve(Line orig)
        {
            return Line.CreateBound(orig.GetEndPoint(1), orig.GetEndPoint(0));
        }

        public static ModelLine makeLine(Document doc, Line line)
        {
            return makeLine(doc, line.GetEndPoint(0), line.GetEndPoint(1));
        }

        /// <summary>
        /// Creates a model line from pt1 to pt2 on a new sketch plane that contains both points. It
        /// returns null for a null point or for points under 0.01 apart. If Start throws, as it
        /// does while another transaction is open, the line is created in that transaction and
        /// nothing is committed here.
        /// </summary>
        public static ModelLine makeLine(Document doc, XYZ pt1, Autodesk.Revit.DB.XYZ pt2)
        {
            if (pt1 == null || pt2 == null) return null;


            if (pt1.DistanceTo(pt2) < 0.01) return null;

            ModelLine ml = null;
            using (var g = new Autodesk.Revit.DB.Transaction(doc, "g"))
            {
                bool started = false;
                try
                {
                    g.Start();
                    started = true;
                }
                catch { }
                ml = (ModelLine)doc.Create.NewModelCurve(Line.CreateBound(pt1, pt2), Autodesk.Revit.DB.SketchPlane.Create(doc, makePlane(doc.Application, pt1, pt2)));
                if (started) g.Commit();
            }
            return ml;
        }

        /// <summary>
        /// Draws each curve of the loop as short chords between normalized parameters 0, 0.2, 0.4
        /// and so on, one model line per step, so arcs appear as polylines.
        /// </summary>
        public static void makeLines(Document doc, CurveLoop loop)
        {
            foreach (Curve curve in loop)
            {
                for (double i = 0.2; i <= 1; i += 0.2)
                {
                    XYZ first = curve.Evaluate(i - 0.2, true);
                    XYZ second = curve.Evaluate(i, true);
                    makeLine(doc, first, second);
                }
            }
        }

        /// <summary>
        /// Returns a vertical plane through pt1 that contains the segment from pt1 to pt2. When the
        /// segment has a horizontal component, the normal is its direction crossed with Z; when it
        /// is vertical, the direction is crossed with Y. Example: pt1 (0,0,0) and pt2 (10,0,0) give
        /// direction (-10,0,0), normal (0,1,0) and the plane y = 0.
        /// </summary>
        private static Plane makePlane(Autodesk.Revit.ApplicationServices.Application app, XYZ pt1, XYZ pt2)
        {
            XYZ pt = pt1.Subtract(pt2);
            double test = Math.Abs(pt.X) + Math.Abs(pt.Y);
            XYZ temp = test > 0.0001 ? XYZ.BasisZ : XYZ.BasisY;
            XYZ xnorm = pt.CrossProduct(temp).Normalize();
            return Plane.CreateByNormalAndOrigin(xnorm, pt1);
        }

        /// <summary>
        /// Each tuple holds a range parameter name looked up on a camera, the filled region type
        /// name used to draw that band, and the band's red, green and blue values. run draws a band
        /// for each entry whose parameter the camera has.
        /// </summary>
        public static readonly List<Tuple<string, string, int, int, int>> rangeParamNames = new List<Tuple<string, string, int, int, int>>()
        {
            new Tuple<string, string, int, int, int>("Detection Range", "Detection", 255, 231, 212),
            new Tuple<string, string, int, int, int>("Observation Range", "Observation", 255, 212, 178),
            new Tuple<string, string, int, int, int>("Recognition Range", "Recognition", 255, 197, 150),
            new Tuple<string, string, int, int, int>("Identification Range", "Identification", 255, 185, 128),

        };
        /// <summary>
        /// Schema id for RegionEntity, used by the Schema attribute below and, as a Guid, in
        /// regionSchemaGUID.
        /// </summary>
        public const string regionString = "68E042C8-CC48-4B75-807C-FF3E74B2EEE4";

        public static Guid regionSchemaGUID = new Guid(regionString);

        /// <summary>
        /// Extensible storage entity with one boolean field. MakeFilledRegion sets IsFovBlockRegion
        /// to true on each region it creates.
        /// </summary>
        [Schema(regionString, "regionSchema")]
        public class RegionEntity : IRevitEntity
        {
            [Field]
            public bool IsFovBlockRegion { get; set; }
        }


        /// <summary>
        /// One inch expressed in feet, Revit's internal length unit.
        /// </summary>
        private const double _inch = 1.0 / 12.0;
        /// <summary>
        /// Tolerance for matching endpoints in SortCurvesContiguous.
        /// </summary>
        private const double _sixteenth = 0.004901960784313725;
    }
}
