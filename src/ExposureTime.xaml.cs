/*
 * Keeps an exposure time as text in the value control and converts it to and from double using the
 * invariant culture, so '.' is the decimal separator whatever the user's locale. The owner
 * registers a callback through OnSaveHandler. Clicking the button parses the current text and
 * passes the number to that callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for ExposureTime.xaml
    /// </summary>
    public partial class ExposureTime : UserControl
    {
        public delegate void SaveHandler(object sender, double value);
        SaveHandler save;

        /// <summary>
        /// Write-only: setting it replaces any previously assigned handler rather than adding
        /// another.
        /// </summary>
        public SaveHandler OnSaveHandler
        {
            set
            {
                save = value;
            }
        }

        public double Value
        {
            get
            {
                // Text that cannot be parsed, such as an empty box or "abc", reads back as 0.0
                // instead of throwing.
                try
                {
                    return Convert.ToDouble(this.value.Text, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return 0.0;
                }
            }
            set
            {
                try
                {
                    this.value.Text = value.ToString(CultureInfo.InvariantCulture);
                }
                catch
                {
                    this.value.Text = "0";
                }
            }
        }

        public ExposureTime()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // With no handler registered, the click does nothing.
            if (save != null)
            {
                // A parse failure and an exception thrown inside the handler both end in the same
                // error message box.
                try
                {
                    save(this, Convert.ToDouble(value.Text, CultureInfo.InvariantCulture));
                }
                catch
                {
                    MessageBox.Show("Cannot save exposure time value", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
