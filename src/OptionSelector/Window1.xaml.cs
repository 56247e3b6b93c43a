/*
 * Interactive editor for a camera family instance with a live preview. Buttons and text boxes
 * change the cached pan, tilt and focal-length values, which are kept in radians except focal
 * length. Each change is written to the lens-prefixed parameter in its own transaction. UpdateView
 * then regenerates a temporary 3D view and exports it as a JPEG to the temp folder for the image
 * control. The accessory combo switches the instance's family type. OK and Cancel both delete the
 * temporary view before closing.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Pritatro.OptionSelector
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// All parameter reads and writes, transactions and exports use this instance and its
        /// document.
        /// </summary>
        FamilyInstance fi;

        /// <summary>
        /// Increments are given in degrees and converted with Utils.DegreesToRadians before they
        /// are added to the cached values.
        /// </summary>
        double panIncrementDegrees = 10.0;
        double tiltIncrementDegrees = 10.0;
        double rotationIncrementDegrees = 10.0;
        /// <summary>
        /// Focal length has no unit conversion; each zoom click adds or subtracts exactly this
        /// amount.
        /// </summary>
        double zoomIncrement = 1.0;

        /// <summary>
        /// Base parameter names. The constructor reads them, and Pan, Tilt, Rotation and Zoom
        /// write them, with the lens prefix from GetLensWithSpace.
        /// </summary>
        static readonly string tiltParamName = "Tilt Desired";
        static readonly string panParamName = "Pan Desired";
        static readonly string rotParamName = "Rotation Desired";
        static readonly string zoomParamName = "Focal Length";

        /// <summary>
        /// Pixel size of the exported preview image, fitted horizontally.
        /// </summary>
        const int ImagePixelSize = 1000;

        /// <summary>
        /// Cached parameter values are read once in the constructor, using the lens selected at
        /// that moment, and are then changed only by the handlers.
        /// </summary>
        double tilt;
        double rotation;
        double pan;
        double zoom;



        
        /// <summary>
        /// The order matters. The lens combo is filled before any parameter is read, because
        /// GetLensWithSpace depends on its selection. UpdateView runs last, after the type combo is
        /// set, and its result becomes the temporary view.
        /// </summary>
        public Window1(FamilyInstance _fi, List<string> lensNames)
        {
            InitializeComponent();
            fi = _fi;
            


            
            
            // Lens names select which prefixed parameter set is edited. With none, the unprefixed
            // names are used.
            if( lensNames.Any())
            {
                lblLens.IsEnabled = true;
                cboLens.IsEnabled = true;

                foreach (string s in lensNames)
                    cboLens.Items.Add(s);

                cboLens.SelectedIndex = 0;
            }
            else
            {
                lblLens.IsEnabled = false;
                cboLens.IsEnabled = false;
            }
            
            // With a lens "A" this reads "A Focal Length"; with no lenses it reads plain "Focal
            // Length".
            zoom = Utils.GetParamDouble(fi, GetLensWithSpace() + zoomParamName);
            pan = Utils.GetParamDouble(fi, GetLensWithSpace() + panParamName);
            tilt = Utils.GetParamDouble(fi, GetLensWithSpace() + tiltParamName);
            rotation = Utils.GetParamDouble(fi, GetLensWithSpace() + rotParamName);


            //if parameter read only, disable button
            if (!IsParamWritable(fi, GetLensWithSpace() + tiltParamName))
            {
                btnUp.IsEnabled = false;
                btnDown.IsEnabled = false;
            }

            if (!IsParamWritable(fi, GetLensWithSpace() + panParamName))
            {
                btnLeft.IsEnabled = false;
                btnRight.IsEnabled = false;
            }
            // A negative tilt read from the model is clamped to 0 here, and the down button is
            // disabled.
            CheckTilt();
            
            //get all family types
            foreach (FamilySymbol fs in fi.Symbol.Family.GetFamilySymbolIds().Select(q=>fi.Document.GetElement(q) as FamilySymbol))
            {
                cboAccessories.Items.Add(fs.Name);
            }
            //set current accessory
            cboAccessories.SelectedItem = fi.Symbol.Name;
            //create view from family instance
            view = UpdateView(null);
        }

        /// <summary>
        /// False when the parameter is missing or read-only.
        /// </summary>
        bool IsParamWritable(Element e, string name)
        {
            // Returns false both when the name is not found and when the parameter cannot be
            // edited.
            Parameter param = e.LookupParameter(name);
            if (param is null || param.IsReadOnly)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Need this because LookupParameter differentiates between Mft.Lens 1 Tilt and no prefix tilt
        /// </summary>
        private string GetLensWithSpace()
        {
            // An empty prefix when there is no lens; otherwise the lens name and a trailing space,
            // such as "A " to build "A Tilt Desired".
            string ret = GetLens();
            if (ret is null)
                return "";
            else
                return ret + " ";
        }

        public string GetLens()
        {
            // The combo is enabled only when lenses were supplied, so null means that no lens
            // prefix applies.
            if (!cboLens.IsEnabled)
                return null;

            return cboLens.SelectedItem.ToString();
        }


        /// <summary>
        /// Returns 0 both for a missing parameter and for a non-integer one, so 0 cannot tell these
        /// cases apart from a real zero.
        /// </summary>
        int GetParamInt(Element e, string name)
        {
            Parameter p = e.LookupParameter(name);
            if (p is null)
                return 0;
            if (p.StorageType != StorageType.Integer)
                return 0;
            return p.AsInteger();
        }

        /// <summary>
        /// take in parameter that exist in 2019, 2021, 2022 versions. checkbox problem arises when some of them are missing in one version and returns null parameter
        /// feel this problem wont exist for doubles because they are ranges/values that are more memorable, and all revit versions generally have most recent version of the file
        /// </summary>
        private void SetIntUI(CheckBox box, string name)
        {
            // A missing parameter leaves the checkbox unchanged; any nonzero integer checks it.
            Parameter p = fi.LookupParameter(name);
            if (p is not null)
            {
                box.IsChecked = Convert.ToBoolean(p.AsInteger());
            }
        }

        private void SetIntUI(CheckBox box, List<string> names)
        {
            // Each name that is found overwrites the previous result, so the last existing name in
            // the list decides the checkbox state.
            foreach (string name in names)
            { 
                Parameter p = fi.LookupParameter(name);
                if (p is not null)
                {
                    box.IsChecked = Convert.ToBoolean(p.AsInteger());
                }
                    

            }
            return;

        }

        public string GetFamilyTypeName()
        {
            return cboAccessories.SelectedItem.ToString();
        }

        View3D view;
        

        /// <summary>
        /// Returns null without exporting when there is no instance, when Utils.IsCameraValid
        /// rejects it, or when MakeView gives no view. The first call, from the constructor, passes
        /// null. The preview always uses Shading, whatever the style list shows.
        /// </summary>
        private View3D UpdateView(View3D v)
        {
            if (fi is null)
            {
                return null;
            }
            if (!Utils.IsCameraValid(fi))
            {
                return null;
            }
            v = Utils.MakeView(fi, v, DisplayStyle.Shading, GetLens());

            if (v is null)
            {
                return null;
            }

            Document doc = fi.Document;

            string tempFolder = Path.GetTempPath();

            // The first 8 characters of a new GUID give a random prefix, so each export writes a
            // new temp file.
            string uniqueName = Guid.NewGuid().ToString().Substring(0, 8);



            ImageExportOptions imageExportOptions = new ImageExportOptions
            {
                FilePath = Path.Combine(tempFolder, uniqueName + ".jpg"),
                ExportRange = ExportRange.SetOfViews,
                ZoomType = ZoomFitType.FitToPage,
                PixelSize = ImagePixelSize,
                FitDirection = FitDirectionType.Horizontal
            };
            // SetOfViews with this one id exports only the preview view.
            imageExportOptions.SetViewsAndSheets(new List<ElementId> { v.Id });


            // GetFileName gives the name that the export adds after the prefix, and the preview
            // path below is built from it.
            string fileName = ImageExportOptions.GetFileName(doc, v.Id);



            UIApplication uiapp = new UIApplication(doc.Application);



            // The handler is attached only around ExportImage and detached just after it, so it
            // answers only the dialogs raised during the export.
            uiapp.DialogBoxShowing += Uiapp_DialogBoxShowing;



            doc.ExportImage(imageExportOptions);


            uiapp.DialogBoxShowing -= Uiapp_DialogBoxShowing;

            // The path combines the random prefix, the view-based file name and the .jpg
            // extension.
            string fullpath = Path.Combine(tempFolder, uniqueName + fileName + ".jpg");
            //displays it to user
            viewImage.Source = new BitmapImage(new Uri(fullpath));

            return v;
        }

        private void Uiapp_DialogBoxShowing(object sender, DialogBoxShowingEventArgs e)
        {
            //dismisses task dialogs shown during the image export
            if (e is TaskDialogShowingEventArgs tdsea)
            {
                // Answers each task dialog with Ok, so the export does not stop for user input.
                tdsea.OverrideResult((int)TaskDialogResult.Ok);
            }
            return;
        }

        private void btnLeft_Click(object sender, RoutedEventArgs e)
        {
            // For example, pan 0 becomes 10 degrees, about 0.1745 radians. The text box shows the
            // value in degrees.
            pan = pan + Utils.DegreesToRadians(panIncrementDegrees);
            Pan();

            txtPan.Text = Utils.RadiansToDegrees(pan).ToString();
            btnRight.IsEnabled = true;
        }

        private void btnRight_Click(object sender, RoutedEventArgs e)
        {
            pan = pan - Utils.DegreesToRadians(panIncrementDegrees);
            // Pan cannot go below 0. For example, 5 degrees minus 10 degrees is clamped to 0, and
            // the right button is disabled until pan rises again.
            if (pan <= 0)
            {
                pan = 0;
                btnRight.IsEnabled = false;
            }
            Pan();

            txtPan.Text = Utils.RadiansToDegrees(pan).ToString();
        }

        /// <summary>
        /// Writes the pan value to the lens-prefixed pan parameter and refreshes the view
        /// </summary>
        private void Pan()
        {
            // The transaction is committed before UpdateView, so the regenerated view sees the new
            // value.
            using (Transaction t = new Transaction(fi.Document, "Pan"))
            {
                t.Start();

                SetParamDouble(fi, GetLensWithSpace() + panParamName, pan);

                t.Commit();
            }

            UpdateView(view);
        }

        /// <summary>
        /// searches for parameter by name, checks to see if it is storagetype is double, then sets double
        /// </summary>
        private void SetParamDouble(FamilyInstance fi, string paramName, double d)
        {
            // A missing or non-double parameter is skipped without error, so a change may leave
            // the model untouched.
            Parameter param = fi.LookupParameter(paramName);
            if (param is null)
                return;
            if (param.StorageType != StorageType.Double)
                return;

            param.Set(d);
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            tilt = tilt + Utils.DegreesToRadians(tiltIncrementDegrees);
            Tilt();

            // Any upward step leaves tilt above 0, so stepping down is allowed again.
            btnDown.IsEnabled = true;
        }

        void CheckTilt()
        {
            if (tilt < 0)
            {
                tilt = 0;
                this.btnDown.IsEnabled = false;
            }
                
        }
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // Clamping happens before Tilt writes the value, so a negative tilt is never stored.
            tilt = tilt - Utils.DegreesToRadians(tiltIncrementDegrees);
            CheckTilt();

            Tilt();
        }

        private void Tilt()
        {
            using (Transaction t = new Transaction(fi.Document, "Tilt"))
            {
                t.Start();

                SetParamDouble(fi, GetLensWithSpace() + tiltParamName, tilt);

                t.Commit();
            }

            UpdateView(view);
        }

        /// <summary>
        /// Same pattern as Pan and Tilt, applied to the cached rotation value.
        /// </summary>
        private void Rotation()
        {
            using (Transaction t = new Transaction(fi.Document, "Rotation"))
            {
                t.Start();

                SetParamDouble(fi, GetLensWithSpace() + rotParamName, rotation);

                t.Commit();
            }

            UpdateView(view);
        }
       

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            CloseUI();
        }

        /// <summary>
        /// The temporary view is deleted in its own transaction. It is null when the constructor's
        /// UpdateView returned nothing, and then only the window closes.
        /// </summary>
        void CloseUI()
        {
            //remove temporary camera view
            Document doc = fi.Document;
            if (view != null)
            {
                using (Transaction t = new Transaction(doc, "Delete temp view"))
                {
                    t.Start();
                    doc.Delete(view.Id);
                    t.Commit();
                }
            }
            Close();
        }

        private void txtPan_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only the Return key applies the typed pan; losing focus applies it too.
            if (e.Key != System.Windows.Input.Key.Return)
                return;

            SetPan();
        }

        private void txtPan_LostFocus(object sender, RoutedEventArgs e)
        {
            SetPan();
        }

        /// <summary>
        /// Accepts whole degrees only. "12.5" fails TryParse and changes nothing, while "-5"
        /// becomes 0 and the box is reset to "0".
        /// </summary>
        private void SetPan()
        {
            int v;
            if (int.TryParse(txtPan.Text, out v) == false)
                return;

            if (v <= 0)
            {
                v = 0;
                txtPan.Text = "0";
                this.btnRight.IsEnabled = false;
            }
            else
            {
                this.btnRight.IsEnabled = true;
            }
            pan = Utils.DegreesToRadians(v);
            Pan();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            CloseUI();
        }

        private void cboAccessories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
            Document doc = fi.Document;
            using (Transaction t = new Transaction(doc, "Option Selector"))
            {
                t.Start();
                string fTypename = GetFamilyTypeName();
                // The type is looked up by the name selected in the combo, and the change runs
                // inside the transaction before the preview refresh.
                FamilySymbol fs = fi.Symbol.Family.GetFamilySymbolIds().Select(q => doc.GetElement(q)).Where(q => q.Name == fTypename).First() as FamilySymbol;
                fi.ChangeTypeId(fs.Id);

                t.Commit();
            }
            UpdateView(view);//camera has already been moved to first position after changing type. next update the view to that position
            return;
        }

        /// <summary>
        /// Returns false for a missing or non-string parameter; otherwise returns the result of
        /// Parameter.Set.
        /// </summary>
        private bool SetParam(Element e, string paramname, string s)
        {
            Parameter p = e.LookupParameter(paramname);
            if (p is null)
                return false;
            if (p.StorageType != StorageType.String)
                return false;

            return p.Set(s);
        }

        /// <summary>
        /// The integer version follows the same rules, returning false for a missing or non-integer
        /// parameter.
        /// </summary>
        private bool SetParam(Element e, string paramname, int s)
        {
            Parameter p = e.LookupParameter(paramname);
            if (p is null)
                return false;
            if (p.StorageType != StorageType.Integer)
                return false;

            if (p is not null)
            {
                return p.Set(s);
            }
            

            return false;
        }

        /// <summary>
        /// Writes the cached focal length to the lens-prefixed parameter, then refreshes the
        /// preview.
        /// </summary>
        void Zoom()
        {
            using (Transaction t = new Transaction(fi.Document, "Zoom"))
            {
                t.Start();

                SetParamDouble(fi, GetLensWithSpace() + zoomParamName, zoom);

                t.Commit();
            }

            UpdateView(view);
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            zoom = zoom - zoomIncrement;
            Zoom();
        }

        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            zoom = zoom + zoomIncrement;
            Zoom();

            return;
        }

        /// <summary>
        /// Any style change only regenerates and re-exports the preview.
        /// </summary>
        private void lstStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateView(view);
        }





        /// <summary>
        /// Checking a lens option also regenerates the preview.
        /// </summary>
        private void rdoLens_Checked(object sender, RoutedEventArgs e)
        {
            UpdateView(view);
        }








    }
}
