// Stand-in for the Android platform services of Xamarin.Forms (Forms.Init installs them): main thread,
// timers, ticker, named sizes, a plain size for each view, open-URL, the screen (DeviceInfo) and the
// system styles. No renderer and no layout engine of its own: Xamarin.Forms lays out with these sizes.
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
	public class HeadlessPlatformServices : IPlatformServices
	{
		public bool IsInvokeRequired =>
			Headless.MainContext != null && Thread.CurrentThread.ManagedThreadId != Headless.MainThreadId;

		public string RuntimePlatform => Device.Android;

		public OSAppTheme RequestedTheme => OSAppTheme.Light;

		/// <summary>
		/// Posts to the main thread's loop when there is one (the host's console, Headless.Run);
		/// without one the action runs at once on the calling thread.
		/// </summary>
		public void BeginInvokeOnMainThread(Action action)
		{
			if (IsInvokeRequired)
				Headless.MainContext.Post(_ => action(), null);
			else
				action();
		}

		public Ticker CreateTicker() => new HeadlessTicker();

		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

		public string GetHash(string input) => GetMD5Hash(input);

		public string GetMD5Hash(string input)
		{
			var bytes = MD5.HashData(Encoding.UTF8.GetBytes(input));
			return Convert.ToHexString(bytes).ToLowerInvariant();
		}

		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Header: return 96;
				case NamedSize.Title: return 24;
				case NamedSize.Subtitle: return 16;
				case NamedSize.Caption: return 12;
				default: return 14;
			}
		}

		public Color GetNamedColor(string name) => Color.Default;

		public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
		{
			using (var client = new HttpClient())
			{
				var response = await client.GetAsync(uri, cancellationToken);
				if (!response.IsSuccessStatusCode)
					return null;
				var ms = new MemoryStream();
				await response.Content.CopyToAsync(ms, cancellationToken);
				ms.Position = 0;
				return ms;
			}
		}

		public IIsolatedStorageFile GetUserStoreForApplication() => new HeadlessStorage();

		/// <summary>
		/// No browser here: prints the URL and remembers it in Headless.OpenedUrls.
		/// </summary>
		public void OpenUriAction(Uri uri)
		{
			Headless.OpenUrl(uri.ToString());
		}

		/// <summary>
		/// Calls back on the main thread every interval until the callback returns false.
		/// </summary>
		public void StartTimer(TimeSpan interval, Func<bool> callback)
		{
			Timer timer = null;
			var loop = Headless.MainContext as MainLoop;
			timer = new Timer(_ =>
			{
				if (loop != null && loop.IsClosed)
				{
					timer.Dispose();
					return;
				}
				BeginInvokeOnMainThread(() =>
				{
					if (callback())
						timer.Change(interval, Timeout.InfiniteTimeSpan);
					else
						timer.Dispose();
				});
			}, null, interval, Timeout.InfiniteTimeSpan);
		}

		public void QuitApplication()
		{
			Console.WriteLine("[quit]");
			Headless.QuitRequested = true;
		}

		/// <summary>
		/// A plain size for each kind of view, from its text and font size where it has them, kept
		/// within the constraints (a label wraps into the width it gets).
		/// </summary>
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
		{
			Size size;
			switch (view)
			{
				case Label label:
					size = TextSize(label.Text ?? FormattedText(label), label.FontSize, widthConstraint);
					break;
				case Button button:
					var text = TextSize(button.Text, button.FontSize, widthConstraint - 32);
					size = new Size(text.Width + 32, Math.Max(text.Height + 16, 44));
					break;
				case Entry _:
				case Picker _:
				case DatePicker _:
				case TimePicker _:
				case SearchBar _:
					size = new Size(200, 44);
					break;
				case Editor _:
					size = new Size(200, 100);
					break;
				case Switch _:
				case CheckBox _:
					size = new Size(48, 32);
					break;
				case Slider _:
				case Stepper _:
					size = new Size(120, 40);
					break;
				case ProgressBar _:
					size = new Size(100, 4);
					break;
				case ActivityIndicator _:
				case Image _:
				case ImageButton _:
					size = new Size(32, 32);
					break;
				case ListView _:
				case CollectionView _:
				case WebView _:
					size = new Size(double.IsInfinity(widthConstraint) ? 320 : widthConstraint,
						double.IsInfinity(heightConstraint) ? 480 : heightConstraint);
					break;
				default:
					size = new Size(40, 40);
					break;
			}
			if (size.Width > widthConstraint)
				size.Width = widthConstraint;
			if (size.Height > heightConstraint)
				size.Height = heightConstraint;
			return new SizeRequest(size, new Size(Math.Min(size.Width, 40), Math.Min(size.Height, 20)));
		}

		static string FormattedText(Label label) => label.FormattedText?.ToString() ?? "";

		static Size TextSize(string text, double fontSize, double widthConstraint)
		{
			if (fontSize <= 0)
				fontSize = 14;
			double charWidth = fontSize * 0.55, lineHeight = fontSize * 1.3;
			double width = 0;
			int lines = 0;
			foreach (var line in (text ?? "").Split('\n'))
			{
				double w = line.Length * charWidth;
				if (!double.IsInfinity(widthConstraint) && widthConstraint > 0 && w > widthConstraint)
				{
					lines += (int)Math.Ceiling(w / widthConstraint);
					w = widthConstraint;
				}
				else
					lines++;
				width = Math.Max(width, w);
			}
			return new Size(Math.Ceiling(width), Math.Ceiling(lines * lineHeight));
		}
	}

	/// <summary>
	/// A phone screen in portrait, 360 x 640 units at scale 3. Headless.Rotate swaps it.
	/// </summary>
	public class HeadlessDeviceInfo : DeviceInfo
	{
		Size _scaled = new Size(360, 640);

		public override Size PixelScreenSize => new Size(_scaled.Width * ScalingFactor, _scaled.Height * ScalingFactor);

		public override Size ScaledScreenSize => _scaled;

		public override double ScalingFactor => 3;

		public void Rotate()
		{
			_scaled = new Size(_scaled.Height, _scaled.Width);
			CurrentOrientation = _scaled.Width > _scaled.Height ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;
			OnPropertyChanged(nameof(ScaledScreenSize));
			OnPropertyChanged(nameof(PixelScreenSize));
		}
	}

	/// <summary>
	/// Ticks about 60 times a second on the main thread while animations run.
	/// </summary>
	public class HeadlessTicker : Ticker
	{
		Timer _timer;

		protected override void EnableTimer()
		{
			_timer = new Timer(_ => Device.BeginInvokeOnMainThread(() => SendSignals()), null, 0, 16);
		}

		protected override void DisableTimer()
		{
			_timer?.Dispose();
			_timer = null;
		}
	}

	/// <summary>
	/// The system styles behind Device.Styles (TitleStyle, BodyStyle, ...), plain labels of fixed font sizes.
	/// </summary>
	public class HeadlessResourcesProvider : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources()
		{
			Headless.AttachApplication();
			var dict = new ResourceDictionary();
			dict[Device.Styles.TitleStyleKey] = LabelStyle(24);
			dict[Device.Styles.SubtitleStyleKey] = LabelStyle(16);
			dict[Device.Styles.BodyStyleKey] = LabelStyle(16);
			dict[Device.Styles.CaptionStyleKey] = LabelStyle(12);
			dict[Device.Styles.ListItemTextStyleKey] = LabelStyle(16);
			dict[Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14);
			return dict;
		}

		static Style LabelStyle(double fontSize) => new Style(typeof(Label))
		{
			Setters = { new Setter { Property = Label.FontSizeProperty, Value = fontSize } }
		};
	}

	/// <summary>
	/// Xamarin.Forms' image cache store, kept in a folder under the temp folder.
	/// </summary>
	public class HeadlessStorage : IIsolatedStorageFile
	{
		static readonly string Root = Path.Combine(Path.GetTempPath(), "xf-headless-store");

		static string Full(string path) => Path.Combine(Root, path.TrimStart('/'));

		public Task CreateDirectoryAsync(string path)
		{
			Directory.CreateDirectory(Full(path));
			return Task.CompletedTask;
		}

		public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

		public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

		public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) =>
			Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
			OpenFileAsync(path, mode, access, FileShare.Read);

		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Full(path)));
			return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
		}
	}
}
