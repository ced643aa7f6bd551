// Stand-in for Xamarin.Essentials' DeviceInfo and DeviceDisplay: this machine's name and OS version, and
// the screen that Xamarin.Forms' headless platform services describe (Device.Info).
using System;

namespace Xamarin.Essentials
{
	public static class DeviceInfo
	{
		public static string Name => Environment.MachineName;

		public static string VersionString => Environment.OSVersion.Version.ToString();
	}

	public enum DisplayOrientation
	{
		Unknown,
		Portrait,
		Landscape
	}

	public readonly struct DisplayInfo
	{
		public DisplayInfo(double width, double height, double density, DisplayOrientation orientation)
		{
			Width = width;
			Height = height;
			Density = density;
			Orientation = orientation;
		}

		/// <summary>Width in pixels.</summary>
		public double Width { get; }

		/// <summary>Height in pixels.</summary>
		public double Height { get; }

		public double Density { get; }

		public DisplayOrientation Orientation { get; }
	}

	public static class DeviceDisplay
	{
		public static DisplayInfo MainDisplayInfo
		{
			get
			{
				var info = Xamarin.Forms.Device.Info;
				var pixels = info.PixelScreenSize;
				return new DisplayInfo(pixels.Width, pixels.Height, info.ScalingFactor,
					pixels.Width > pixels.Height ? DisplayOrientation.Landscape : DisplayOrientation.Portrait);
			}
		}
	}
}
