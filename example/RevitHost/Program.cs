// Example host: does Revit's part for a button click on a stand-in model, and no more.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    static class Program
    {
        /// <summary>RevitHost.exe MODEL CLASS [ID...]: opens MODEL, selects the ids, runs the command CLASS of Pritatro.dll.</summary>
        static int Main(string[] args)
        {
            // Exit code 2 marks a usage error, apart from 1 for a command that did not succeed and
            // 0 for success.
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: RevitHost.exe MODEL CLASS [ID...]");
                return 2;
            }
            var app = new Application();
            Document doc = app.OpenDocumentFile(args[0]);
            var uiapp = new UIApplication(app);
            // The ids after MODEL and CLASS become the selection. With none, the selection is
            // empty, so GetOrSelectCamera, for one, falls back to a pick. int.Parse throws on an
            // id that is not an integer.
            uiapp.ActiveUIDocument.Selection.SetElementIds(args.Skip(2).Select(a => new ElementId(int.Parse(a))).ToList());
            // These are the ids that exist before the command runs, so the loop below prints only
            // the elements the command created.
            var before = new HashSet<ElementId>(new FilteredElementCollector(doc).Select(e => e.Id));

            // CLASS must be a full type name in the assembly holding DetectionUtils; for a name it
            // cannot find, CreateInstance gives null and the Execute call then throws.
            var command = (IExternalCommand)typeof(Pritatro.DetectionUtils).Assembly.CreateInstance(args[1]);
            string message = "";
            Result result = command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
            Console.WriteLine("Result: " + result + (message == "" ? "" : " (" + message + ")"));

            foreach (Element e in new FilteredElementCollector(doc).Where(e => !before.Contains(e.Id)))
            {
                Console.WriteLine(e.Id + " " + e.GetType().Name + " " + e.Name);
                if (e is FilledRegion r)
                {
                    Console.WriteLine("  type: " + doc.GetElement(r.GetTypeId()).Name);
                    // Each boundary prints as the start points of its curves, rounded to two
                    // decimals.
                    foreach (CurveLoop loop in r.GetBoundaries())
                        Console.WriteLine("  boundary: " + string.Join(" ", loop.Select(c => c.GetEndPoint(0)).Select(p => string.Format("({0:0.##}, {1:0.##})", p.X, p.Y))));
                }
            }
            return result == Result.Succeeded ? 0 : 1;
        }
    }
}
