/*
 * Single-select list whose entries come from a '|'-separated Options string. A '|'-separated
 * Dictionary of "key:text" pairs can give those entries display names. The field selected holds
 * one key while the list shows display strings, and GetTranslated converts between them.
 * UpdateSelected refills the list and reapplies the selection with the change handler muted; the
 * handler stores the chosen item's key.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for MetadataList.xaml
    /// </summary>
    public partial class MetadataList : UserControl
    {
        private string selected;
        private string[] dictionary;
        private string[] options;
        private bool disableSelectEvent;

        public MetadataList() 
        {
            // Both start null, so the list stays empty until Options is set.
            dictionary = null;
            options = null;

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
        /// Forward: returns the display text for a key in options, or null when the key is not an
        /// option. Inverted: maps display text back to its key. A value without a matching
        /// "key:text" pair maps to itself.
        /// </summary>
        string GetTranslated(string value, bool inverted = false)
        {
            if (inverted == false)
            {
                bool found = false;

                foreach (string option in options)
                {
                    if (option == value)
                        found = true;
                }

                if (found == false)
                    return null;
            }

            if (dictionary != null)
            {
                foreach (string translate in dictionary)
                {
                    string[] split = translate.Split(new char[] { ':' });

                    if (split.Length == 2)
                    {
                        if (inverted == false)
                        {
                            if (split[0] == value)
                                return split[1];
                        }
                        else
                        {
                            if (split[1] == value)
                                return split[0];
                        }
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// rebuild refills the items from options; without it only the selection is reapplied.
        /// </summary>
        void UpdateSelected(bool rebuild = false)
        {
            disableSelectEvent = true;

            if (options != null && rebuild != false)
            {
                value.Items.Clear();

                foreach (string option in options)
                {
                    value.Items.Add(GetTranslated(option));
                }
            }

            if (selected != null && options != null)
            {
                // A key not among options translates to null and is not found, so whatever item
                // was already selected stays selected.
                int index = value.Items.IndexOf(GetTranslated(selected));

                if (index >= 0)
                    value.SelectedIndex = index;
            }
            else if (value.Items.Count > 0)
                value.SelectedIndex = 0;

            disableSelectEvent = false;
        }

        public string Dictionary
        {
            set
            {
                if (value != null)
                    dictionary = value.Split(new char[] { '|' });
                else
                    dictionary = null;

                UpdateSelected(true);
            }
        }
        /// <summary>
        /// Setting Options or Dictionary rebuilds the list, so either order leaves the display
        /// names current.
        /// </summary>
        public string Options
        {
            set
            {
                if (value != null)
                    options = value.Split(new char[] { '|' });
                else
                    options = null;

                UpdateSelected(true);
            }
        }

        /// <summary>
        /// Returns the last key chosen or assigned; an assigned key is kept even when it is not in
        /// options.
        /// </summary>
        public string Value
        {
            get
            {
                return selected;
            }
            set
            {
                selected = value;
                UpdateSelected();
            }
        }

        private void value_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (disableSelectEvent)
                return;

            // If nothing is selected, SelectedItem is null and selected becomes null.
            selected = GetTranslated(this.value.SelectedItem as string, true);
        }
    }
}
