/*
 * Validates a four-field contact form: organization, first and last name, and mail. A field that
 * fails gets a MistyRose background. Assigning any new FormData value runs ResetToInitial through
 * the property callback, which clears highlights, hides the hint and sets IsValid back to true.
 * ValidateFormData is the full check: it sets each field's highlight, the hint's visibility and
 * IsValid, and returns the result. As a text-change handler, OnFormChanged does not re-run the
 * checks. It only clears a highlight once its box has text, then recomputes IsValid from which
 * boxes still carry the MistyRose brush.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WELBETOR.Activation {
    /// <summary>
    /// Interaction logic for FormControl.xaml
    /// </summary>
    public partial class FormControl : UserControl {
        /// <summary>
        /// The code here uses FormData only for its change callback. Setting it, even to null,
        /// resets the validation display.
        /// </summary>
        public static readonly DependencyProperty FormDataProperty = DependencyProperty.Register(
            nameof(FormData),
            typeof(ContactInfo),
            typeof(FormControl),
            new PropertyMetadata(null, FormDataChangedCallback));

        /// <summary>
        /// Starts as true, so the form reports valid until ValidateFormData or OnFormChanged finds
        /// a highlighted field.
        /// </summary>
        public static readonly DependencyProperty IsValidProperty = DependencyProperty.Register(
            nameof(IsValid),
            typeof(bool),
            typeof(FormControl),
            new PropertyMetadata(true));

        public ContactInfo FormData {
            get { return GetValue(FormDataProperty) as ContactInfo; }
            set { SetValue(FormDataProperty, value); }
        }

        public bool IsValid {
            get { return (bool)GetValue(IsValidProperty); }
            set { SetValue(IsValidProperty, value); }
        }

        private static void FormDataChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((FormControl)d).ResetToInitial();
        }

        public FormControl() {
            InitializeComponent();
        }

        // Resets the control to its initial state,
        // e.g. when new form data is provided
        private void ResetToInitial() {
            IsValid = true;
            fillAllHintTextBlock.Visibility = Visibility.Hidden;
            // ClearValue returns each box to its styled background rather than assigning a brush.
            // That matters because OnFormChanged detects errors by comparing against the MistyRose
            // brush instance.
            organizationTextBox.ClearValue(TextBox.BackgroundProperty);
            firstNameTextBox.ClearValue(TextBox.BackgroundProperty);
            lastNameTextBox.ClearValue(TextBox.BackgroundProperty);
            mailTextBox.ClearValue(TextBox.BackgroundProperty);
        }

        public bool ValidateFormData() {
            // Every field is checked without stopping at the first failure, so all bad fields are
            // highlighted in one pass.
            bool isValid = true;

            if (string.IsNullOrWhiteSpace(organizationTextBox.Text)) {
                isValid = false;
                organizationTextBox.Background = Brushes.MistyRose;
            } else {
                organizationTextBox.ClearValue(TextBox.BackgroundProperty);
            }

            if (string.IsNullOrWhiteSpace(firstNameTextBox.Text)) {
                isValid = false;
                firstNameTextBox.Background = Brushes.MistyRose;
            } else {
                firstNameTextBox.ClearValue(TextBox.BackgroundProperty);
            }

            if (string.IsNullOrWhiteSpace(lastNameTextBox.Text)) {
                isValid = false;
                lastNameTextBox.Background = Brushes.MistyRose;
            } else {
                lastNameTextBox.ClearValue(TextBox.BackgroundProperty);
            }

            if (!IsMailAddressValid(mailTextBox.Text)) {
                isValid = false;
                mailTextBox.Background = Brushes.MistyRose;
            } else {
                mailTextBox.ClearValue(TextBox.BackgroundProperty);
            }

            fillAllHintTextBlock.Visibility = isValid ? Visibility.Hidden : Visibility.Visible;
            IsValid = isValid;
            return isValid;
        }

        private bool IsMailAddressValid(string text) {
            if (string.IsNullOrWhiteSpace(text)) {
                return false;
            }

            string[] emailParts = text.Split('@');
            if (emailParts.Length != 2 || string.IsNullOrWhiteSpace(emailParts[0]) || string.IsNullOrWhiteSpace(emailParts[1])) {
                return false;
            }

            string[] domainParts = emailParts[1].Split('.');
            if (domainParts.Length < 2 || domainParts.Any(s => string.IsNullOrWhiteSpace(s))) {
                return false;
            }

            return true;
        }

        private void OnFormChanged(object sender, TextChangedEventArgs e) {
            TextBox textBox = (TextBox)sender;
            // Any text clears the highlight, even an address that would still fail
            // IsMailAddressValid. A box that is emptied again is not re-highlighted until
            // ValidateFormData runs.
            if (!string.IsNullOrWhiteSpace(textBox.Text)) {
                textBox.ClearValue(TextBox.BackgroundProperty);
            }

            // This compares against the shared Brushes.MistyRose instance, so IsValid reflects
            // only the fields flagged by the last validation that are still highlighted.
            IsValid = organizationTextBox.Background != Brushes.MistyRose
                && firstNameTextBox.Background != Brushes.MistyRose
                && lastNameTextBox.Background != Brushes.MistyRose
                && mailTextBox.Background != Brushes.MistyRose;
        }
    }
}
