/*
 * Shows an ID string with up and down buttons. Each click calls a handler assigned by the parent
 * and passes this control, so one handler can serve many instances.
 */
using System.Windows;
using System.Windows.Controls;

namespace DNN3DSelect {
  /// <summary>
  /// Interaction logic for DatasetId.xaml
  /// </summary>
  public partial class DatasetId : UserControl {
    public delegate void EventHandler(object sender);

    private EventHandler up;
    private EventHandler down;

    public DatasetId() {
      InitializeComponent();
    }

    public string ID {
      get { return this.id.Text; }
      set { this.id.Text = value; }
    }

    /// <summary>
    /// These are write-only setters, so a new assignment replaces the previous handler. A null
    /// handler leaves the button doing nothing.
    /// </summary>
    public EventHandler ButtonDownHandler { set { down = value; } }
    public EventHandler ButtonUpHandler { set { up = value; } }

    private void ButtonDown_Click(object sender, RoutedEventArgs e) {
      if (down != null)
        down(this);
    }

    private void ButtonUp_Click(object sender, RoutedEventArgs e) {
      if (up != null)
        up(this);
    }
  }
}
