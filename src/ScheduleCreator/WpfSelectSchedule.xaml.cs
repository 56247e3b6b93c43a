/*
 * Dialog listing schedule names bound straight from the caller's list; OK returns true only when a
 * schedule is selected, so GetScheduleName has a selection after a true result.
 */
using System.Collections.Generic;
using System.Windows;

namespace Pritatro.ScheduleCreator
{
    public partial class WpfSelectSchedule : Window
    {
        public WpfSelectSchedule(List<string> scheduleNames)
        {
            InitializeComponent();
            lstSchedules.ItemsSource = scheduleNames;
        }

        /// <summary>
        ///   Return selection
        /// </summary>
        public string GetScheduleName()
        {
            // Called only after a true result; with no selection SelectedItem is null and this
            // line throws.
            return lstSchedules.SelectedItem.ToString();
        }

        /// <summary>
        ///   Buttons
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (lstSchedules.SelectedItem == null) return;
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
