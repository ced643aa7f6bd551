// Stand-in for Xamarin.Essentials' Android platform part: Platform.Init, the permission requests (all
// granted here), MainThread and the exception Essentials throws for a missing feature.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
	public static class Platform
	{
		/// <summary>The Android form: Platform.Init(activity, bundle). Nothing to keep headless.</summary>
		public static void Init(object activity, object bundle)
		{
		}

		/// <summary>Android hands the answers to permission requests on; here they are granted already.</summary>
		public static void OnRequestPermissionsResult<TPermission>(int requestCode, string[] permissions, TPermission[] grantResults)
		{
		}
	}

	public enum PermissionStatus
	{
		Unknown,
		Denied,
		Disabled,
		Granted,
		Restricted
	}

	public static class Permissions
	{
		public abstract class BasePermission
		{
		}

		public class LocationAlways : BasePermission
		{
		}

		public class StorageRead : BasePermission
		{
		}

		public class StorageWrite : BasePermission
		{
		}

		/// <summary>Nothing on this machine refuses a permission.</summary>
		public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
			=> Task.FromResult(PermissionStatus.Granted);

		public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
			=> Task.FromResult(PermissionStatus.Granted);
	}

	public static class MainThread
	{
		/// <summary>The main thread is the one Xamarin.Forms' platform services call main.</summary>
		public static bool IsMainThread => !Xamarin.Forms.Device.IsInvokeRequired;
	}

	public class FeatureNotSupportedException : NotSupportedException
	{
		public FeatureNotSupportedException()
		{
		}

		public FeatureNotSupportedException(string message) : base(message)
		{
		}
	}
}
