using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

// Prompts and dialogs use the process's standard input and output, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pritatro.Tests
{
    /// <summary>Does Revit's part for the tests: opens a model file beside them and runs a command as a click does.</summary>
    static class Host
    {
        public static Document Open(string modelFile) =>
            new Application().OpenDocumentFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, modelFile));

        /// <summary>Runs the command with the ids selected and input as the user's answers; output gets what it printed.</summary>
        public static Result Run(IExternalCommand command, Document doc, string input, out string output, params int[] selected)
        {
            var uiapp = new UIApplication(doc.Application);
            uiapp.ActiveUIDocument.Selection.SetElementIds(selected.Select(i => new ElementId(i)).ToList());
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            var writer = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(writer);
            try
            {
                string message = "";
                return command.Execute(new ExternalCommandData(uiapp), ref message, new ElementSet());
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
                output = writer.ToString();
            }
        }

        /// <summary>The plan area inside the loops, by the shoelace formula over their curves' end points.</summary>
        public static double Area(System.Collections.Generic.IEnumerable<CurveLoop> loops) =>
            Math.Abs(loops.Sum(l => l.Sum(c => c.GetEndPoint(0).X * c.GetEndPoint(1).Y - c.GetEndPoint(1).X * c.GetEndPoint(0).Y) / 2));
    }
}
