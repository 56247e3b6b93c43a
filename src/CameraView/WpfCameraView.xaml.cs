/*
 * Modal dialog that collects the settings for a new camera view: its name, lens, detail level and
 * display style. The constructor fills the lens combo and selects the first entry of each list, so
 * every getter finds a selection. The caller reads the getters after the OK or Cancel handler has
 * set DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Windows;
using System.Windows.Controls;


namespace Pritatro.CameraView
{
    /// <summary>
    /// Interaction logic for WpfCameraView.xaml
    /// </summary>
    public partial class WpfCameraView : Window
    {
        string cameraName;

        public WpfCameraView(string _cameraName, List<string> lensNames)
        {
            InitializeComponent();

            // Selecting index 0 here keeps GetDetailLevel and GetDisplayStyle from ever seeing a
            // null SelectedItem.
            lstDetail.SelectedIndex = 0;
            lstStyle.SelectedIndex = 0;

            this.Height = 460;
            this.Width = 220;

            cameraName = _cameraName;
            // With no lenses the combo stays empty and disabled, so GetLensName returns null.
            if (lensNames.Any())
            {
                foreach (string s in lensNames)
                    cboLens.Items.Add(s);

                cboLens.SelectedIndex = 0;
                cboLens.IsEnabled = true;
            }
            else
            {
                cboLens.IsEnabled = false;
            }
           
        }

        /// <summary>
        /// returns string that was selected -> (null if there are no lenses)
        /// </summary>
        public string GetLensName()
        {
            // Items exist only when the constructor added lenses, and it then selected index 0, so
            // SelectedItem is set.
            if (cboLens.Items.Count > 0)
            {
                return cboLens.SelectedItem.ToString();
            }

            return null;
        }

        public string GetName()
        {
            if (txtName.Text == "")
            {
                // An empty name box yields the camera name plus today's short date in the current
                // culture, for example "CamA - " followed by that date.
                return cameraName + " - " + DateTime.Today.ToShortDateString();
            }
            else
            {
                return txtName.Text;
            }
        }

        public ViewDetailLevel GetDetailLevel()
        {
            ListBoxItem item = lstDetail.SelectedItem as ListBoxItem;
            // The match is on the XAML element Name of the selected ListBoxItem, not on its
            // displayed text. An item with any other name throws.
            if (item.Name == "coarse")
                return ViewDetailLevel.Coarse;
            else if (item.Name == "medium")
                return ViewDetailLevel.Medium;
            else if (item.Name == "fine")
                return ViewDetailLevel.Fine;
            else
                throw new NotImplementedException("invalid view detail level");
        }

        public DisplayStyle GetDisplayStyle()
        {
            ListBoxItem item = lstStyle.SelectedItem as ListBoxItem;
            // "hiddenline" maps to HLR, and "shaded" maps to ShadingWithEdges, not to plain
            // Shading.
            if (item.Name == "wireframe")
                return DisplayStyle.Wireframe;
            else if (item.Name == "hiddenline")
                return DisplayStyle.HLR;
            else if (item.Name == "shaded")
                return DisplayStyle.ShadingWithEdges;
            else
                throw new NotImplementedException("invalid display style");
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult tells the ShowDialog caller whether the settings were confirmed.
            DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
