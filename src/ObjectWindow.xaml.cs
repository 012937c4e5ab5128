/*
 * Dialog that edits one label and hands it to the owning MainWindow through UpdateEmptyLabels:
 * Save passes the typed text and Cancel passes null. While the dialog is active the owner is
 * disabled, and closing the dialog re-enables and refocuses the owner.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DNN3DSelect
{
    public partial class ObjectWindow : Window
    {
        public ObjectWindow(MainWindow owner = null, string label = null)
        {
            InitializeComponent();
            Title = FindResource("WindowCaption").ToString();
            txtLabel.Text = label;
            Owner = owner;
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            if (Owner == null)
            {
                return;
            }
            try
            {
                (Owner as MainWindow).UpdateEmptyLabels(null);
            }
            catch
            {
            }
            Close();
        }

        private void ButtonSave_Click(object sender, RoutedEventArgs e)
        {
            // An empty label is rejected with a message, and the dialog stays open for another
            // try.
            if (txtLabel.Text.Length == 0)
            {
                MessageBox.Show(FindResource("EmptyValueError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (Owner == null)
            {
                return;
            }
            try
            {
                (Owner as MainWindow).UpdateEmptyLabels(txtLabel.Text);
                // Close runs only after the owner has accepted the text; if UpdateEmptyLabels
                // throws, the error message is shown and the dialog stays open with the text
                // intact.
                Close();
            }
            catch
            {
                MessageBox.Show(FindResource("SaveError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (Owner != null)
            {
                Owner.IsEnabled = true;
                Owner.Focus();
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            if (Owner != null)
            {
                Owner.IsEnabled = false;
            }
        }
    }
}
