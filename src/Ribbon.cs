/*
 * Registers the add-in's ribbon UI and document hooks when Revit starts, and defines a command
 * that shows the installed version. OnStartup builds a tab and a panel and adds push buttons;
 * Revit finds each button's command class by name inside this assembly. Each icon is loaded from
 * the assembly's embedded resources through NewBitmapImage. Startup then wires an Idling handler,
 * an external event and a dynamic model updater, which work through static fields on Utils that
 * other code reads, so those fields are session-wide shared state.
 */
using System;
using System.Linq;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.ExtensibleStorage;
using Winform = System.Windows.Forms;
using System.Windows;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using RibbonPanel = Autodesk.Revit.UI.RibbonPanel;
using Pritatro.TargetDistance;

namespace Pritatro
{
    /// <summary>
    /// Revit calls this at startup and at shutdown; all setup happens in OnStartup, and OnShutdown
    /// does nothing but report success.
    /// </summary>
    class Ribbon : IExternalApplication
    {
        /// <summary>
        /// Reports every command that uses it as enabled, whatever the document state or the
        /// selected categories.
        /// </summary>
        public class AvailabilityTrueAlways : IExternalCommandAvailability
        {
            public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
            {
                return true;
            }
        }

        public Result OnStartup(UIControlledApplication application)
        {
            // Kept in a static field so that code outside this class can reach the controlled
            // application after startup returns.
            Utils.controlledApp = application.ControlledApplication;

            // Create a custom ribbon tab
            String tabName = "Pritatro";

            // Try to create ribbon tab.
            try
            {
                // Creating a tab whose name already exists throws ArgumentException; it is
                // swallowed so that a tab that is already present doesn't abort startup.
                application.CreateRibbonTab(tabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                //Ribbon tab already exists
            }

            //Create ribbon panel 
            string panelNameGeneral = "Pritatro";
            // Try to create ribbon panel.
            RibbonPanel panelGeneral = application.GetRibbonPanels(tabName).FirstOrDefault(q => q.Name == panelNameGeneral);
            // Reuses a panel of the same name if the tab already has one, so the buttons don't
            // land in a duplicate panel.
            if (panelGeneral == null) panelGeneral = application.CreateRibbonPanel(tabName, panelNameGeneral);

            //Create button and bitmap.
            string thisAssemblyPath = typeof(Ribbon).Assembly.Location;
            // Directory of the loaded DLL, kept on Utils for other code; the full path is what
            // each PushButtonData uses to load its command class.
            Utils.dllPath = Path.GetDirectoryName(thisAssemblyPath);

            // Set the large image shown on button

            //Placemnt commands
            PushButton buttonAProducts = panelGeneral.AddItem(new PushButtonData("AvigilonProducts", "Avigilon\nProducts", thisAssemblyPath, "Pritatro.ProductsAviglon")) as PushButton;
            // Icons come from embedded resources named namespace.ImageFiles.file, here
            // Pritatro.ImageFiles.ico_aprod.png. A missing resource yields null for the image.
            buttonAProducts.LargeImage = NewBitmapImage(GetType().Namespace, "ico_aprod.png");
            buttonAProducts.Image = NewBitmapImage(GetType().Namespace, "ico_aprod16.png");

            PushButton buttonPProducts = panelGeneral.AddItem(new PushButtonData("PelcoProducts", "Pelco\nProducts", thisAssemblyPath, "Pritatro.ProductsPelco")) as PushButton;
            buttonPProducts.LargeImage = NewBitmapImage(GetType().Namespace, "ico_pprod.png");
            buttonPProducts.Image = NewBitmapImage(GetType().Namespace, "ico_pprod16.png");

            PushButton buttonCameraView = panelGeneral.AddItem(new PushButtonData("CameraView", "Camera\nView", thisAssemblyPath, "Pritatro.CameraViewCommand")) as PushButton;
            buttonCameraView.LargeImage = NewBitmapImage(GetType().Namespace, "ico_cameraview.png");
            buttonCameraView.Image = NewBitmapImage(GetType().Namespace, "ico_cameraview16.png");

            PushButton buttonDetectionSingle = panelGeneral.AddItem(new PushButtonData("Detection", "Detection", thisAssemblyPath, "Pritatro.DetectionSingle")) as PushButton;
            buttonDetectionSingle.LargeImage = NewBitmapImage(GetType().Namespace, "ico_detection.png");
            buttonDetectionSingle.Image = NewBitmapImage(GetType().Namespace, "ico_detection16.png");


            //Tools commands
            panelGeneral.AddSeparator();

            PushButton btnOptions = panelGeneral.AddItem(new PushButtonData("Options", "Camera\nOptions", thisAssemblyPath, "Pritatro.OptionSelector.OptionSelector")) as PushButton;
            btnOptions.LargeImage = NewBitmapImage(GetType().Namespace, "ico_options.png");
            btnOptions.Image = NewBitmapImage(GetType().Namespace, "ico_options16.png");

            PushButton btnScheduleCreator = panelGeneral.AddItem(new PushButtonData("ScheduleCreator", "Schedule\nCreator", thisAssemblyPath, "Pritatro.ScheduleCreator.ScheduleCreator")) as PushButton;
            btnScheduleCreator.LargeImage = NewBitmapImage(GetType().Namespace, "spreadsheet32.png");
            btnScheduleCreator.Image = NewBitmapImage(GetType().Namespace, "spreadsheet16.png");

            PushButton btnTargetDistance = panelGeneral.AddItem(new PushButtonData("btnTargetDistance", "Target\nDistance", thisAssemblyPath, "Pritatro.TargetDistance.TargetDistance")) as PushButton;
            btnTargetDistance.LargeImage = NewBitmapImage(GetType().Namespace, "width.png");
            btnTargetDistance.Image = NewBitmapImage(GetType().Namespace, "width16.png");


            //Settings
            panelGeneral.AddSeparator();

            // The pulldown groups the Version and Update commands under one Info button and needs
            // no command class of its own.
            PulldownButton buttonInfo = panelGeneral.AddItem(new PulldownButtonData("btnInfo", "Info")) as PulldownButton;
            buttonInfo.LargeImage = NewBitmapImage(GetType().Namespace, "settings.png");
            buttonInfo.Image = NewBitmapImage(GetType().Namespace, "settings16.png");

            PushButton btnVersion = buttonInfo.AddPushButton(new PushButtonData("btnVersion", "Version", thisAssemblyPath, "Pritatro.VersionCommand"));
            PushButton btnUpdate = buttonInfo.AddPushButton(new PushButtonData("btnUpdate", "Update", thisAssemblyPath, "Pritatro.UpdateCommand"));


            // Create and register event handler.
            application.Idling += Application_Idling;

            // Create update for unpack
            Utils.unzipEvent = ExternalEvent.Create(new ExternalEventUnzip());

            //----------------Updater for CameraView------------------------------
            CameraView.CameraViewUpdater updater = new CameraView.CameraViewUpdater(application.ControlledApplication.ActiveAddInId);

            // The second argument marks the updater as optional, so documents it has changed open
            // without a Revit warning when the add-in isn't loaded.
            UpdaterRegistry.RegisterUpdater(updater, true);

            ElementFilter catFilter = new ElementCategoryFilter(BuiltInCategory.OST_SecurityDevices);
            ElementFilter familyInstance = new ElementClassFilter(typeof(FamilyInstance));
            ElementFilter filter = new LogicalAndFilter(catFilter, familyInstance);

            // A change to any family instance in the Security Devices category queues the updater,
            // which Revit runs within the transaction that made the change.
            UpdaterRegistry.AddTrigger(updater.GetUpdaterId(), filter, Element.GetChangeTypeAny());


            return Result.Succeeded;
        }

        /// <summary>
        /// Runs every time Revit goes idle, so these two shared flags return to their resting
        /// values between user actions.
        /// </summary>
        private void Application_Idling(object sender, Autodesk.Revit.UI.Events.IdlingEventArgs e)
        {
            //for selectioninformation
            CameraView.CameraViewUtils.caseswitch = 1;
            Utils.CreatingNewView = false;
        }

        
        /// <summary>
        /// Builds the resource name as ns.ImageFiles.imageName and reads it from this assembly's
        /// manifest resources; returns null when no resource has that name.
        /// </summary>
        public static BitmapImage NewBitmapImage(string ns, string imageName)
        {
            // Static method to load an image from resource stream for use in Revit API 
            string resourcePath = ns + ".ImageFiles." + imageName;

            System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
            var stream = a.GetManifestResourceStream(resourcePath);
            if (stream == null)
            {
                return null;
            }
            BitmapImage img = new BitmapImage();
            img.BeginInit();
            img.StreamSource = stream;
            img.EndInit();
            return img;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }

    //VERSION COMMAND
    [Transaction(TransactionMode.ReadOnly)]
    public class VersionCommand : IExternalCommand
    {
        /// <summary>
        /// Reads the Version value from a key in the 32-bit registry view under HKEY_LOCAL_MACHINE;
        /// when the key or the value is absent, the dialog shows the default Version, which prints
        /// as 0.0.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(Autodesk.Revit.UI.ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elementSet)
        {
            System.Version myVersion = new System.Version();
            using Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\WOW6432Node\\Meldevan Technologies LLC\\Pritatro Revit Addin");

            // Add in version number check
            if(rk != null) {
                var myValue = rk.GetValue("Version");
                if(myValue != null)
                {
                    // The stored value must be a dotted version string such as 2.1.0; any other
                    // text makes the Version constructor throw.
                    myVersion = new System.Version(myValue.ToString());
                }
            }

            var versionCheck = new TaskDialog("Version")
            {
                MainInstruction = string.Format("Version Number: {0}", myVersion)
            };
            versionCheck.Show();

            return Result.Succeeded;
        }
    }
}
