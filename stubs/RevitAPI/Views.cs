// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum DisplayStyle { Undefined = -1, Wireframe = 1, HLR = 2, Shading = 3, ShadingWithEdges = 4, Rendering = 5, Realistic = 6 }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum ViewFamily { Invalid, FloorPlan, ThreeDimensional, Schedule }

    public class View : Element
    {
        DisplayStyle style = DisplayStyle.Wireframe;
        ViewDetailLevel detail = ViewDetailLevel.Coarse;

        public DisplayStyle DisplayStyle { get => style; set { Document.Changed(this); style = value; } }
        public ViewDetailLevel DetailLevel { get => detail; set { Document.Changed(this); detail = value; } }
    }

    public class ViewPlan : View { }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            if (System.Math.Abs(upDirection.DotProduct(forwardDirection)) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The up direction is not perpendicular to the forward direction.");
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View3D : View
    {
        ViewOrientation3D orientation = new ViewOrientation3D(new XYZ(0, 0, 0), XYZ.BasisY, XYZ.BasisZ.Negate());

        public bool IsPerspective { get; private set; }
        public ViewOrientation3D GetOrientation() => orientation;

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            Document.Changed(this);
            orientation = newViewOrientation3D;
        }

        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("viewFamilyTypeId is not a 3D view family type.");
            var v = document.Add(new View3D { IsPerspective = true, Category = Category.Of(BuiltInCategory.OST_Views) });
            v.Name = "3D View " + v.Id.IntegerValue;
            return v;
        }
    }

    public class SchedulableField
    {
        internal SchedulableField(ElementId parameterId) { ParameterId = parameterId; }
        public ElementId ParameterId { get; }
    }

    public class ScheduleDefinition
    {
        internal ViewSchedule schedule;
        internal readonly List<SchedulableField> fields = new List<SchedulableField>();

        /// <summary>One field for each parameter id that elements of the schedule's category carry.</summary>
        public IList<SchedulableField> GetSchedulableFields() =>
            schedule.Document.elements.Values.OfType<FamilyInstance>()
                .Where(e => e.Category != null && e.Category.Id == schedule.CategoryId)
                .SelectMany(e => e.Parameters.Concat(e.Symbol.Parameters)).Select(p => p.Id).Distinct()
                .Select(id => new SchedulableField(id)).ToList();

        public void AddField(SchedulableField field)
        {
            schedule.Document.Changed(schedule);
            fields.Add(field);
        }
    }

    public class ViewSchedule : View
    {
        public ElementId CategoryId { get; private set; }
        public ScheduleDefinition Definition { get; private set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            var s = document.Add(new ViewSchedule { CategoryId = categoryId, Category = Category.Of(BuiltInCategory.OST_Schedules) });
            s.Definition = new ScheduleDefinition { schedule = s };
            s.Name = "Schedule " + s.Id.IntegerValue;
            return s;
        }
    }

    public enum ExportRange { VisibleRegionOfCurrentView, CurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }

    public class ImageExportOptions
    {
        internal IList<ElementId> views = new List<ElementId>();

        public string FilePath { get; set; }
        public ExportRange ExportRange { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public int PixelSize { get; set; }
        public FitDirectionType FitDirection { get; set; }

        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { views = viewsAndSheets; }

        public static string GetFileName(Document document, ElementId id) =>
            " - " + (document.GetElement(id) is View v ? v.GetType().Name + " - " + v.Name : id.ToString());
    }

    public enum DuplicateTypeAction { UseDestinationTypes, Abort }

    public class DuplicateTypeNamesHandlerArgs { }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler handler;
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { this.handler = handler; }
    }

    public static class ElementTransformUtils
    {
        /// <summary>Copies views by name into the destination; a name already there goes to the handler, and Abort stops the copy.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            var copied = new List<ElementId>();
            foreach (ElementId id in elementsToCopy)
            {
                // Only views can be copied here, and any other element fails this cast. Revit
                // copies any element and applies the transform, which this stub ignores.
                View source = (View)sourceDocument.GetElement(id);
                if (destinationDocument.elements.Values.Any(e => e.Name == source.Name)
                    && options?.handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) == DuplicateTypeAction.Abort)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The copy was aborted on duplicate names.");
                // The copy keeps only the name and, for a schedule, its category. Fields, display
                // style and detail level start at their defaults.
                var copy = source is ViewSchedule s ? ViewSchedule.CreateSchedule(destinationDocument, s.CategoryId) : destinationDocument.Add(new View());
                copy.Name = source.Name;
                copied.Add(copy.Id);
            }
            return copied;
        }
    }
}
