/*
 * Wraps a value control and forwards each change of its value, with the new value, to at most one
 * handler set through OnChangeHandler.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace DNN3DSelect {
	public partial class PointSizeSlider : UserControl {
		public delegate void ChangeHandler(object sender, double value);

		private ChangeHandler change;

		public PointSizeSlider()
		{
			InitializeComponent();
		}

		public ChangeHandler OnChangeHandler
		{
			set { change = value; }
		}

		public double Value
		{
			get {
				try
				{
					return Convert.ToDouble(value.Value, CultureInfo.InvariantCulture);
				}
				catch
				{
					return 0.0;
				}
			}

			// this.value is the child control, and the bare value is the setter's argument.
			set { this.value.Value = value; }
		}

		private void value_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
		{
			if (change != null)
			{
				change(this, value.Value);
			}
		}
	}
}
