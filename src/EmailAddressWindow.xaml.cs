/*
 * Opens a modal window whose text box shows a given address, either on an existing instance or
 * through a static helper that creates one with an owner.
 */
using System.Windows;
using System.Windows.Controls;

namespace WELBETOR.Activation
{
    /// <summary>
    /// Interaction logic for EmailAddressWindow.xaml
    /// </summary>
    public partial class EmailAddressWindow : Window
    {
        public EmailAddressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the text box before the modal loop starts; the dialog result is not returned.
        /// </summary>
        public void ShowDialog( string address )
        {
            addressTextbox.Text = address;
            base.ShowDialog();
        }

        public static void ShowDialog( Window owner, string address )
        {
            EmailAddressWindow w = new EmailAddressWindow();
            w.Owner = owner;
            w.ShowDialog( address );
        }

        private void Button_Click( object sender, RoutedEventArgs e )
        {
            // Setting DialogResult closes the modal window.
            DialogResult = true;
        }
    }
}
