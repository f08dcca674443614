/*
 * Modal picker for cloud licenses: the constructor binds the list and preselects the first entry,
 * OK stores the selection and closes with true only when something is selected, and Cancel closes
 * with false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace WELBETOR.Activation
{
    public partial class LicenseSelectionWindow : Window
    {
        public LicenseSelectionWindow(List<LicenseCloudEntity> licenses)
        {
            InitializeComponent();
            
            // With a null or empty list the box stays unbound, so OK yields false.
            if (licenses != null && licenses.Count > 0)
            {
                licenseListBox.ItemsSource = licenses;
                licenseListBox.SelectedIndex = 0; // Select first item by default
            }
        }

        public LicenseCloudEntity SelectedLicense { get; private set; }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            SelectedLicense = licenseListBox.SelectedItem as LicenseCloudEntity;
            DialogResult = SelectedLicense != null;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
