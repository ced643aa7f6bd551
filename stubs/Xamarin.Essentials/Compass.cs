// Stand-in for Xamarin.Essentials' Compass: there is no sensor here, so Start and Stop print what they
// would do and no reading arrives.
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
	}
}
