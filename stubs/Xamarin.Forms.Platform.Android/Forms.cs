// Stand-in for Xamarin.Forms.Platform.Android's Forms class: Init installs the headless platform services
// (HeadlessPlatformServices, HeadlessDeviceInfo, HeadlessResourcesProvider) into the real Xamarin.Forms and
// registers the renderers the app's assemblies export.
using System;
using System.Threading;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
	public static class Forms
	{
		public static bool IsInitialized { get; private set; }

		/// <summary>
		/// The activity given to Forms.Init: the context of the renderers.
		/// </summary>
		public static global::Android.Content.Context Context { get; private set; }

		/// <summary>
		/// The Android form: Forms.Init(activity, bundle). The bundle is not used headless.
		/// </summary>
		public static void Init(object activity, object bundle)
		{
			Context = activity as global::Android.Content.Context;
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
			AppDomain.CurrentDomain.AssemblyLoad += (s, e) => Platform.Android.Platform.RegisterRenderers(e.LoadedAssembly);
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
				Platform.Android.Platform.RegisterRenderers(assembly);
			IsInitialized = true;
		}
	}
}
