/*
 * Takes ClientThread.Instance before creating and showing MainWindow, and keeps that reference so
 * AppExit can dispose the same object when the application exits.
 */
using System.Windows;

namespace DNN3DSelect
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private MainWindow mainWindow;
        private ClientThread clientThread;

        private void AppStartup(object sender, StartupEventArgs e)
        {
            clientThread = ClientThread.Instance;

            mainWindow = new MainWindow();
            mainWindow.Show();
        }

        private void AppExit(object sender, ExitEventArgs e)
        {
            clientThread.Dispose();
        }
    }
}
