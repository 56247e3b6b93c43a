// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element e);
    }

    public class ElementClassFilter : ElementFilter
    {
        readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        internal override bool Passes(Element e) => type.IsInstanceOfType(e);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        readonly ElementId category;
        public ElementCategoryFilter(BuiltInCategory category) { this.category = new ElementId(category); }
        internal override bool Passes(Element e) => e.Category != null && e.Category.Id == category;
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly List<ElementId> categories;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) { this.categories = categories.Select(c => new ElementId(c)).ToList(); }
        internal override bool Passes(Element e) => e.Category != null && categories.Contains(e.Category.Id);
    }

    public class LogicalAndFilter : ElementFilter
    {
        readonly ElementFilter a, b;
        public LogicalAndFilter(ElementFilter filter1, ElementFilter filter2) { a = filter1; b = filter2; }
        internal override bool Passes(Element e) => a.Passes(e) && b.Passes(e);
    }

    /// <summary>Passes elements whose solid shares volume with the given solid.</summary>
    public class ElementIntersectsSolidFilter : ElementFilter
    {
        readonly Solid solid;
        public ElementIntersectsSolidFilter(Solid solid) { this.solid = solid; }
        internal override bool Passes(Element e) => e.solid != null && Solid.Overlaps(e.solid, solid);
    }

    class PredicateFilter : ElementFilter
    {
        readonly Func<Element, bool> test;
        public PredicateFilter(Func<Element, bool> test) { this.test = test; }
        internal override bool Passes(Element e) => test(e);
    }

    /// <summary>The document's elements, by id, that pass every filter added.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        readonly Document doc;
        readonly List<ElementFilter> filters = new List<ElementFilter>();

        public FilteredElementCollector(Document document) { doc = document; }

        /// <summary>Elements that a view shows: every element that is not a type or a view.</summary>
        public FilteredElementCollector(Document document, ElementId viewId) : this(document)
        {
            // The view id is ignored. Every element that is not a type or a view passes, whereas
            // Revit keeps only the elements visible in that view.
            filters.Add(new PredicateFilter(e => !(e is ElementType) && !(e is View)));
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WhereElementIsNotElementType() => WherePasses(new PredicateFilter(e => !(e is ElementType)));

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            filters.Add(filter);
            return this;
        }

        public IEnumerator<Element> GetEnumerator() =>
            doc.elements.OrderBy(p => p.Key).Select(p => p.Value).Where(e => filters.All(f => f.Passes(e))).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class AddInId
    {
        public AddInId(Guid val) { GUID = val; }
        public Guid GUID { get; }
    }

    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid updaterGuid) { AddInId = addInId; Guid = updaterGuid; }
        public AddInId AddInId { get; }
        public Guid Guid { get; }
    }

    public enum ChangePriority { Annotations, DetailComponents, FloorsRoofsStructuralWalls, GridsLevelsReferencePlanes, MEPAccessoriesFittingsSegmentsWires, MEPCalculations, MEPFixtures, MEPSystems, RoomsSpacesZones, Structure, Views }

    public interface IUpdater
    {
        void Execute(UpdaterData data);
        string GetAdditionalInformation();
        ChangePriority GetChangePriority();
        UpdaterId GetUpdaterId();
        string GetUpdaterName();
    }

    public class UpdaterData
    {
        readonly Document doc;
        readonly ICollection<ElementId> modified;
        internal UpdaterData(Document doc, ICollection<ElementId> modified) { this.doc = doc; this.modified = modified; }

        public Document GetDocument() => doc;
        public ICollection<ElementId> GetModifiedElementIds() => modified;
    }

    /// <summary>Registered updaters run on commit, for the changed elements their triggers pass.</summary>
    public static class UpdaterRegistry
    {
        static readonly List<IUpdater> updaters = new List<IUpdater>();
        static readonly List<Tuple<Guid, ElementFilter>> triggers = new List<Tuple<Guid, ElementFilter>>();

        /// <summary>
        /// isOptional is ignored. In Revit it decides whether a document that was changed by this
        /// updater opens without a warning when the updater is absent.
        /// </summary>
        public static void RegisterUpdater(IUpdater updater, bool isOptional)
        {
            if (IsUpdaterRegistered(updater.GetUpdaterId()))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The updater is already registered.");
            updaters.Add(updater);
        }

        public static bool IsUpdaterRegistered(UpdaterId id) => updaters.Any(u => u.GetUpdaterId().Guid == id.Guid);

        public static void UnregisterUpdater(UpdaterId id)
        {
            updaters.RemoveAll(u => u.GetUpdaterId().Guid == id.Guid);
            triggers.RemoveAll(t => t.Item1 == id.Guid);
        }

        /// <summary>
        /// The change type is ignored, so any recorded change to an element that passes the filter
        /// triggers the updater, including the element being added. In Revit only changes of the
        /// given type do.
        /// </summary>
        public static void AddTrigger(UpdaterId id, ElementFilter filter, ChangeType change)
        {
            triggers.Add(Tuple.Create(id.Guid, filter));
        }

        /// <summary>
        /// Updaters run in registration order, not by change priority. Elements added in the
        /// transaction are reported among the modified ids, where Revit lists them as added.
        /// Deleted elements are never reported, because Delete drops them from the change set.
        /// </summary>
        internal static void RunUpdaters(Document doc)
        {
            var changedElements = doc.changed.Select(doc.GetElement).Where(e => e != null).ToList();
            foreach (IUpdater u in updaters.ToList())
            {
                var ids = changedElements.Where(e => triggers.Any(t => t.Item1 == u.GetUpdaterId().Guid && t.Item2.Passes(e))).Select(e => e.Id).ToList();
                if (ids.Any()) u.Execute(new UpdaterData(doc, ids));
            }
        }
    }
}
