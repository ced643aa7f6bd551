using Xunit;

// The headless Xamarin.Forms platform, its dialog answers and the app's statics are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
