using System.Windows;

namespace Pritatro.ScheduleCreator
{
    public partial class WpfScheduleSetup : Window
    {
        public WpfScheduleSetup()
        {
            InitializeComponent();
        }

        /// <summary>
        ///   True for a custom schedule from selected parameters, false for a library schedule
        /// </summary>
        public bool GetSelectParameters()
        {
            return rbSelectParameters.IsChecked == true;
        }

        /// <summary>
        ///   Buttons
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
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
