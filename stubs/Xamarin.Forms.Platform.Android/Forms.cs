// Stand-in for Xamarin.Forms.Platform.Android's Forms class: Init installs the headless platform services
// (HeadlessPlatformServices, HeadlessDeviceInfo, HeadlessResourcesProvider) into the real Xamarin.Forms.
using System.Threading;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static bool IsInitialized { get; private set; }

		/// <summary>
		/// The Android form: Forms.Init(activity, bundle). Activity and bundle are not used headless.
		/// </summary>
		public static void Init(object activity, object bundle)
		{
			Init();
		}

		/// <summary>
		/// Installs the headless services; the calling thread (and its SynchronizationContext, if any)
		/// becomes the main thread. Calling it again changes nothing.
		/// </summary>
		public static void Init()
		{
			if (IsInitialized)
				return;
			Headless.MainThreadId = Thread.CurrentThread.ManagedThreadId;
			Headless.MainContext = SynchronizationContext.Current;
			Device.PlatformServices = new HeadlessPlatformServices();
			Device.Info = new HeadlessDeviceInfo();
			Device.SetIdiom(TargetIdiom.Phone);
			DependencyService.RegisterSingleton<ISystemResourcesProvider>(new HeadlessResourcesProvider());
			Headless.SubscribeDialogs();
			IsInitialized = true;
		}
	}
}
