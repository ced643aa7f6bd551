// Stand-in for the Android platform's part in showing pages, alerts, action sheets, prompts and URLs:
// pages get platform-enabled as they are shown, dialogs are printed and answered from Headless.Answers,
// Headless.OnDialog, or by default with cancel (an action sheet without cancel: its first button).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
	/// <summary>
	/// One alert, action sheet or prompt that a page shows; Answer(text) closes it.
	/// </summary>
	public class HeadlessDialog
	{
		public enum eKind { Alert, ActionSheet, Prompt }

		public eKind Kind { get; internal set; }
		public Page Page { get; internal set; }
		public string Title { get; internal set; }
		public string Message { get; internal set; }
		public string Accept { get; internal set; }
		public string Cancel { get; internal set; }
		public string Destruction { get; internal set; }
		public IReadOnlyList<string> Buttons { get; internal set; } = new string[0];
		public string InitialValue { get; internal set; }
		public bool IsAnswered { get; private set; }
		public string Answered { get; private set; }

		internal Action<string> Result;

		/// <summary>
		/// Alert: the accept text gives true, any other text false. Action sheet: the text of the button
		/// chosen (Cancel's text for cancel). Prompt: the text entered (null for cancel).
		/// </summary>
		public void Answer(string text)
		{
			if (IsAnswered)
				return;
			IsAnswered = true;
			Answered = text;
			Console.WriteLine("[answer] " + (text ?? "(cancel)"));
			Result(text);
		}

		/// <summary>
		/// Cancel; an action sheet without a cancel button takes its first button.
		/// </summary>
		public string DefaultAnswer
		{
			get
			{
				if (Kind == eKind.ActionSheet)
					return Cancel ?? Destruction ?? Buttons.FirstOrDefault();
				return Kind == eKind.Alert ? Cancel : null;
			}
		}

		public override string ToString()
		{
			var choices = Kind == eKind.Alert ? new[] { Accept, Cancel }
				: Kind == eKind.ActionSheet ? new[] { Destruction }.Concat(Buttons).Concat(new[] { Cancel }).ToArray()
				: new[] { Accept, Cancel };
			return $"[{Kind}] {Title}: {Message}" + (!string.IsNullOrEmpty(InitialValue) ? " (" + InitialValue + ")" : "")
				+ " [" + string.Join(" | ", choices.Where(c => c != null)) + "]";
		}
	}

	public static class Headless
	{
		internal static int MainThreadId;
		internal static SynchronizationContext MainContext;

		/// <summary>Answers for the next dialogs, taken in turn (see HeadlessDialog.Answer).</summary>
		public static readonly Queue<string> Answers = new Queue<string>();

		/// <summary>When set and Answers is empty, gets each dialog and answers it (now or later).</summary>
		public static Action<HeadlessDialog> OnDialog;

		/// <summary>Every dialog shown, in order.</summary>
		public static readonly List<HeadlessDialog> Dialogs = new List<HeadlessDialog>();

		/// <summary>Every URL the app asked to open, in order.</summary>
		public static readonly List<string> OpenedUrls = new List<string>();

		public static bool QuitRequested { get; internal set; }

		static readonly PropertyInfo IsPlatformEnabledProperty =
			typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

		static readonly object Subscriber = new object();

		/// <summary>
		/// Runs body on a main thread of its own, as Android's looper runs the app's UI code (tests do): what other
		/// threads post to the main thread (BeginInvokeOnMainThread, timers, await continuations) runs there one step
		/// at a time. Ends when body has ended and nothing was posted for a moment; the loop is then closed and what
		/// is posted to it later is dropped. An error in body or in a posted step fails the returned task.
		/// </summary>
		public static Task Run(Func<Task> body)
		{
			var result = new TaskCompletionSource<bool>();
			var thread = new Thread(() =>
			{
				var errors = new List<Exception>();
				var loop = new MainLoop(errors.Add);
				SynchronizationContext.SetSynchronizationContext(loop);
				Forms.Init();
				MainThreadId = loop.ThreadId;
				MainContext = loop;
				Task task = null;
				loop.Post(_ =>
				{
					try
					{
						task = body();
					}
					catch (Exception e)
					{
						task = Task.FromException(e);
					}
				}, null);
				var end = DateTime.UtcNow.AddMinutes(1);
				while ((task == null || !task.IsCompleted) && DateTime.UtcNow < end)
					loop.RunOne(TimeSpan.FromMilliseconds(50), out _, out _);
				while (DateTime.UtcNow < end && loop.RunOne(TimeSpan.FromMilliseconds(200), out _, out _))
				{
				}
				loop.Close();
				if (task == null || !task.IsCompleted)
					errors.Insert(0, new TimeoutException("The main thread's work did not end."));
				else if (task.IsFaulted)
					errors.InsertRange(0, task.Exception.InnerExceptions);
				else if (task.IsCanceled)
					errors.Insert(0, new TaskCanceledException(task));
				if (errors.Count > 0)
					result.SetException(errors.Count == 1 ? errors[0] : new AggregateException(errors));
				else
					result.SetResult(true);
			}) { IsBackground = true, Name = "main" };
			thread.Start();
			return result.Task;
		}

		internal static void OpenUrl(string url)
		{
			Console.WriteLine("[open-url] " + url);
			lock (OpenedUrls)
				OpenedUrls.Add(url);
		}

		internal static void SubscribeDialogs()
		{
			MessagingCenter.Subscribe<Page, AlertArguments>(Subscriber, "Xamarin.SendAlert", (page, args) =>
				ShowDialog(new HeadlessDialog
				{
					Kind = HeadlessDialog.eKind.Alert, Page = page, Title = args.Title, Message = args.Message,
					Accept = args.Accept, Cancel = args.Cancel,
					Result = text => args.SetResult(args.Accept != null && string.Equals(text, args.Accept, StringComparison.OrdinalIgnoreCase))
				}));
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(Subscriber, "Xamarin.ShowActionSheet", (page, args) =>
				ShowDialog(new HeadlessDialog
				{
					Kind = HeadlessDialog.eKind.ActionSheet, Page = page, Title = args.Title,
					Cancel = args.Cancel, Destruction = args.Destruction,
					Buttons = (args.Buttons ?? new string[0]).Where(b => b != null).ToList(),
					Result = text => args.SetResult(text)
				}));
			MessagingCenter.Subscribe<Page, PromptArguments>(Subscriber, "Xamarin.SendPrompt", (page, args) =>
				ShowDialog(new HeadlessDialog
				{
					Kind = HeadlessDialog.eKind.Prompt, Page = page, Title = args.Title, Message = args.Message,
					Accept = args.Accept, Cancel = args.Cancel, InitialValue = args.InitialValue,
					Result = text => args.SetResult(text)
				}));
		}

		static void ShowDialog(HeadlessDialog dialog)
		{
			lock (Dialogs)
				Dialogs.Add(dialog);
			Console.WriteLine(dialog.ToString());
			string answer = null;
			bool queued = false;
			lock (Answers)
				if (Answers.Count > 0)
				{
					answer = Answers.Dequeue();
					queued = true;
				}
			if (queued)
				dialog.Answer(answer);
			else if (OnDialog != null)
				OnDialog(dialog);
			else
				dialog.Answer(dialog.DefaultAnswer);
		}

		/// <summary>
		/// Called while an Application is being constructed (it asks for the system resources): follows
		/// it, so that its main page, pushed pages, modal pages and their views are platform-enabled, and
		/// pages get Appearing/Disappearing as they come on and leave the screen (as Android's renderers do).
		/// </summary>
		internal static void AttachApplication()
		{
			var app = Application.Current;
			if (app == null)
				return;
			app.DescendantAdded += (s, e) => Enable(e.Element);
			app.ModalPushing += (s, e) => Enable(e.Modal);
			app.ModalPushed += (s, e) =>
			{
				var stack = app.MainPage.Navigation.ModalStack;
				Disappear(stack.Count > 1 ? stack[stack.Count - 2] : app.MainPage);
				Show(e.Modal);
			};
			app.ModalPopped += (s, e) =>
			{
				Disappear(e.Modal);
				var stack = app.MainPage.Navigation.ModalStack;
				Appear(stack.Count > 0 ? stack[stack.Count - 1] : app.MainPage);
			};
			app.PropertyChanging += (s, e) =>
			{
				if (e.PropertyName == nameof(Application.MainPage) && app.MainPage != null)
					Disappear(app.MainPage);
			};
			app.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName != nameof(Application.MainPage) || app.MainPage == null)
					return;
				// On Android a new main page appears once its view is attached, after the step that set it
				// (the activity's start, a service callback): on a main loop it appears after the current step.
				var page = app.MainPage;
				if (MainContext is MainLoop loop && Thread.CurrentThread.ManagedThreadId == loop.ThreadId)
				{
					Layout(page);
					loop.Post(_ =>
					{
						if (app.MainPage == page)
							Appear(page);
					}, null);
				}
				else
					Show(page);
			};
		}

		static void Appear(Page page) => ((IPageController)page).SendAppearing();

		static void Disappear(Page page) => ((IPageController)page).SendDisappearing();

		/// <summary>
		/// While a navigation page is on screen, a pushed page appears over the one before and a popped
		/// page leaves for the one below.
		/// </summary>
		static void FollowNavigation(NavigationPage nav)
		{
			bool shown = false;
			nav.Appearing += (s, e) => shown = true;
			nav.Disappearing += (s, e) => shown = false;
			nav.Pushed += (s, e) =>
			{
				if (!shown)
					return;
				var stack = nav.Navigation.NavigationStack;
				if (stack.Count > 1)
					Disappear(stack[stack.Count - 2]);
				Appear(e.Page);
			};
			nav.Popped += (s, e) =>
			{
				if (!shown)
					return;
				Disappear(e.Page);
				Appear(nav.CurrentPage);
			};
			nav.PoppedToRoot += (s, e) =>
			{
				if (!shown)
					return;
				foreach (var page in ((PoppedToRootEventArgs)e).PoppedPages)
					Disappear(page);
				Appear(nav.CurrentPage);
			};
		}

		/// <summary>
		/// Marks the element and everything below it platform-enabled (what a renderer does on Android),
		/// so that alerts arrive, views get sizes and layout runs, and creates the renderers the app exports
		/// for them; a page keeps enabling what is added later.
		/// </summary>
		public static void Enable(Element element)
		{
			if (element is VisualElement ve && !ve.IsPlatformEnabledInternal())
			{
				IsPlatformEnabledProperty.SetValue(ve, true);
				Platform.CreateRendererWithContext(ve, Forms.Context);
				if (element is Page page && page.RealParentIsNull())
					page.DescendantAdded += (s, e) => Enable(e.Element);
				if (element is NavigationPage nav)
					FollowNavigation(nav);
			}
			foreach (var child in ((IElementController)element).LogicalChildren.ToList())
				Enable(child);
		}

		/// <summary>
		/// Shows a page as the whole screen: enables it, lays it out at the screen size and lets it appear.
		/// </summary>
		public static void Show(Page page)
		{
			Layout(page);
			Appear(page);
		}

		static void Layout(Page page)
		{
			Enable(page);
			var screen = Device.Info.ScaledScreenSize;
			page.Layout(new Rectangle(0, 0, screen.Width, screen.Height));
		}

		/// <summary>
		/// Turns the screen (portrait/landscape) and lays the main page out again.
		/// </summary>
		public static void Rotate()
		{
			(Device.Info as HeadlessDeviceInfo)?.Rotate();
			if (Application.Current?.MainPage != null)
				Show(Application.Current.MainPage);
		}

		static bool IsPlatformEnabledInternal(this VisualElement ve) => (bool)IsPlatformEnabledProperty.GetValue(ve);

		static bool RealParentIsNull(this Page page) => page.Parent == null;
	}
}
