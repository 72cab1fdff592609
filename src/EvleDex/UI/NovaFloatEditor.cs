using System;
using System.Windows.Forms;

namespace EvleDex.UI
{
	/// <summary>
	/// Slider and value box for a float between Minimum and Maximum, moving by Steps.
	/// </summary>
	public class NovaFloatEditor : UserControl
	{
		private TrackBar trackBar = new TrackBar();
		private NumericUpDown valueBox = new NumericUpDown();
		private float minimum = 0;
		private float maximum = 1;
		private float steps = 0.1f;
		private bool updating = false;

		/// <summary>
		/// Raised when the user changes the value; setting Value does not raise it.
		/// </summary>
		public event EventHandler ValueChanged;

		public NovaFloatEditor()
		{
			trackBar.TickStyle = TickStyle.None;
			// The slider is only as high as the value box, so it fits a dialog row.
			trackBar.AutoSize = false;
			trackBar.Dock = DockStyle.Fill;
			valueBox.DecimalPlaces = 3;
			valueBox.Dock = DockStyle.Right;
			valueBox.Width = 70;
			Controls.Add(trackBar);
			Controls.Add(valueBox);
			Height = valueBox.PreferredHeight;
			trackBar.ValueChanged += delegate { if (!updating) SetValue(minimum + trackBar.Value * steps, true); };
			valueBox.ValueChanged += delegate { if (!updating) SetValue((float)valueBox.Value, true); };
			UpdateRange();
		}

		public float Minimum
		{
			get { return minimum; }
			set { minimum = value; UpdateRange(); }
		}

		public float Maximum
		{
			get { return maximum; }
			set { maximum = value; UpdateRange(); }
		}

		/// <summary>
		/// Increment of the slider and the value box.
		/// </summary>
		public float Steps
		{
			get { return steps; }
			set { steps = value > 0 ? value : steps; UpdateRange(); }
		}

		public float Value
		{
			get { return (float)valueBox.Value; }
			set { SetValue(value, false); }
		}

		private void UpdateRange()
		{
			float current = Value;
			updating = true;
			valueBox.Minimum = (decimal)Math.Min(minimum, maximum);
			valueBox.Maximum = (decimal)Math.Max(minimum, maximum);
			valueBox.Increment = (decimal)steps;
			trackBar.Minimum = 0;
			trackBar.Maximum = Math.Max(0, (int)Math.Round((maximum - minimum) / steps));
			updating = false;
			SetValue(current, false);
		}

		private void SetValue(float value, bool byUser)
		{
			value = Math.Max(Math.Min(minimum, maximum), Math.Min(Math.Max(minimum, maximum), value));
			updating = true;
			valueBox.Value = (decimal)value;
			trackBar.Value = Math.Max(trackBar.Minimum, Math.Min(trackBar.Maximum, (int)Math.Round((value - minimum) / steps)));
			updating = false;
			if (byUser && ValueChanged != null)
				ValueChanged(this, EventArgs.Empty);
		}
	}
}
