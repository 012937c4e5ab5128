/*
 * Labelled text field. Caption and Value pass straight through to the caption and value elements.
 * Enabled switches only the value element, so the caption stays as it is.
 */
using System.Windows;
using System.Windows.Controls;

namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for MetadataText.xaml
    /// </summary>
    public partial class MetadataText : UserControl
    {
        public MetadataText()
        {
            InitializeComponent();
        }

        public bool Enabled
        {
            get
            {
                return value.IsEnabled;
            }
            set
            {
                this.value.IsEnabled = value;
            }
        }

        public string Caption
        {
            get
            {
                return caption.Text;
            }
            set
            {
                this.caption.Text = value;
            }
        }

        /// <summary>
        /// Returns the text exactly as entered, with no parsing or trimming.
        /// </summary>
        public string Value
        {
            get
            {
                return this.value.Text;
            }
            set
            {
                this.value.Text = value;
            }
        }
    }
}
