// Stand-in for Xamarin.Essentials' Compass: there is no sensor here, so Start and Stop print what they
// would do, and a reading arrives when the host tells one (DeliverReading, the console's `compass DEGREES`).
using System;

namespace Xamarin.Essentials
{
	public enum SensorSpeed
	{
		Default,
		UI,
		Game,
		Fastest
	}

	public readonly struct CompassData
	{
		public CompassData(double headingMagneticNorth)
		{
			HeadingMagneticNorth = headingMagneticNorth;
		}

		public double HeadingMagneticNorth { get; }
	}

	public class CompassChangedEventArgs : EventArgs
	{
		public CompassChangedEventArgs(CompassData reading)
		{
			Reading = reading;
		}

		public CompassData Reading { get; }
	}

	public static class Compass
	{
		public static bool IsMonitoring { get; private set; }

		public static event EventHandler<CompassChangedEventArgs> ReadingChanged;

		public static void Start(SensorSpeed sensorSpeed, bool applyLowPassFilter)
		{
			Console.WriteLine($"[compass] start ({sensorSpeed})");
			IsMonitoring = true;
		}

		public static void Stop()
		{
			Console.WriteLine("[compass] stop");
			IsMonitoring = false;
		}

		/// <summary>A heading from the sensor: raised to the readers while the compass is monitoring.</summary>
		public static void DeliverReading(double headingMagneticNorth)
		{
			if (IsMonitoring)
				ReadingChanged?.Invoke(null, new CompassChangedEventArgs(new CompassData(headingMagneticNorth)));
		}
	}
}
