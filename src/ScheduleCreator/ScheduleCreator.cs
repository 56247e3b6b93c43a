/*
 * Revit command that creates a security-device schedule in one of two ways, chosen in
 * WpfScheduleSetup. In the custom path it loads a parameter-name exclusion list from a text file
 * beside the dll, gathers filtered instance and type parameters from every security-device
 * instance whose type manufacturer is "Avigilon", and lets the user pick and order names. It then
 * adds the matching schedulable fields to a new schedule and makes it the active view. In the
 * other path it opens a library rvt beside the dll, lets the user pick a schedule by name and
 * copies that schedule into the current document, aborting on duplicate type names.
 * GetFilteredParameters reads the parameterExclusion field, which Execute fills first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Pritatro.ScheduleCreator
{
    [Transaction(TransactionMode.Manual)]
    public class ScheduleCreator : IExternalCommand
    {

        /// <summary>
        /// Resolved against Utils.dllPath, so the library must sit in the same folder as the plugin
        /// dll.
        /// </summary>
        private const string rvtName = "ScheduleCreatorLibrary.rvt";

        /// <summary>
        /// Read as one parameter name per line, next to the dll.
        /// </summary>
        private const string parameterExclusionFile = "ScheduleCreatorParameterExclusionList.txt";

        /// <summary>
        /// Assigned only in the custom-schedule branch of Execute; GetFilteredParameters
        /// dereferences it, so it needs that assignment to have happened first.
        /// </summary>
        private List<string> parameterExclusion;

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elementSet)
        {

            // General Revit objects
            //
            Document doc = commandData.Application.ActiveUIDocument.Document;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = commandData.Application.Application;

            // Show WPF
            //
            WpfScheduleSetup wpfSetup = new WpfScheduleSetup();
            if (wpfSetup.ShowDialog() == false)
            {
                return Result.Failed;
            }
            // True takes the custom path built from chosen parameters; false takes the
            // library-copy path.
            bool selectParameters = wpfSetup.GetSelectParameters();

            // Custom Schedule
            // - Parameters come from selected family instance
            //
            if (selectParameters)
            {

                // Parameter Exclusion List
                //   - These parameters are common for families and not wanted to display
                //
                parameterExclusion = new List<string>();
                string parameterExclusionPath = Path.Combine(Utils.dllPath, parameterExclusionFile);
                // A missing file leaves the list empty, so no parameter is excluded; the lines are
                // matched against parameter names exactly and case-sensitively by List.Contains.
                if (File.Exists(parameterExclusionPath))
                {
                    using (StreamReader file = new StreamReader(parameterExclusionPath))
                    {
                        string line;
                        while ((line = file.ReadLine()) != null) // while loop till last line of txt
                        {
                            parameterExclusion.Add(line); // add each items into the list
                        }
                    }
                }

                // All parameters
                List<Parameter> parameters = new List<Parameter>();
                // Both the instance's and its type's parameters are added, so a name shared by
                // many cameras appears many times here; the names are deduplicated with Distinct
                // before they are shown in the selector.
                foreach (FamilyInstance cameraInstance in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_SecurityDevices).Cast<FamilyInstance>().Where(q => q.Symbol.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).AsString() == "Avigilon"))
                {
                    parameters.AddRange(GetFilteredParameters(cameraInstance));
                    parameters.AddRange(GetFilteredParameters(cameraInstance.Symbol));
                }

                // Parameter selector
                WpfSelectParameters selectParametersForm = new WpfSelectParameters(parameters.Select(q => q.Definition.Name).Distinct().ToList());
                if (selectParametersForm.ShowDialog() == false)
                {
                    return Result.Failed;
                }

                // Parameter
                // - Build the custom schedule
                List<string> selectedParameters = selectParametersForm.GetParameters();
                using (Transaction transaction = new Transaction(doc, "Create Schedule"))
                {
                    transaction.Start();
                    ViewSchedule schedule = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_SecurityDevices));
                    foreach (string parameterName in selectedParameters)
                    {
                        // Because the list holds repeats, First takes the id of whichever
                        // parameter with that name was collected first.
                        ElementId parameterId = parameters.First(q => q.Definition.Name == parameterName).Id;
                        // Fields are matched by parameter id, and a name with no schedulable field
                        // in this category is skipped, not reported.
                        SchedulableField field = schedule.Definition.GetSchedulableFields().FirstOrDefault(sf => sf.ParameterId == parameterId);
                        if (field != null)
                        {
                            schedule.Definition.AddField(field);
                        }
                    }
                    transaction.Commit();
                    // Set after Commit because Revit does not allow the active view to change
                    // while a transaction is open.
                    uidoc.ActiveView = schedule;
                }
            }

            // Pre-defined schedule
            // - Only works if the user has NO pre-existing schedules
            // - If has pre-existing schedules you will get a type-name confliction
            else
            {

                // Get library from plugin resources
                string plugInRvtPath = Path.Combine(Utils.dllPath, rvtName);
                // Stays null unless OpenDocumentFile succeeds; from then on every exit path below
                // closes it.
                Document libraryDoc = null;

                // Check file exists
                if (!File.Exists(plugInRvtPath))
                {
                    TaskDialog.Show("Error", "File does not exist " + plugInRvtPath);
                    return Result.Failed;
                }

                // Attempt to open file
                try
                {
                    // Opens the library in the background without showing it in the UI.
                    libraryDoc = app.OpenDocumentFile(plugInRvtPath);
                }
                catch
                {
                    TaskDialog.Show("Error", "Cannot open file " + plugInRvtPath);
                    return Result.Failed;
                }

                // Get the schedules within the library
                List<string> scheduleNames = new FilteredElementCollector(libraryDoc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Select(q => q.Name).ToList();

                // Show the WPF so user can select from the list
                WpfSelectSchedule wpfSchedule = new WpfSelectSchedule(scheduleNames);
                // On cancel the library must still be closed, since the finally block below is not
                // reached from here.
                if (wpfSchedule.ShowDialog() == false)
                {
                    // Close the library rvt and return fail
                    libraryDoc.Close();
                    return Result.Failed;
                }

                // Build away!!!!
                string schedName = wpfSchedule.GetScheduleName();           // << User defined schedule
                // The finally closes the library even when the copy throws; the exception still
                // propagates out of Execute.
                try
                {
                    using (Transaction transaction = new Transaction(doc, "Create Schedule"))
                    {
                        transaction.Start();
                        // Looked up by name again in the library; if two schedules share a name,
                        // the first one found is copied.
                        ViewSchedule libraryViewSchedule = new FilteredElementCollector(libraryDoc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().FirstOrDefault(q => q.Name == schedName);
                        CopyPasteOptions copyPasteOptions = new CopyPasteOptions();
                        // With this handler a type-name clash cancels the whole copy instead of
                        // renaming or reusing types.
                        copyPasteOptions.SetDuplicateTypeNamesHandler(new CustomCopyHandler());
                        ElementTransformUtils.CopyElements(
                            libraryDoc,
                            new List<ElementId> { libraryViewSchedule.Id },
                            doc,
                            Transform.Identity,
                            copyPasteOptions);
                        transaction.Commit();
                    }
                }
                finally
                {
                    // Close the library rvt
                    libraryDoc.Close();
                }
            }

            // Exit
            //
            return Result.Succeeded;
        }

        /// <summary>
        /// Handler given to CopyElements that answers every duplicate-type-name conflict with
        /// Abort.
        /// </summary>
        public class CustomCopyHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
            {
                // Abort the entire copy/paste operation if duplicates found.
                return DuplicateTypeAction.Abort;
            }
        }


        /// <summary>
        ///   Filter parameters
        /// </summary>
        public IEnumerable<Parameter> GetFilteredParameters(Element e)
        {
            // Keeps a parameter only if its name is not excluded and it is either shared (its GUID
            // can be read) or built-in (negative id); other parameters, such as non-shared project
            // or family parameters with positive ids, are dropped.
            List<Parameter> parameters = new List<Parameter>();

            foreach (Parameter parameter in e.Parameters)
            {

                // Exclusion list
                if (parameterExclusion.Contains(parameter.Definition.Name))
                {
                    continue;
                }

                // Shared parameters - These are user-defined
                try
                {
                    // Reading GUID throws for a non-shared parameter, so reaching the next line
                    // means the parameter is shared.
                    Guid g = parameter.GUID;
                    parameters.Add(parameter);
                    continue;
                }
                catch { }

                // Others - Get the built-in parameters
                if (parameter.Id.IntegerValue < 0)
                {
                    // Built-in parameters have negative element ids.
                    parameters.Add(parameter);
                }
            }

            return parameters;
        }
    }
}
