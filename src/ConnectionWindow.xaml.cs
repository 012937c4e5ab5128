/*
 * Edits the stored service address in a dialog. The constructor loads the current address, and
 * Save rejects an empty value, stores the new one and asks the client thread to reconnect. The
 * window closes only if that succeeds. While the window is active its owner is disabled, and on
 * close the owner is enabled and focused again.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DNN3DSelect {
  /// <summary>
  /// Interaction logic for ConnectionWindow.xaml
  /// </summary>
  public partial class ConnectionWindow : Window {
    public ConnectionWindow(Window owner = null) {
      InitializeComponent();
      Title = FindResource("WindowCaption").ToString();
      this.txtConnection.Text = Settings.Instance.ServiceAddress;
      this.Owner = owner;
    }

    private void ButtonCancel_Click(object sender, RoutedEventArgs e) {
      this.Close();
    }

    private void ButtonSave_Click(object sender, RoutedEventArgs e) {
      if (this.txtConnection.Text.Length == 0) {
        MessageBox.Show(FindResource("EmptyValueError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
        return;
      }

      Settings s = Settings.Instance;
      s.ServiceAddress = this.txtConnection.Text;
      // The address is saved before reconnecting, so it stays saved even when Reconnect throws and
      // the window remains open.
      s.Save();

      try {
        ClientThread.Instance.Reconnect();
        this.Close();
      } catch {
        MessageBox.Show(FindResource("ReconnectError").ToString(), Title, MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }

    private void Window_Activated(object sender, EventArgs e) {
      if (this.Owner != null)
        this.Owner.IsEnabled = false;
    }

    private void Window_Closed(object sender, EventArgs e) {
      if (this.Owner != null) {
        this.Owner.IsEnabled = true;
        this.Owner.Focus();
      }
    }
  }
}
