/*
 * Dialog that edits a camera's length parameter and shows the resulting Pixel Per Foot value. The
 * parameter name comes from the static TargetDistance.Utils.paramName, so it must be set before
 * the window is constructed. Once in the constructor and again each time the distance box loses
 * focus, SetPixels validates the text, writes the length in its own committed transaction and
 * reads back the pixel count. The caller's transaction group decides whether those commits are
 * kept.
 */
namespace Pritatro.TargetDistance {
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI;
    using Pritatro;
    
    
    /// <summary>
    /// WpfTargetDistance
    /// </summary>
    public partial class WpfTargetDistance : System.Windows.Window {
        
        public Document _doc;
        
        public FamilyInstance _fi;
        
        /// <summary>
        /// Last accepted text of a checked length text box
        /// </summary>
        private static string previousValue;
        
        /// <summary>
        /// WpfTargetDistance Constructor
        /// </summary>
        public WpfTargetDistance(Autodesk.Revit.DB.FamilyInstance fi) {
            this.InitializeComponent();
            this._fi = fi;
            this._doc = fi.Document;

            this.Height = 220;
            this.Width = 300;

            // Set TextBox Value
            txtDistance.Text = UnitFormatUtils.Format(_doc.GetUnits(), SpecTypeId.Length, fi.LookupParameter(Utils.paramName).AsDouble(), true);
            // Seeds the fallback text that checkLengthTextBox restores after a rejected entry.
            previousValue= this.txtDistance.Text;

            // Writes the current value once so the pixel box is filled when the window opens; this
            // commit also falls inside the caller's transaction group.
            SetPixels();


        }

        public double GetDistance()
        {
            return getInternalUnitsFromTextBox(this._doc, txtDistance);
        }

        /// <summary>
        /// Parses the text with the document's length format and returns that number; parse failure
        /// isn't reported here, so SetPixels validates with checkLengthTextBox first.
        /// </summary>
        public static double getInternalUnitsFromTextBox(Document doc, System.Windows.Controls.TextBox textbox)
        {
            double num = 0;
            Units units = doc.GetUnits();

            UnitFormatUtils.TryParse(units, SpecTypeId.Length, textbox.Text, out num);

            FormatOptions formatOption = units.GetFormatOptions(SpecTypeId.Length);

            Autodesk.Revit.DB.ForgeTypeId unitTypeId = formatOption.GetUnitTypeId();
            UnitUtils.ConvertToInternalUnits(num, unitTypeId);

            return num;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void txtDistance_LostFocus(object sender, RoutedEventArgs e)
        {
            SetPixels();
        }

        private void SetPixels()
        {
            // Check Lenghts
            if (!checkLengthTextBox(_doc, _doc.GetUnits(), txtDistance, AllowedValues.NonNegative)) return;

            // Set Value
            double target = GetDistance();
            Parameter p = _fi.LookupParameter(Utils.paramName);
            using (Autodesk.Revit.DB.Transaction tr1 = new Autodesk.Revit.DB.Transaction(_doc, "Target Distance"))
            {
                tr1.Start();
                p.Set(target);
                tr1.Commit();
            }

            // Get and Set Pixels
            int px = _fi.LookupParameter(Utils.paramName_PIXEL_PER_FOOT).AsInteger();
            txtPixel.Text = px.ToString();
        }

        /// <summary>
        /// Parses the text as a length limited to the allowed values; on success the box is
        /// rewritten in the document's length format and becomes the new fallback. On failure, a
        /// visible and enabled box shows an error prefixed with its Tag and reverts to the
        /// fallback. A hidden or disabled box returns true instead, and its unparsed text becomes
        /// the fallback. The fallback is static, so all windows and text boxes share it.
        /// </summary>
        public static bool checkLengthTextBox(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Units units, System.Windows.Controls.TextBox textbox, Autodesk.Revit.DB.AllowedValues allowed)
        {
            if (doc == null || textbox == null)
            {
                return false;
            }
            Autodesk.Revit.DB.ValueParsingOptions valueParsingOptions = new Autodesk.Revit.DB.ValueParsingOptions();
            valueParsingOptions.AllowedValues = allowed;
            double newvalue;
            string message;
            if (Autodesk.Revit.DB.UnitFormatUtils.TryParse(units, Autodesk.Revit.DB.SpecTypeId.Length, textbox.Text, valueParsingOptions, out newvalue, out message))
            {
                textbox.Text = Autodesk.Revit.DB.UnitFormatUtils.Format(units, Autodesk.Revit.DB.SpecTypeId.Length, newvalue, true);
            }
            else
            {
                // ignore all invalid, invisible or not enabled
                if (textbox.IsVisible && textbox.IsEnabled)
                {
                    Autodesk.Revit.UI.TaskDialog.Show("Error", (textbox.Tag == null ? "" : textbox.Tag.ToString()) + ": " + message);
                    textbox.Text = previousValue;
                    return false;
                }
            }
            previousValue = textbox.Text;
            return true;
        }
    }
}
