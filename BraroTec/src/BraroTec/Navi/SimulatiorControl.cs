/*
 * Shows a panel that drives a Simulator. Buttons, switches and sliders set its speed factor,
 * course, position, run state and mode, and each simulated location moves the sliders back to
 * match. Construction starts the simulator, and noposevent keeps slider moves caused by simulated
 * locations from being sent back as new positions.
 */
using BraroTec.Db;
using BraroTec.Helper;
using LanraVia.Navi;
using Xamarin.Forms;

namespace BraroTec.Navi
{
	class SimulatiorControl : ContentView
	{
		/// <summary>
		/// True while a simulated location sets the sliders, so the position slider's handler
		/// doesn't write the position back.
		/// </summary>
		bool noposevent = false;

		public SimulatiorControl(Simulator simulator)
		{

			BackgroundColor = Color.LightYellow;

			var lbl = new Label() { Text = "Simulator", Style = Styles.QvmTextLabelStyle };

			var btnOneshot = new Button() { Text = "Oneshot" };
			btnOneshot.Clicked += (s, e) =>
			{
				simulator.OneShot();
			};

			// Speed factor ranges from -5 to 5; the label shows the simulator's resulting Speed,
			// not the factor.
			var speedslider = new Slider(-5, 5, simulator.SpeedFactor);
			var speedsliderlabel = new Label { Text = "Speed: " + simulator.SpeedFactor.ToString(), Style = Styles.QvmTextLabelStyle };

			speedslider.ValueChanged += (s, e) =>
			{
				simulator.SpeedFactor = e.NewValue;
				speedsliderlabel.Text = "Speed: " + simulator.Speed;
			};


			// Course ranges from -360 to 360 and is shown rounded to whole degrees.
			var courseslider = new Slider(-360, 360, simulator.Course);

			var coursesliderlabel = new Label() { Text = "Course: " + simulator.Course.ToString(), Style = Styles.QvmTextLabelStyle };

			courseslider.ValueChanged += (s, e) =>
			{
				simulator.Course = e.NewValue;
				coursesliderlabel.Text = "Course: " + e.NewValue.ToString("0");
			};



			// Spans point indexes 0 to CountPoints-1; the value is truncated to int when sent.
			var posslider = new Slider(0, simulator.CountPoints-1, 0) { };
			var possliderlabel = new Label {WidthRequest=100, Text = "Pos: 0", Style = Styles.QvmTextLabelStyle };
			posslider.ValueChanged += (s, e) =>
				{
					possliderlabel.Text = "Pos: " + e.NewValue.ToString();
					if (!noposevent)
						simulator.Position = (int)e.NewValue;
				};

			var swtch = new SwitchLabel("run");
			// Oneshot is disabled while the simulator runs.
			swtch.OnNewValue += (b) => { simulator.IsRunning = b; btnOneshot.IsEnabled = !b; };
			var swtchmode = new SwitchLabel("course");
			// Course mode enables only the course slider, position mode only the position slider.
			swtchmode.OnNewValue += (b) => { simulator.Mode = b ? SimulatorMode.Course : SimulatorMode.Position; posslider.IsEnabled = simulator.Mode == SimulatorMode.Position; courseslider.IsEnabled = simulator.Mode == SimulatorMode.Course; };

			simulator.Start();

			simulator.OnSimulatedLocation += (l =>
			{
				// Locations are handled on the main thread before touching controls; null
				// locations are ignored.
				Device.BeginInvokeOnMainThread(() =>
				{
					if (l == null)
						return;
					lbl.Text = "Simulator " + l.Datetime.ToString();
					noposevent = true;
					posslider.Value = l.More.Pos;
					courseslider.Value = l.Course;
					noposevent = false;
				});
			});


			Content = StandardLayouts.StackLayoutColumn(lbl, StandardLayouts.StackLayoutRow(btnOneshot, swtch, swtchmode), speedsliderlabel, speedslider, coursesliderlabel, courseslider, possliderlabel, posslider);
		}
	}
}
