/*
 * Window that performs one ClientThread request, chosen by OperationType, and hands the result to
 * its MainWindow owner. The constructor starts a 1 ms DispatcherTimer, so the request runs from a
 * later dispatcher tick rather than inside the constructor. While the window is active it disables
 * the owner. On close it re-enables and focuses the owner unless the filter path has cleared
 * activateOwner.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for LoaderWindow.xaml
    /// </summary>
    public partial class LoaderWindow : Window
    {
        DispatcherTimer timer;
        /// <summary>
        /// Cleared only by the LoadFilters path, which leaves the owner disabled when this window
        /// closes.
        /// </summary>
        bool activateOwner = true;

        public enum OperationType
        {
            LoadNew,
            LoadLatest,
            Delete,
            Load,
            LoadFilters
        }
        readonly OperationType type;
        /// <summary>
        /// Used only by Load and Delete; the other operations ignore it.
        /// </summary>
        readonly uint id;

        public LoaderWindow(MainWindow owner, OperationType type, uint id = 0)
        {
            this.InitializeComponent();

            Owner = owner;

            Title = FindResource("WindowCaption").ToString();

            this.type = type;
            this.id = id;


            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(1);
            timer.Tick += PerformOperation;
            timer.Start();
        }

        void PerformOperation(object sender, EventArgs e)
        {
            // The timer is stopped first so the request runs only once.
            timer.Stop();

            try
            {
                MainWindow mainwindow = Owner as MainWindow;
                ClientThread.Entry entry = null;
                System.Collections.Generic.List<ClientThread.Filter> filters = null;


                switch (type)
                {
                    case OperationType.Load:
                        entry = ClientThread.Instance.Get(id);
                        break;

                    case OperationType.LoadLatest:
                        entry = ClientThread.Instance.GetLatest();
                        break;

                    case OperationType.Delete:
                        entry = ClientThread.Instance.Delete(id);
                        break;

                    case OperationType.LoadNew:
                        entry = ClientThread.Instance.GetNew();
                        break;
                        
                    // Filters go to ShowFilters instead of ProcessEntry, and the method returns
                    // early so the shared code below is skipped.
                    case OperationType.LoadFilters:
                        filters = ClientThread.Instance.GetFilters();
                        mainwindow.ShowFilters(filters);
                        activateOwner = false;
                        Close();
                        return;
                }



                // Every other operation, Delete included, passes its returned entry to
                // ProcessEntry.
                mainwindow.ProcessEntry(entry);

                Close();
            }
            catch(Exception)
            {
                // The window closes before the error box appears, so Window_Closed has already
                // re-enabled the owner unless activateOwner was cleared.
                Close();

                MessageBox.Show(FindResource("DataLoadError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Runs on every activation, so the owner stays disabled while this window is open.
            Owner.IsEnabled = false;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            if (activateOwner)
            {
                Owner.IsEnabled = true;
                Owner.Focus();
            }
        }
    }
}
