/*
 * Dialog with two lists: the available parameter names, kept in alphabetical order, and the chosen
 * names, kept in the order the user sets. Add moves every selected available name across, Remove
 * moves the chosen item back and re-sorts, and Up and Down reorder the chosen list. OK closes with
 * true only when at least one name is chosen. After that, GetParameters returns the chosen names
 * in their displayed order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;

namespace Pritatro.ScheduleCreator
{
    /// <summary>
    /// Interaction logic for WpfSelectParameters.xaml
    /// </summary>
    public partial class WpfSelectParameters : Window
    {
        public WpfSelectParameters(List<string> parameters)
        {
            InitializeComponent();

            // Fill select list box
            foreach (string parameter in parameters.OrderBy(q => q))
            {
                lstParameters.Items.Add(parameter);
            }
            // Preselects the first, alphabetically lowest name so Add works without a click.
            lstParameters.SelectedIndex = 0;
        }

        /// <summary>
        ///   Return list of selected parameters
        /// </summary>
        public List<string> GetParameters()
        {
            // Reads the chosen list in on-screen order, so Up and Down moves decide the order the
            // caller receives.
            return lstParametersSelected.Items.Cast<string>().ToList();
        }


        /// <summary>
        ///   Buttons
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (GetParameters().Any() == false)
            {
                TaskDialog.Show("Error", "Select at least one parameter");
                return;
            }
            DialogResult = true;
            Close();
        }
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            Add();
        }

        /// <summary>
        ///   Add to lstParametersSelected
        /// </summary>
        private void Add()
        {
            if (lstParameters.SelectedItems == null) return;
            // Copied to a separate list first, because removing items from lstParameters changes
            // SelectedItems during the loop.
            List<string> selected = lstParameters.SelectedItems.Cast<string>().ToList();
            foreach (string s in selected)
            {
                lstParametersSelected.Items.Add(s);
                lstParameters.Items.Remove(s);
            }
            // Clears the selection so the removed names leave no stale selection behind.
            lstParameters.SelectedItem = null;
        }
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            Remove();
        }

        /// <summary>
        ///   Remove from lstParametersSelected
        /// </summary>
        private void Remove()
        {
            // Only the single SelectedItem moves back, even when several chosen names are
            // selected.
            if (lstParametersSelected.SelectedItem == null) return;
            string s = lstParametersSelected.SelectedItem.ToString();
            lstParameters.Items.Add(s);
            lstParametersSelected.Items.Remove(s);
            // A SortDescription with an empty property name sorts by the strings themselves, so
            // the returned name drops back into alphabetical position instead of sitting at the
            // end.
            lstParameters.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("", System.ComponentModel.ListSortDirection.Ascending));
        }
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            if (lstParametersSelected.SelectedItem == null) return;
            MoveInList(true);
        }

        /// <summary>
        ///   Move up or down within lstParametersSelected
        /// </summary>
        private void MoveInList(bool up)
        {
            // -1 moves the item one place up and +1 moves it one place down.
            int indexDiff = -1;
            if (!up) indexDiff = 1;
            int index = lstParametersSelected.SelectedIndex;
            // Moving the first item up or the last item down does nothing, e.g. with 3 items a
            // Down on index 2 returns here.
            if (up && index == 0)
            {
                return;
            }
            if (!up && index == lstParametersSelected.Items.Count - 1)
            {
                return;
            }
            string s = lstParametersSelected.SelectedItem.ToString();
            // Remove then insert: with index 2 and Up, the item is removed and reinserted at index
            // 1.
            lstParametersSelected.Items.RemoveAt(index);
            lstParametersSelected.Items.Insert(index + indexDiff, s);
            if ((up && index > 0) || (!up && index < lstParametersSelected.Items.Count))
            {
                // Reselects the moved item so repeated clicks keep moving the same name.
                lstParametersSelected.SelectedIndex = index + indexDiff;
            }
        }
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            if (lstParametersSelected.SelectedItem == null) return;
            MoveInList(false);
        }
        private void lstParameters_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Add();
        }
        private void lstParametersSelected_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Remove();
        }
    }
}
