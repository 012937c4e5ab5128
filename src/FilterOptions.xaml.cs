/*
 * Multi-select filter list whose entries come from a '|'-separated Options string. A '|'-separated
 * Dictionary of "key:text" pairs can give those entries display names. The field selected holds
 * keys, while the list holds display strings, and GetTranslated converts between the two.
 * UpdateSelected refills the list and reapplies the selection with the change handler muted. The
 * change handler keeps the special "ALL" entry from being combined with other choices.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for FilterOptions.xaml
    /// </summary>
    public partial class FilterOptions : UserControl
    {
        /// <summary>
        /// Raw "key:text" pairs, split on '|' by the Dictionary setter and split on ':' at each
        /// lookup.
        /// </summary>
        private string[] dictionary;
        private string[] selected;
        private string[] options;
        /// <summary>
        /// Set while UpdateSelected changes items or selection, so value_SelectionChanged ignores
        /// those changes made from code.
        /// </summary>
        private bool disableSelectEvent;

        public FilterOptions()
        {
            // Until Options is set, the only option and selection is "ALL".
            selected = new string[] { "ALL" };
            options = new string[] { "ALL" };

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
        /// Forward (inverted false): maps an option key to its display text, and returns null if
        /// the key is not in options. Inverted: maps display text back to a key with no options
        /// check. Pairs without exactly one ':' are skipped, and a value with no pair maps to
        /// itself. Example: with dictionary "A:Alpha", GetTranslated("A") gives "Alpha" and
        /// GetTranslated("Alpha", true) gives "A".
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
        /// rebuild clears and refills the items; without it only the selection is reapplied. A
        /// selected key missing from options translates to null, IndexOf finds nothing, and that
        /// key is skipped. If selected or options is null, the first item is selected instead.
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
                // Clears first, so the stored keys replace the current selection instead of adding
                // to it.
                value.UnselectAll();
                foreach (string select in selected)
                {
                    int index = value.Items.IndexOf(GetTranslated(select));

                    if (index >= 0)
                        value.SelectedItems.Add(value.Items[index]);
                }
            }
            else if (value.Items.Count > 0)
                value.SelectedIndex = 0;

            disableSelectEvent = false;
        }

        /// <summary>
        /// Setting either Dictionary or Options rebuilds the list, so the two can be set in any
        /// order and the display names catch up.
        /// </summary>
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
        /// The getter returns the array instance held in selected itself. The setter reapplies the
        /// selection without rebuilding the items.
        /// </summary>
        public string[] Values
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

            // These two branches do not update selected themselves. If "ALL" is chosen with other
            // entries, "ALL" is dropped; if the selection becomes empty, "ALL" is put back. The
            // stored keys are then taken by the else branch on a later selection change, such as
            // the one this edit raises. GetTranslated("ALL") is null when "ALL" is not an option,
            // so neither branch matches then.
            if (this.value.SelectedItems.Count > 1 && this.value.SelectedItems.Contains(GetTranslated("ALL")))
                this.value.SelectedItems.Remove(GetTranslated("ALL"));
            else if (this.value.SelectedItems.Count == 0 && this.value.Items.Contains(GetTranslated("ALL")))
                this.value.SelectedItems.Add(GetTranslated("ALL"));
            else
            {
                selected = new string[this.value.SelectedItems.Count];

                for (int i = 0; i < this.value.SelectedItems.Count; i++)
                    selected[i] = GetTranslated(this.value.SelectedItems[i] as string, true);
            }
        }
    }
}
