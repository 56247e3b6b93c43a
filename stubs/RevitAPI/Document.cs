// Stand-in for Revit's API (RevitAPI/RevitAPIUI) so the add-in runs under Mono; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>A model: elements by id, the open transaction, and what changed in it.</summary>
    public class Document
    {
        internal readonly Dictionary<int, Element> elements = new Dictionary<int, Element>();
        internal readonly HashSet<ElementId> changed = new HashSet<ElementId>();
        internal Transaction openTransaction;
        internal TransactionGroup openGroup;
        internal bool loading;
        int nextId = 1;
        Autodesk.Revit.UI.UIDocument ui;

        internal Autodesk.Revit.UI.UIDocument uiDocument() => ui ?? (ui = new Autodesk.Revit.UI.UIDocument(this));

        internal Document(Application app)
        {
            Application = app;
            loading = true;
            ActiveView = Add(new ViewPlan { Name = "Level 1" });
            Add(new ViewFamilyType { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
            Add(new FilledRegionType { Name = "Solid Black" });
            Add(new FillPatternElement { Name = "<Solid fill>" });
            loading = false;
        }

        public Application Application { get; }
        public View ActiveView { get; internal set; }
        public bool IsModifiable => openTransaction != null || loading;
        public bool IsLinked => false;
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);

        public Element GetElement(ElementId id)
        {
            return id != null && elements.TryGetValue(id.IntegerValue, out Element e) ? e : null;
        }

        /// <summary>
        /// Removes only this element and returns only its id. Revit also deletes dependent
        /// elements, such as a wall's openings, and returns all of their ids.
        /// </summary>
        public ICollection<ElementId> Delete(ElementId id)
        {
            CheckModifiable();
            if (!elements.Remove(id.IntegerValue))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist in the document.");
            changed.Remove(id);
            return new List<ElementId> { id };
        }

        /// <summary>Makes a family named after the file with one type of that name; false when it is loaded already.</summary>
        public bool LoadFamily(string filename, out Family family)
        {
            CheckModifiable();
            string name = Path.GetFileNameWithoutExtension(filename);
            family = null;
            if (!File.Exists(filename))
                return false;
            if (elements.Values.OfType<Family>().Any(f => f.Name == name))
                return false;
            // The file's contents are never read. The family always gets the security devices
            // category and exactly one type named after the file, where Revit loads the family's
            // own category and types.
            family = Add(new Family { Name = name, FamilyCategory = Category.Of(BuiltInCategory.OST_SecurityDevices) });
            Add(new FamilySymbol { Name = name, Family = family, Category = family.FamilyCategory });
            return true;
        }

        public Units GetUnits() => new Units();

        /// <summary>No renderer here: writes an empty image file for each view, named as GetFileName says.</summary>
        public void ExportImage(ImageExportOptions options)
        {
            foreach (ElementId id in options.views)
                File.WriteAllBytes(options.FilePath.Replace(".jpg", "") + ImageExportOptions.GetFileName(this, id) + ".jpg", new byte[0]);
        }

        /// <summary>
        /// Does nothing and returns true. In Revit the document is closed and can no longer be
        /// used.
        /// </summary>
        public bool Close() => true;

        internal T Add<T>(T e, int id = 0) where T : Element
        {
            CheckModifiable();
            if (id == 0) id = nextId;
            else if (elements.TryGetValue(id, out Element held)) Add(held); // a model file keeps its ids; what held one moves on
            nextId = Math.Max(nextId, id + 1);
            e.Id = new ElementId(id);
            e.Document = this;
            elements[id] = e;
            changed.Add(e.Id);
            return e;
        }

        internal void CheckModifiable()
        {
            if (!IsModifiable)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal void Changed(Element e)
        {
            CheckModifiable();
            changed.Add(e.Id);
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    /// <summary>Start, Commit, RollBack. No undo: a rollback only closes. Updaters run on commit.</summary>
    public class Transaction : IDisposable
    {
        readonly Document doc;
        TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, "") { }
        public Transaction(Document document, string name) { doc = document; Name = name; }

        public string Name { get; }

        public TransactionStatus Start()
        {
            if (doc.openTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction is already open in this document.");
            doc.openTransaction = this;
            doc.changed.Clear();
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            UpdaterRegistry.RunUpdaters(doc);
            Close();
            return status = TransactionStatus.Committed;
        }

        /// <summary>
        /// Changes made during the transaction stay in the model. Revit's rollback undoes them.
        /// </summary>
        public TransactionStatus RollBack()
        {
            if (status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction has not been started.");
            Close();
            return status = TransactionStatus.RolledBack;
        }

        void Close()
        {
            doc.openTransaction = null;
            doc.changed.Clear();
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class TransactionGroup : IDisposable
    {
        readonly Document doc;
        TransactionStatus status = TransactionStatus.Uninitialized;

        public TransactionGroup(Document document) : this(document, "") { }
        public TransactionGroup(Document document, string name) { doc = document; }

        public TransactionStatus Start()
        {
            if (doc.openGroup != null || doc.openTransaction != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transaction or group is already open.");
            doc.openGroup = this;
            return status = TransactionStatus.Started;
        }

        /// <summary>
        /// Neither call undoes or merges anything. Rollback leaves the group's committed
        /// transactions in place, where Revit undoes them all.
        /// </summary>
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);
        public TransactionStatus Assimilate() => End(TransactionStatus.Committed);

        TransactionStatus End(TransactionStatus end)
        {
            if (status != TransactionStatus.Started)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The group has not been started.");
            doc.openGroup = null;
            return status = end;
        }

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class ElementSet : List<Element> { }
    public class CategorySet : List<Category> { }
}

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        readonly Autodesk.Revit.DB.Document doc;
        internal Document(Autodesk.Revit.DB.Document d) { doc = d; }

        public Autodesk.Revit.DB.ModelCurve NewModelCurve(Autodesk.Revit.DB.Curve curve, Autodesk.Revit.DB.SketchPlane plane)
        {
            var mc = curve is Autodesk.Revit.DB.Line ? new Autodesk.Revit.DB.ModelLine() : new Autodesk.Revit.DB.ModelCurve();
            mc.GeometryCurve = curve;
            mc.SketchPlane = plane;
            return doc.Add(mc);
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }
    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message) : base(message) { }
    }
    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }
    public class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }
    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}
