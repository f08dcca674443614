/*
 * Builds a modal confirmation window from caller-supplied title, message and button captions.
 * Blank values fall back to the XAML title, an empty message and OK or Cancel captions. The static
 * helper opens it over an owner and reports whether OK closed it.
 */
using System.Windows;

namespace WELBETOR.Activation
{
    public partial class EmailPreparationWindow : Window
    {
        public EmailPreparationWindow( string title, string message, string okText, string cancelText )
        {
            InitializeComponent();

            if ( !string.IsNullOrWhiteSpace( title ) )
                Title = title;

            messageTextBlock.Text = message ?? string.Empty;
            okButton.Content = string.IsNullOrWhiteSpace( okText ) ? "OK" : okText;
            cancelButton.Content = string.IsNullOrWhiteSpace( cancelText ) ? "Cancel" : cancelText;
        }

        public static bool ShowDialog( Window owner, string title, string message, string okText, string cancelText )
        {
            var window = new EmailPreparationWindow( title, message, okText, cancelText )
            {
                Owner = owner
            };

            // ShowDialog returns a nullable bool, so a null result and a false result both map to
            // false, and only the OK button yields true.
            return window.ShowDialog() == true;
        }

        private void OkButton_Click( object sender, RoutedEventArgs e )
        {
            DialogResult = true;
        }

        private void CancelButton_Click( object sender, RoutedEventArgs e )
        {
            DialogResult = false;
        }
    }
}
