// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory
    {
        OST_Walls = -2000011, OST_Floors = -2000032, OST_Roofs = -2000035, OST_Ceilings = -2000038,
        OST_Columns = -2000100, OST_Stairs = -2000120, OST_GenericModel = -2000151, OST_Ramps = -2000180,
        OST_Views = -2000279, OST_StructuralColumns = -2001330, OST_DetailComponents = -2002000,
        OST_SecurityDevices = -2008079, OST_Schedules = -2000573
    }

    public enum BuiltInParameter { ALL_MODEL_MANUFACTURER = -1002002, ALL_MODEL_INSTANCE_COMMENTS = -1010106 }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(int id) { IntegerValue = id; }
        public ElementId(BuiltInCategory category) : this((int)category) { }

        public int IntegerValue { get; }
        public static ElementId InvalidElementId => new ElementId(-1);

        public bool Equals(ElementId other) => !(other is null) && other.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => IntegerValue;
        public override string ToString() => IntegerValue.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Category
    {
        public ElementId Id { get; private set; }

        internal static Category Of(BuiltInCategory bic) =>
            new Category { Id = new ElementId(bic) };
    }

    public class Definition
    {
        internal Definition(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>A named value of one storage type; Set marks its element changed.</summary>
    public class Parameter
    {
        object value;
        readonly Guid? guid;

        internal Parameter(Element owner, string name, StorageType storage, object value, int id, Guid? guid = null, bool readOnly = false)
        {
            Element = owner;
            Definition = new Definition(name);
            StorageType = storage;
            this.value = value;
            Id = new ElementId(id);
            this.guid = guid;
            IsReadOnly = readOnly;
        }

        public Element Element { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; }
        public ElementId Id { get; }

        public Guid GUID => guid ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is not a shared parameter.");

        public double AsDouble() => StorageType == StorageType.Double ? Convert.ToDouble(value ?? 0.0) : 0;
        public int AsInteger() => StorageType == StorageType.Integer ? Convert.ToInt32(value ?? 0) : 0;
        public string AsString() => StorageType == StorageType.String ? value as string : null;
        public ElementId AsElementId() => StorageType == StorageType.ElementId ? value as ElementId ?? ElementId.InvalidElementId : null;

        public bool Set(double v) => SetValue(StorageType.Double, v);
        public bool Set(int v) => SetValue(StorageType.Integer, v);
        public bool Set(string v) => SetValue(StorageType.String, v);
        public bool Set(ElementId v) => SetValue(StorageType.ElementId, v);

        /// <summary>
        /// The element is marked changed before the read-only and storage-type checks, so a failed
        /// set can still trigger updaters on commit. In Revit a failed set leaves the element
        /// unchanged.
        /// </summary>
        bool SetValue(StorageType type, object v)
        {
            if (Element.Document != null) Element.Document.Changed(Element);
            if (IsReadOnly)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The parameter is read-only.");
            if (type != StorageType) return false;
            value = v;
            return true;
        }
    }

    public class ParameterSet : List<Parameter> { }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point) { Point = point; }
        public XYZ Point { get; }
    }

    public class LocationCurve : Location
    {
        internal LocationCurve(Curve curve) { Curve = curve; }
        public Curve Curve { get; }
    }

    public enum ChangeType { Any }

    public class Element
    {
        internal ParameterSet parameters = new ParameterSet();
        internal Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        internal Solid solid;
        string name = "";

        public ElementId Id { get; internal set; }
        public Document Document { get; internal set; }
        public Category Category { get; internal set; }
        public Location Location { get; internal set; }
        public ParameterSet Parameters => parameters;

        public virtual string Name
        {
            get => name;
            set { if (Document != null) Document.Changed(this); name = value; }
        }

        public Parameter LookupParameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);
        public Parameter get_Parameter(BuiltInParameter p) => parameters.FirstOrDefault(q => q.Id.IntegerValue == (int)p);

        internal Parameter AddParameter(string name, StorageType type, object value, int id = 1, Guid? guid = null, bool readOnly = false)
        {
            var p = new Parameter(this, name, type, value, id, guid, readOnly);
            parameters.Add(p);
            return p;
        }

        public virtual ElementId GetTypeId() => ElementId.InvalidElementId;

        /// <summary>
        /// The options are ignored. The result is the element's single prism solid, or nothing,
        /// whatever the detail level or view.
        /// </summary>
        public GeometryElement get_Geometry(Options options) =>
            new GeometryElement(solid == null ? new GeometryObject[0] : new GeometryObject[] { solid });

        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.geometry;

        public Entity GetEntity(Schema schema) =>
            entities.TryGetValue(schema.GUID, out Entity e) ? e : new Entity();

        public void SetEntity(Entity entity)
        {
            Document.Changed(this);
            entities[entity.Schema.GUID] = entity;
        }

        /// <summary>
        /// Only a family instance takes the new type. For any other element nothing happens except
        /// the change mark, and the id is not checked to be a matching type, whereas Revit also
        /// changes the type of walls and other elements.
        /// </summary>
        public ElementId ChangeTypeId(ElementId typeId)
        {
            Document.Changed(this);
            if (this is FamilyInstance fi) fi.Symbol = (FamilySymbol)Document.GetElement(typeId);
            return Id;
        }

        public static ChangeType GetChangeTypeAny() => ChangeType.Any;
    }

    public class ElementType : Element
    {
        /// <summary>A copy of this type under a new name.</summary>
        public ElementType Duplicate(string name)
        {
            var copy = (ElementType)MemberwiseClone();
            // Parameters and stored entities are not copied, so the new type has none, where
            // Revit's duplicate keeps the type's parameter values. A name already in use is not
            // refused either, as it is in Revit.
            copy.parameters = new ParameterSet();
            copy.entities = new Dictionary<Guid, Entity>();
            Document.Add(copy);
            copy.Name = name;
            return copy;
        }
    }

    public class Reference
    {
        internal GeometryObject geometry;
        internal Reference(ElementId id, GeometryObject g) { ElementId = id; geometry = g; }
        public ElementId ElementId { get; }
    }

    public class Level : Element
    {
        public double Elevation { get; internal set; }
    }

    public class HostObject : Element { }

    public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

    public class WallType : ElementType
    {
        public WallKind Kind { get; internal set; }
    }

    public class Wall : HostObject
    {
        public WallType WallType { get; internal set; }
        public double Width { get; internal set; }
        public override ElementId GetTypeId() => WallType.Id;
    }

    public class Floor : HostObject { }

    public class Opening : Element
    {
        public Element Host { get; internal set; }
        /// <summary>
        /// Always true, where Revit gives false for an opening whose boundary is not a rectangle.
        /// </summary>
        public bool IsRectBoundary => true;
        public IList<XYZ> BoundaryRect { get; internal set; }
    }

    /// <summary>Top and bottom faces of a host's prism.</summary>
    public static class HostObjectUtils
    {
        public static IList<Reference> GetTopFaces(HostObject host) =>
            host.solid == null ? new List<Reference>() : new List<Reference> { new Reference(host.Id, host.solid.TopFace) };

        public static IList<Reference> GetBottomFaces(HostObject host) =>
            host.solid == null ? new List<Reference>() : new List<Reference> { new Reference(host.Id, host.solid.BottomFace) };
    }

    public class Family : Element
    {
        public Category FamilyCategory { get; internal set; }
        public ISet<ElementId> GetFamilySymbolIds() =>
            new HashSet<ElementId>(Document.elements.Values.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id));
    }

    public class FamilySymbol : ElementType
    {
        public Family Family { get; internal set; }
        public bool IsActive { get; private set; }

        public void Activate()
        {
            Document.Changed(this);
            IsActive = true;
        }
    }

    public class FamilyInstance : Element
    {
        internal readonly List<ElementId> subComponents = new List<ElementId>();
        FamilySymbol symbol;

        public FamilySymbol Symbol { get => symbol; internal set { symbol = value; if (value != null) Category = value.Category; } }
        public XYZ FacingOrientation { get; internal set; } = XYZ.BasisY;
        public Element SuperComponent { get; internal set; }
        public override string Name { get => symbol != null && base.Name == "" ? symbol.Name : base.Name; set => base.Name = value; }
        public override ElementId GetTypeId() => Symbol?.Id ?? ElementId.InvalidElementId;
        public ICollection<ElementId> GetSubComponentIds() => subComponents.ToList();
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class FillPattern
    {
        public bool IsSolidFill { get; internal set; }
    }

    public class FillPatternElement : Element
    {
        /// <summary>
        /// The pattern counts as solid only when the element has this exact name. Revit judges by
        /// the pattern's definition, not its name.
        /// </summary>
        public FillPattern GetFillPattern() => new FillPattern { IsSolidFill = Name == "<Solid fill>" };
    }

    public class FilledRegionType : ElementType
    {
        ElementId patternId = ElementId.InvalidElementId;
        Color color = new Color(0, 0, 0);

        public ElementId ForegroundPatternId { get => patternId; set { Document.Changed(this); patternId = value; } }
        public Color ForegroundPatternColor { get => color; set { Document.Changed(this); color = value; } }
    }

    /// <summary>A 2D region drawn in a view, bounded by closed loops.</summary>
    public class FilledRegion : Element
    {
        IList<CurveLoop> boundaries;
        ElementId typeId;

        public override ElementId GetTypeId() => typeId;
        public IList<CurveLoop> GetBoundaries() => boundaries;

        /// <summary>
        /// The view id is not used. Only each loop's first start point is compared with its last
        /// end point, so gaps between inner segments pass. Revit checks that every loop is closed
        /// and places the region in the given view.
        /// </summary>
        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (!(document.GetElement(typeId) is FilledRegionType))
                throw new Autodesk.Revit.Exceptions.ArgumentException("typeId is not a filled region type.");
            if (boundaries == null || boundaries.Count == 0 || boundaries.Any(l => l == null || !l.Any() || !l.First().GetEndPoint(0).IsAlmostEqualTo(l.Last().GetEndPoint(1))))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The boundaries are not closed loops.");
            var r = new FilledRegion { typeId = typeId, boundaries = boundaries, Category = Category.Of(BuiltInCategory.OST_DetailComponents) };
            document.Add(r);
            r.Name = "Filled region";
            r.AddParameter("Comments", StorageType.String, null, (int)BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return r;
        }
    }

    public class SketchPlane : Element
    {
        /// <summary>
        /// The plane is ignored, so the sketch plane holds no geometry.
        /// </summary>
        public static SketchPlane Create(Document document, Plane plane) => document.Add(new SketchPlane());
    }

    public class ModelCurve : Element
    {
        public Curve GeometryCurve { get; internal set; }
        public SketchPlane SketchPlane { get; internal set; }
    }

    public class ModelLine : ModelCurve { }

    /// <summary>A link to another model; the stand-in's model file holds none.</summary>
    public class RevitLinkInstance : Element
    {
        /// <summary>
        /// The transform is always identity whatever the link's placement, and the link document is
        /// always null, which Revit gives only for a link that is not loaded.
        /// </summary>
        public Transform GetTotalTransform() => Transform.Identity;
        public Document GetLinkDocument() => null;
    }
}
