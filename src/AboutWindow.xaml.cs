/*
 * Builds the about box from the WindowCaption and VersionCaption resources and the shared product
 * info, and attaches it to an optional owner window. Whenever the box is activated the owner is
 * disabled, and closing the box enables and focuses the owner again.
 */
using System;
using System.Windows;

namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow(Window owner = null)
        {
            InitializeComponent();

            // Update title, version and copyright informations
            Title = this.FindResource("WindowCaption").ToString();
            // The text is the product name, a comma, the VersionCaption text and the version,
            // joined by spaces. FindResource throws if a key is missing.
            lblProductName.Text = ProductInfo.Instance.ProductName + ", " + this.FindResource("VersionCaption").ToString() + " " + ProductInfo.Instance.Version;
            lblCopyright.Text = ProductInfo.Instance.Copyright;

            // Set window owner (parent)
            Owner = owner;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            // Close window
            Close();
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            if (Owner != null) Owner.IsEnabled = false;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (Owner != null)
            {
                Owner.IsEnabled = true;
                Owner.Focus();
            }
        }
    }
}
