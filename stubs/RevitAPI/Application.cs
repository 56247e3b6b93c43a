// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// Always this one fixed id, whichever add-in's code is running, whereas Revit gives the id
        /// of the add-in currently executing.
        /// </summary>
        public AddInId ActiveAddInId { get; } = new AddInId(new Guid("5E0A7C52-3B1F-4C8E-9D4A-2F6B8C1E7A90"));
    }

    /// <summary>The session: opens the stand-in's XML model files.</summary>
    public class Application
    {
        internal static Application current;
        internal readonly List<Document> documents = new List<Document>();

        public Application() { current = this; }

        /// <summary>Reads a model file: levels, walls, openings, floors, families with types, and family instances.</summary>
        public Document OpenDocumentFile(string modelPathName)
        {
            XElement root = XDocument.Load(modelPathName).Root;
            var doc = new Document(this) { loading = true };
            var wallTypes = new Dictionary<bool, WallType>();
            foreach (XElement x in root.Elements("level"))
                doc.Add(new Level { Name = (string)x.Attribute("name"), Elevation = Num(x, "elevation") }, Id(x));
            foreach (XElement x in root.Elements("wall"))
            {
                bool curtain = (bool?)x.Attribute("curtain") ?? false;
                if (!wallTypes.ContainsKey(curtain))
                    wallTypes[curtain] = doc.Add(new WallType { Name = curtain ? "Curtain Wall" : "Generic Wall", Kind = curtain ? WallKind.Curtain : WallKind.Basic });
                double z = ((Level)doc.GetElement(new ElementId((int)x.Attribute("level")))).Elevation, w = Num(x, "width");
                XYZ a = Pt(x, "start", z), b = Pt(x, "end", z);
                Curve c = x.Attribute("mid") == null ? (Curve)Line.CreateBound(a, b) : Arc.Create(a, b, Pt(x, "mid", z));
                var wall = new Wall { WallType = wallTypes[curtain], Width = w, Location = new LocationCurve(c), Category = Category.Of(BuiltInCategory.OST_Walls), Name = "Wall" };
                wall.solid = Solid.Prism(new List<CurveLoop> { Footprint(c, w / 2) }, z, z + Num(x, "height"));
                doc.Add(wall, Id(x));
            }
            foreach (XElement x in root.Elements("opening"))
                doc.Add(new Opening { Host = doc.GetElement(new ElementId((int)x.Attribute("wall"))), BoundaryRect = new List<XYZ> { Pt(x, "corner1", 0), Pt(x, "corner2", 0) } }, Id(x));
            foreach (XElement x in root.Elements("floor"))
            {
                double z = ((Level)doc.GetElement(new ElementId((int)x.Attribute("level")))).Elevation;
                var floor = new Floor { Category = Category.Of(BuiltInCategory.OST_Floors), Name = "Floor" };
                floor.solid = Solid.Prism(new List<CurveLoop> { Outline(x, z) }, z - Num(x, "thickness"), z);
                doc.Add(floor, Id(x));
            }
            foreach (XElement x in root.Elements("family"))
            {
                var cat = Category.Of((BuiltInCategory)Enum.Parse(typeof(BuiltInCategory), (string)x.Attribute("category") ?? "OST_SecurityDevices"));
                var family = doc.Add(new Family { Name = (string)x.Attribute("name"), FamilyCategory = cat });
                foreach (XElement t in x.Elements("type"))
                {
                    var symbol = new FamilySymbol { Name = (string)t.Attribute("name"), Family = family, Category = cat };
                    symbol.AddParameter("Manufacturer", StorageType.String, (string)x.Attribute("manufacturer"), (int)BuiltInParameter.ALL_MODEL_MANUFACTURER);
                    doc.Add(symbol, Id(t));
                }
            }
            foreach (XElement x in root.Elements("instance"))
            {
                var fi = new FamilyInstance
                {
                    Symbol = (FamilySymbol)doc.GetElement(new ElementId((int)x.Attribute("type"))),
                    Location = new LocationPoint(Pt(x, "point", 0)),
                    FacingOrientation = x.Attribute("facing") == null ? XYZ.BasisY : Pt(x, "facing", 0)
                };
                doc.Add(fi, Id(x));
                foreach (XElement p in x.Elements("param"))
                {
                    var type = (StorageType)Enum.Parse(typeof(StorageType), (string)p.Attribute("storage"));
                    string v = (string)p.Attribute("value");
                    object value = type == StorageType.Double ? double.Parse(v, CultureInfo.InvariantCulture)
                        : type == StorageType.Integer ? int.Parse(v) : type == StorageType.ElementId ? new ElementId(int.Parse(v)) : (object)v;
                    Guid? guid = p.Attribute("guid") == null ? (Guid?)null : new Guid((string)p.Attribute("guid"));
                    fi.AddParameter((string)p.Attribute("name"), type, value, (int?)p.Attribute("id") ?? fi.parameters.Count + 1, guid, (bool?)p.Attribute("readonly") ?? false);
                }
                foreach (XElement s in x.Elements("sub"))
                {
                    var sub = new FamilyInstance { Name = (string)s.Attribute("name"), SuperComponent = fi, Category = Category.Of(BuiltInCategory.OST_GenericModel) };
                    sub.solid = Solid.Prism(new List<CurveLoop> { Outline(s, 0) }, Num(s, "bottom"), Num(s, "top"));
                    doc.Add(sub, Id(s));
                    fi.subComponents.Add(sub.Id);
                }
            }
            doc.loading = false;
            doc.changed.Clear();
            documents.Add(doc);
            return doc;
        }

        static int Id(XElement x) => (int?)x.Attribute("id") ?? 0;
        static double Num(XElement x, string name) => double.Parse((string)x.Attribute(name), CultureInfo.InvariantCulture);

        static double[] Nums(string text) =>
            text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>"x y z", or "x y" at height z.</summary>
        static XYZ Pt(XElement x, string name, double z)
        {
            double[] v = Nums((string)x.Attribute(name));
            return new XYZ(v[0], v[1], v.Length > 2 ? v[2] : z);
        }

        /// <summary>A closed polygon from "x y; x y; ...".</summary>
        static CurveLoop Outline(XElement x, double z)
        {
            List<XYZ> pts = ((string)x.Attribute("outline")).Split(';').Select(Nums).Select(v => new XYZ(v[0], v[1], z)).ToList();
            var loop = new CurveLoop();
            for (int i = 0; i < pts.Count; i++)
                loop.Append(Line.CreateBound(pts[i], pts[(i + 1) % pts.Count]));
            return loop;
        }

        /// <summary>The plan outline of a wall of half width d along its location line or arc.</summary>
        static CurveLoop Footprint(Curve c, double d)
        {
            XYZ a = c.GetEndPoint(0), b = c.GetEndPoint(1);
            var loop = new CurveLoop();
            if (c is Arc arc)
            {
                XYZ m = arc.Evaluate(0.5, true);
                Func<XYZ, double, XYZ> off = (p, s) => p.Add(p.Subtract(arc.Center).Normalize().Multiply(s));
                loop.Append(Arc.Create(off(a, d), off(b, d), off(m, d)));
                loop.Append(Line.CreateBound(off(b, d), off(b, -d)));
                loop.Append(Arc.Create(off(b, -d), off(a, -d), off(m, -d)));
                loop.Append(Line.CreateBound(off(a, -d), off(a, d)));
            }
            else
            {
                XYZ n = b.Subtract(a).Normalize().CrossProduct(XYZ.BasisZ).Multiply(d);
                loop.Append(Line.CreateBound(a.Add(n), b.Add(n)));
                loop.Append(Line.CreateBound(b.Add(n), b.Subtract(n)));
                loop.Append(Line.CreateBound(b.Subtract(n), a.Subtract(n)));
                loop.Append(Line.CreateBound(a.Subtract(n), a.Add(n)));
            }
            return loop;
        }
    }
}
