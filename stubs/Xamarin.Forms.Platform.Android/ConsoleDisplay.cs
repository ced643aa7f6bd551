// Stand-in for the phone's display and touch screen: after every step it prints the current page (title, tabs,
// toolbar items, its views as numbered lines, the open dialog) and reads commands from a TextReader:
// tap N, tap N X Y (a canvas), text N VALUE, toggle N, pick N INDEX, menu N, tab N, flyout, answer TEXT, back, up, rotate,
// draw N FILE.png, gps LAT LON [ALT [SATS]], compass DEGREES, pan N X1 Y1 X2 Y2 ..., photo [FILE.png], open FILE, quit.
// While a dialog is open, the commands that touch the page are refused, as a modal dialog does. Plain
// text, no styling; Xamarin.Forms does the layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Xamarin.Forms.Platform.Android
{
	public class ConsoleDisplay
	{
		readonly TextReader _in;
		readonly TextWriter _out;
		readonly List<HeadlessDialog> _dialogs = new List<HeadlessDialog>();
		readonly List<object> _lines = new List<object>();
		readonly List<ToolbarItem> _toolbar = new List<ToolbarItem>();
		readonly List<Page> _tabs = new List<Page>();
		MultiPage<Page> _tabbedPage;
		Page _flyoutPage;
		MainLoop _loop;
		volatile bool _dirty;
		bool _quit;
		bool _hasPending;
		string _pendingCommand;

		public ConsoleDisplay(TextReader input, TextWriter output)
		{
			_in = input;
			_out = output;
		}

		/// <summary>`gps LAT LON [ALT [SATS]]` hands the fix and the satellites used in it on to this (the Android host's GPS device).</summary>
		public Action<double, double, double?, int?> Gps { get; set; }

		/// <summary>`compass DEGREES` hands the heading on to this (the device's compass).</summary>
		public Action<double> Compass { get; set; }

		/// <summary>`photo [FILE.png]` hands the picture on to this (the Android host's camera app); no file cancels.</summary>
		public Action<string> Photo { get; set; }

		/// <summary>`open FILE` hands the file on to this (another app opening it with this one).</summary>
		public Action<string> Open { get; set; }

		/// <summary>`back` calls this (the activity's OnBackPressed); without it the pages get the back key.</summary>
		public Action Back { get; set; }

		/// <summary>`quit` (and the end of the input) calls this before the console stops (the activity's pause and destroy).</summary>
		public Action Quit { get; set; }

		/// <summary>Writes each command read before its result (for input that is not typed).</summary>
		public bool Echo { get; set; }

		/// <summary>How long the screen must stay quiet after a step before it is printed.</summary>
		public TimeSpan SettleTime { get; set; } = TimeSpan.FromMilliseconds(150);

		/// <summary>
		/// Makes the calling thread the main thread (a loop that runs what is posted to it, as Android's
		/// looper does), runs start on it (the host starts the activity there), then prints and reads
		/// commands until quit or the end of the input.
		/// </summary>
		public void Run(Action start = null)
		{
			var previousContext = SynchronizationContext.Current;
			var previousOnDialog = Headless.OnDialog;
			_loop = new MainLoop(e => _out.WriteLine("[error] " + e));
			SynchronizationContext.SetSynchronizationContext(_loop);
			Headless.MainThreadId = _loop.ThreadId;
			Headless.MainContext = _loop;
			Headless.OnDialog = OnDialog;
			var next = new SemaphoreSlim(0);
			try
			{
				if (start != null)
					_loop.Post(_ => start(), null);
				Settle();
				Print();
				var reader = new Thread(() =>
				{
					while (true)
					{
						var line = _in.ReadLine();
						_loop.PostCommand(line);
						if (line == null)
							return;
						next.Wait();
					}
				}) { IsBackground = true, Name = "console input" };
				reader.Start();
				while (!_quit && !Headless.QuitRequested)
				{
					bool ran, isCommand = _hasPending;
					string command = _pendingCommand;
					_hasPending = false;
					ran = isCommand || _loop.RunOne(TimeSpan.FromMilliseconds(100), out isCommand, out command);
					if (isCommand)
					{
						if (Echo && command != null)
							_out.WriteLine("> " + command);
						Execute(command);
						Settle();
						if (!_quit)
							Print();
						next.Release();
					}
					else if (ran && _dirty)
					{
						Settle();
						Print();
					}
				}
			}
			finally
			{
				_loop.Close();
				Headless.OnDialog = previousOnDialog;
				SynchronizationContext.SetSynchronizationContext(previousContext);
			}
		}

		void OnDialog(HeadlessDialog dialog)
		{
			lock (_dialogs)
				_dialogs.Add(dialog);
			_dirty = true;
		}

		/// <summary>Runs what the step posted until nothing more comes for SettleTime (at most 3 s).</summary>
		void Settle()
		{
			var end = DateTime.UtcNow.AddSeconds(3);
			while (DateTime.UtcNow < end && _loop.RunOne(SettleTime, out bool isCommand, out string command))
			{
				// A command read meanwhile waits for its turn in the main loop.
				if (isCommand)
				{
					_hasPending = true;
					_pendingCommand = command;
					return;
				}
			}
		}

		/// <summary>Carries out one command line; quit (or null, the end of the input) stops the console.</summary>
		public void Execute(string line)
		{
			if (line == null)
			{
				DoQuit();
				return;
			}
			var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0)
				return;
			string rest = line.Trim().Length > parts[0].Length ? line.Trim().Substring(parts[0].Length).Trim() : "";
			try
			{
				if (Array.IndexOf(PageCommands, parts[0].ToLowerInvariant()) >= 0 && OldestDialog() != null)
					throw new InvalidOperationException("a dialog is open: the page under it takes no touch; answer it first");
				switch (parts[0].ToLowerInvariant())
				{
					case "tap": if (parts.Length > 2) TouchCanvas(Line(parts), parts[2]); else Tap(Line(parts)); break;
					case "text": SetText(Line(parts), parts.Length > 2 ? parts[2] : ""); break;
					case "toggle": Toggle(Line(parts)); break;
					case "pick": Pick(Line(parts), parts.Length > 2 ? int.Parse(parts[2], CultureInfo.InvariantCulture) : -1); break;
					case "menu": ((IMenuItemController)Item(_toolbar, parts, "toolbar item")).Activate(); break;
					case "tab": SelectTab(Item(_tabs, parts, "tab")); break;
					case "flyout": ToggleFlyout(); break;
					case "answer": AnswerDialog(rest); break;
					case "back": DoBack(); break;
					case "up": DoUp(); break;
					case "rotate": Rotate(); break;
					case "draw": Draw(Item(_lines, parts, "line"), parts.Length > 2 ? parts[2] : "screen.png"); break;
					case "gps": SendGps(rest); break;
					case "compass": SendCompass(rest); break;
					case "pan": Pan(Line(parts), rest); break;
					case "photo": (Photo ?? throw new InvalidOperationException("no camera here"))(rest); break;
					case "open": (Open ?? throw new InvalidOperationException("no other app here"))(rest); break;
					case "quit": DoQuit(); break;
					default: _out.WriteLine("commands: tap N, tap N X Y, text N VALUE, toggle N, pick N INDEX, menu N, tab N, flyout, answer TEXT, back, up, rotate, draw N FILE.png, gps LAT LON [ALT [SATS]], compass DEGREES, pan N X1 Y1 X2 Y2 ..., photo [FILE.png], open FILE, quit"); break;
				}
			}
			catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException)
			{
				_out.WriteLine("[?] " + e.Message);
			}
			catch (Exception e)
			{
				_out.WriteLine("[error] " + (e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e));
			}
		}

		/// <summary>The commands that touch the page; an open dialog (modal, as on Android) refuses them.</summary>
		static readonly string[] PageCommands = { "tap", "text", "toggle", "pick", "menu", "tab", "flyout", "up", "pan" };

		/// <summary>The oldest dialog still open, or null.</summary>
		HeadlessDialog OldestDialog()
		{
			lock (_dialogs)
			{
				_dialogs.RemoveAll(d => d.IsAnswered);
				return _dialogs.FirstOrDefault();
			}
		}

		/// <summary>The element of a numbered line, for a touch: none comes through to a disabled one or one inside a disabled parent (as Android's renderers hold the touch back).</summary>
		object Line(string[] parts)
		{
			var target = Item(_lines, parts, "line");
			if (IsOff(target as Element ?? (target as ListRow)?.List))
				throw new InvalidOperationException("(off)");
			return target;
		}

		static bool IsOff(Element element)
		{
			for (var e = element; e != null; e = e.Parent)
				if (e is VisualElement v && !v.IsEnabled)
					return true;
			return false;
		}

		static T Item<T>(List<T> list, string[] parts, string what)
		{
			if (parts.Length < 2 || !int.TryParse(parts[1], out int n) || n < 1 || n > list.Count)
				throw new ArgumentException($"no {what} {(parts.Length < 2 ? "given" : parts[1])}");
			return list[n - 1];
		}

		void DoQuit()
		{
			_quit = true;
			Quit?.Invoke();
		}

		// ---- the screen

		/// <summary>The page on screen: the top modal page or the main page, down through navigation, tabs and flyout.</summary>
		public Page CurrentPage
		{
			get
			{
				var chain = PageChain();
				return chain.Count > 0 ? chain[chain.Count - 1] : null;
			}
		}

		List<Page> PageChain()
		{
			var chain = new List<Page>();
			var main = Application.Current?.MainPage;
			if (main == null)
				return chain;
			var modals = main.Navigation.ModalStack;
			var page = modals.Count > 0 ? modals[modals.Count - 1] : main;
			while (page != null)
			{
				chain.Add(page);
				switch (page)
				{
					case NavigationPage nav: page = nav.CurrentPage; break;
					case MultiPage<Page> multi: page = multi.CurrentPage; break;
					case FlyoutPage flyout: page = flyout.IsPresented ? flyout.Flyout : flyout.Detail; break;
					default: page = null; break;
				}
			}
			return chain;
		}

		/// <summary>Prints the current page with numbered lines and the open dialog.</summary>
		public void Print()
		{
			_dirty = false;
			_lines.Clear();
			_toolbar.Clear();
			_tabs.Clear();
			_tabbedPage = null;
			_flyoutPage = null;
			var chain = PageChain();
			if (chain.Count == 0)
			{
				_out.WriteLine("==== (no page)");
				PrintDialogs();
				return;
			}
			var screen = Device.Info.ScaledScreenSize;
			foreach (var p in chain)
				if (p.Width <= 0 || p.Height <= 0)
					p.Layout(new Rectangle(0, 0, screen.Width, screen.Height));
			var page = chain[chain.Count - 1];
			var title = chain.Select(p => p.Title).LastOrDefault(t => !string.IsNullOrEmpty(t));
			_out.WriteLine($"==== {title ?? page.GetType().Name}  [{page.GetType().Name}, {screen.Width}x{screen.Height}]");
			foreach (var p in chain)
			{
				if (p is MultiPage<Page> multi)
				{
					_tabbedPage = multi;
					_tabs.AddRange(multi.Children);
				}
				if (p is FlyoutPage)
					_flyoutPage = p;
				_toolbar.AddRange(p.ToolbarItems);
			}
			if (_tabs.Count > 0)
				_out.WriteLine("tabs: " + string.Join("  ", _tabs.Select((t, i) => $"{(t == _tabbedPage.CurrentPage ? "*" : "")}{i + 1} {t.Title}")));
			if (_flyoutPage != null)
				_out.WriteLine("flyout: " + (IsPresented(_flyoutPage) ? "open" : "closed") + " (flyout: open/close)");
			if (_toolbar.Count > 0)
				_out.WriteLine("menu: " + string.Join("  ", _toolbar.Select((t, i) => $"{i + 1} {t.Text ?? FileName(t.IconImageSource)}{(t.IsEnabled ? "" : " (off)")}")));
			if (page is ContentPage content && content.Content != null)
				Walk(content.Content, 0);
			else if (!(page is NavigationPage) && !(page is MultiPage<Page>))
				foreach (var child in ((IElementController)page).LogicalChildren.OfType<View>())
					Walk(child, 0);
			PrintDialogs();
		}

		void PrintDialogs()
		{
			lock (_dialogs)
			{
				_dialogs.RemoveAll(d => d.IsAnswered);
				foreach (var d in _dialogs)
				{
					var choices = Choices(d);
					_out.WriteLine($"dialog {d.Kind}: {d.Title}" + (string.IsNullOrEmpty(d.Message) ? "" : " - " + d.Message)
						+ (string.IsNullOrEmpty(d.InitialValue) ? "" : $" [{d.InitialValue}]"));
					_out.WriteLine("  answer: " + string.Join("  ", choices.Select((c, i) => $"{i + 1} {c}"))
						+ (d.Kind == HeadlessDialog.eKind.Prompt ? "  (or: answer text TEXT)" : ""));
				}
			}
		}

		static List<string> Choices(HeadlessDialog d)
		{
			var list = new List<string>();
			if (d.Kind == HeadlessDialog.eKind.ActionSheet)
			{
				list.Add(d.Destruction);
				list.AddRange(d.Buttons);
				list.Add(d.Cancel);
			}
			else
			{
				list.Add(d.Accept);
				list.Add(d.Cancel);
			}
			return list.Where(c => c != null).ToList();
		}

		void Add(int depth, object target, string text)
		{
			_lines.Add(target);
			_out.WriteLine($"{_lines.Count,3} {new string(' ', depth * 2)}{text}");
		}

		void Walk(Element element, int depth)
		{
			if (element is VisualElement ve && !ve.IsVisible)
				return;
			var view = element as View;
			var tap = view != null && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " (tap)" : "";
			string off = IsOff(element) ? " (off)" : "";
			switch (element)
			{
				case Label label:
					Add(depth, label, "label: " + (label.Text ?? label.FormattedText?.ToString()) + tap);
					return;
				case Button button:
					Add(depth, button, $"button: [{button.Text ?? FileName(button.ImageSource)}]{off}");
					return;
				case ImageButton imageButton:
					Add(depth, imageButton, $"image button: [{FileName(imageButton.Source)}]{off}");
					return;
				case Entry entry:
					Add(depth, entry, $"entry: \"{(entry.IsPassword ? new string('*', (entry.Text ?? "").Length) : entry.Text)}\"" + Placeholder(entry.Placeholder) + off);
					return;
				case Editor editor:
					Add(depth, editor, $"editor: \"{editor.Text}\"" + Placeholder(editor.Placeholder) + off);
					return;
				case SearchBar search:
					Add(depth, search, $"search: \"{search.Text}\"" + Placeholder(search.Placeholder) + off);
					return;
				case Switch sw:
					Add(depth, sw, "switch: " + (sw.IsToggled ? "on" : "off") + off);
					return;
				case CheckBox check:
					Add(depth, check, "checkbox: " + (check.IsChecked ? "[x]" : "[ ]") + off);
					return;
				case Picker picker:
					var items = PickerItems(picker);
					Add(depth, picker, $"picker: {(picker.SelectedIndex >= 0 && picker.SelectedIndex < items.Count ? items[picker.SelectedIndex] : "(none)")}"
						+ $"  [{string.Join(", ", items.Select((s, i) => i + " " + s))}]" + Placeholder(picker.Title) + off);
					return;
				case DatePicker date:
					Add(depth, date, "date: " + date.Date.ToString(string.IsNullOrEmpty(date.Format) ? "d" : date.Format) + off);
					return;
				case TimePicker time:
					Add(depth, time, "time: " + time.Time + off);
					return;
				case Slider slider:
					Add(depth, slider, $"slider: {slider.Value} ({slider.Minimum}..{slider.Maximum})" + off);
					return;
				case Stepper stepper:
					Add(depth, stepper, $"stepper: {stepper.Value} ({stepper.Minimum}..{stepper.Maximum})" + off);
					return;
				case ProgressBar progress:
					Add(depth, progress, $"progress: {progress.Progress:P0}");
					return;
				case ActivityIndicator busy:
					if (busy.IsRunning)
						Add(depth, busy, "busy...");
					return;
				case Image image:
					Add(depth, image, "image: " + FileName(image.Source) + (image.Rotation != 0 ? $" (turned {image.Rotation:0.#}°)" : "") + tap);
					return;
				case ListView list:
					WalkList(list, depth);
					return;
				case TableView table:
					Add(depth, table, "table: " + table.Root?.Title);
					foreach (var section in table.Root ?? new TableRoot())
					{
						if (!string.IsNullOrEmpty(section.Title))
							_out.WriteLine($"    {new string(' ', depth * 2)}-- {section.Title}");
						foreach (var cell in section)
							Add(depth + 1, cell, "row: " + CellText(cell));
					}
					return;
				case ItemsView itemsView:
					Add(depth, itemsView, "list:");
					foreach (var item in (itemsView.ItemsSource ?? new object[0]).Cast<object>())
						Add(depth + 1, item, "row: " + ItemText(itemsView.ItemTemplate, item));
					return;
				case WebView web:
					Add(depth, web, "web: " + (web.Source as UrlWebViewSource)?.Url);
					return;
			}
			if (view != null && view.GetType().GetMethod("Snapshot", Type.EmptyTypes) != null)
			{
				Add(depth, view, $"canvas {view.Width:0}x{view.Height:0}" + tap);
				return;
			}
			if (tap != "")
			{
				Add(depth, view, "tap area: " + string.Join(" | ", Texts(view)));
				depth++;
			}
			foreach (var child in ((IElementController)element).LogicalChildren)
				Walk(child, depth);
		}

		void WalkList(ListView list, int depth)
		{
			Add(depth, list, "list:" + (list.IsRefreshing ? " (refreshing)" : ""));
			var templated = (ITemplatedItemsList<Cell>)list.TemplatedItems;
			if (list.IsGroupingEnabled)
			{
				for (int g = 0; g < templated.Count; g++)
				{
					var group = templated.GetGroup(g);
					_out.WriteLine($"    {new string(' ', depth * 2)}-- {(group.HeaderContent != null ? CellText(group.HeaderContent) : group.Name)}");
					for (int i = 0; i < group.Count; i++)
						Add(depth + 1, new ListRow(list, g, i), "row: " + CellText(group[i]) + Selected(list, group[i]));
				}
			}
			else
				for (int i = 0; i < templated.Count; i++)
					Add(depth + 1, new ListRow(list, 0, i), "row: " + CellText(templated[i]) + Selected(list, templated[i]));
		}

		static string Selected(ListView list, Cell cell) =>
			list.SelectedItem != null && Equals(list.SelectedItem, cell.BindingContext) ? "  *" : "";

		static string Placeholder(string text) => string.IsNullOrEmpty(text) ? "" : $" ({text})";

		static List<string> PickerItems(Picker picker)
		{
			if (picker.ItemsSource == null)
				return picker.Items.ToList();
			var list = new List<string>();
			foreach (var item in picker.ItemsSource)
				list.Add(picker.ItemDisplayBinding is Binding b && !string.IsNullOrEmpty(b.Path)
					? item?.GetType().GetProperty(b.Path)?.GetValue(item)?.ToString() : item?.ToString());
			return list;
		}

		static string FileName(ImageSource source)
		{
			switch (source)
			{
				case FileImageSource file: return file.File;
				case UriImageSource uri: return uri.Uri?.ToString();
				case FontImageSource font: return font.Glyph;
				case null: return "";
				default: return source.GetType().Name;
			}
		}

		static string CellText(Cell cell)
		{
			switch (cell)
			{
				case TextCell text: return text.Text + (string.IsNullOrEmpty(text.Detail) ? "" : " | " + text.Detail);
				case SwitchCell sw: return sw.Text + ": " + (sw.On ? "on" : "off");
				case EntryCell entry: return entry.Label + ": \"" + entry.Text + "\"";
				case ViewCell viewCell: return string.Join(" | ", Texts(viewCell.View));
				default: return cell?.BindingContext?.ToString();
			}
		}

		static string ItemText(DataTemplate template, object item)
		{
			if (template is DataTemplateSelector selector)
				template = selector.SelectTemplate(item, null);
			var content = template?.CreateContent();
			if (content is BindableObject bindable)
				bindable.BindingContext = item;
			return content is Cell cell ? CellText(cell) : content is View view ? string.Join(" | ", Texts(view)) : item?.ToString();
		}

		/// <summary>The texts a view shows (its labels, buttons and entries), in order.</summary>
		static IEnumerable<string> Texts(Element element)
		{
			if (element == null || element is VisualElement ve && !ve.IsVisible)
				yield break;
			string text = element switch
			{
				Label l => l.Text ?? l.FormattedText?.ToString(),
				Button b => b.Text,
				Entry e => e.Text,
				_ => null
			};
			if (!string.IsNullOrEmpty(text))
				yield return text;
			foreach (var child in ((IElementController)element).LogicalChildren)
				foreach (var t in Texts(child))
					yield return t;
		}

		// ---- touch and keys

		void Tap(object target)
		{
			switch (target)
			{
				case Button button when button.IsEnabled:
					((IButtonController)button).SendClicked();
					return;
				case ImageButton imageButton when imageButton.IsEnabled:
					((IButtonController)imageButton).SendClicked();
					return;
				case ListRow row:
					row.List.NotifyRowTapped(row.Group, row.Index);
					return;
				case Cell cell:
					typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(cell, null);
					return;
				case SearchBar search:
					search.OnSearchButtonPressed();
					return;
				case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
					foreach (var gesture in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
						gesture.SendTapped(view);
					return;
				case VisualElement ve when !ve.IsEnabled:
					_out.WriteLine("(off)");
					return;
			}
			// A collection view row: tapping it selects it.
			var items = _lines.OfType<SelectableItemsView>().LastOrDefault(v => v.ItemsSource != null && v.ItemsSource.Cast<object>().Contains(target));
			if (items != null)
			{
				items.SelectedItem = target;
				return;
			}
			_out.WriteLine("(nothing to tap there)");
		}

		/// <summary>A finger pressed and released at pixel X,Y of a canvas view, as the touch screen delivers it (its SendTouch).</summary>
		static void TouchCanvas(object target, string xy)
		{
			var send = target?.GetType().GetMethod("SendTouch");
			var at = xy.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			if (send == null || at.Length != 2)
				throw new ArgumentException("tap N X Y: a canvas line and a pixel of it");
			// SKTouchEventArgs(id, SKTouchAction, SKPoint), called by name (SkiaSharp is the app's)
			var ctor = send.GetParameters()[0].ParameterType.GetConstructors().Single(c => c.GetParameters().Length == 3);
			var types = ctor.GetParameters().Select(p => p.ParameterType).ToArray();
			var point = Activator.CreateInstance(types[2], at[0], at[1]);
			foreach (var action in new[] { "Pressed", "Released" })
				send.Invoke(target, new[] { ctor.Invoke(new[] { 1L, Enum.Parse(types[1], action), point }) });
		}

		static void SetText(object target, string value)
		{
			switch (target)
			{
				case Entry entry:
					entry.Text = value;
					entry.SendCompleted();
					return;
				case Editor editor:
					editor.Text = value;
					editor.SendCompleted();
					return;
				case SearchBar search:
					search.Text = value;
					return;
				case Slider slider:
					slider.Value = double.Parse(value, CultureInfo.InvariantCulture);
					return;
				case Stepper stepper:
					stepper.Value = double.Parse(value, CultureInfo.InvariantCulture);
					return;
				case DatePicker date:
					date.Date = DateTime.Parse(value, CultureInfo.InvariantCulture);
					return;
				case TimePicker time:
					time.Time = TimeSpan.Parse(value, CultureInfo.InvariantCulture);
					return;
				default:
					throw new ArgumentException("that line takes no text");
			}
		}

		static void Toggle(object target)
		{
			if (target is Switch sw)
				sw.IsToggled = !sw.IsToggled;
			else if (target is CheckBox check)
				check.IsChecked = !check.IsChecked;
			else if (target is SwitchCell cell)
				cell.On = !cell.On;
			else
				throw new ArgumentException("that line is no switch");
		}

		static void Pick(object target, int index)
		{
			if (!(target is Picker picker))
				throw new ArgumentException("that line is no picker");
			if (index < -1 || index >= PickerItems(picker).Count)
				throw new ArgumentException("no item " + index);
			picker.SelectedIndex = index;
		}

		/// <summary>As Android's tab bar: the tab left disappears, the chosen one becomes the current page and appears.</summary>
		void SelectTab(Page tab)
		{
			var left = _tabbedPage.CurrentPage;
			if (left == tab)
				return;
			if (left != null)
				((IPageController)left).SendDisappearing();
			_tabbedPage.CurrentPage = tab;
			((IPageController)tab).SendAppearing();
		}

		void ToggleFlyout()
		{
			if (_flyoutPage is FlyoutPage flyout)
				flyout.IsPresented = !flyout.IsPresented;
			else
				throw new ArgumentException("no flyout on this page");
		}

		static bool IsPresented(Page page) => page is FlyoutPage f && f.IsPresented;

		/// <summary>
		/// Answers the oldest open dialog: with a choice's text or number, a prompt also with `text VALUE`;
		/// `answer` alone cancels.
		/// </summary>
		void AnswerDialog(string text)
		{
			var dialog = OldestDialog();
			if (dialog == null)
				throw new ArgumentException("no dialog open");
			var choices = Choices(dialog);
			string answer;
			if (string.IsNullOrEmpty(text))
				answer = dialog.DefaultAnswer;
			else if (dialog.Kind == HeadlessDialog.eKind.Prompt)
			{
				if (text.StartsWith("text ", StringComparison.OrdinalIgnoreCase))
					answer = text.Substring(5);
				else if (text == "1" || string.Equals(text, dialog.Accept, StringComparison.OrdinalIgnoreCase))
					answer = dialog.InitialValue ?? "";
				else if (text == "2" || string.Equals(text, dialog.Cancel, StringComparison.OrdinalIgnoreCase))
					answer = null;
				else
					answer = text;
			}
			else if (!choices.Contains(text) && int.TryParse(text, out int n) && n >= 1 && n <= choices.Count)
				answer = choices[n - 1];
			else
				answer = choices.FirstOrDefault(c => string.Equals(c, text, StringComparison.OrdinalIgnoreCase)) ?? text;
			dialog.Answer(answer);
		}

		void DoBack()
		{
			if (Back != null)
			{
				Back();
				return;
			}
			// As Xamarin.Forms' activity does: the top modal page or the main page gets the key; nobody takes it: the app ends.
			var main = Application.Current?.MainPage;
			if (main == null)
			{
				DoQuit();
				return;
			}
			var modals = main.Navigation.ModalStack;
			if (modals.Count > 0)
			{
				if (!modals[modals.Count - 1].SendBackButtonPressed())
					main.Navigation.PopModalAsync();
			}
			else if (!main.SendBackButtonPressed())
				DoQuit();
		}

		/// <summary>The title bar's back arrow: closes the top modal page, else goes back one page in the navigation page.</summary>
		static void DoUp()
		{
			var main = Application.Current?.MainPage;
			if (main == null)
				return;
			if (main.Navigation.ModalStack.Count > 0)
				main.Navigation.PopModalAsync();
			else if (main.Navigation.NavigationStack.Count > 1)
				main.Navigation.PopAsync();
		}

		static void Rotate()
		{
			Headless.Rotate();
			var main = Application.Current?.MainPage;
			if (main == null)
				return;
			var screen = Device.Info.ScaledScreenSize;
			foreach (var modal in main.Navigation.ModalStack)
				modal.Layout(new Rectangle(0, 0, screen.Width, screen.Height));
		}

		void SendGps(string args)
		{
			var values = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
				.Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			if (values.Length < 2)
				throw new ArgumentException("gps LAT LON [ALT [SATS]]");
			if (Gps == null)
				throw new InvalidOperationException("no GPS device here");
			Gps(values[0], values[1], values.Length > 2 ? values[2] : (double?)null, values.Length > 3 ? (int)values[3] : (int?)null);
		}

		void SendCompass(string args)
		{
			if (Compass == null)
				throw new InvalidOperationException("no compass here");
			Compass(double.Parse(args, CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// A finger over the view's renderer: down at the first point, moving through the others, up at the last
		/// (points in the view's units).
		/// </summary>
		static void Pan(object target, string args)
		{
			var values = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)
				.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			if (values.Length < 4 || values.Length % 2 != 0)
				throw new ArgumentException("pan N X1 Y1 X2 Y2 [X3 Y3 ...]");
			var view = Platform.GetRenderer(target as VisualElement)?.View ?? throw new ArgumentException("that line takes no finger");
			for (int i = 0; i < values.Length; i += 2)
			{
				var action = i == 0 ? global::Android.Views.MotionEventActions.Down : global::Android.Views.MotionEventActions.Move;
				view.OnTouchEvent(global::Android.Views.MotionEvent.Obtain(0, i, action, values[i], values[i + 1], 0));
			}
			view.OnTouchEvent(global::Android.Views.MotionEvent.Obtain(0, values.Length, global::Android.Views.MotionEventActions.Up,
				values[values.Length - 2], values[values.Length - 1], 0));
		}

		/// <summary>Writes what a canvas view shows (its Snapshot) or an image's picture to a PNG file.</summary>
		void Draw(object target, string file)
		{
			byte[] png;
			var snapshot = target?.GetType().GetMethod("Snapshot", Type.EmptyTypes);
			if (snapshot != null)
			{
				var bitmap = snapshot.Invoke(target, null);
				if (bitmap == null)
					throw new InvalidOperationException("the canvas has no size yet");
				png = EncodePng(bitmap);
				(bitmap as IDisposable)?.Dispose();
			}
			else if (Platform.GetRenderer(target as VisualElement) is IVisualElementRenderer renderer)
				png = RendererPng(renderer);
			else if (target is Image image)
				png = ImageBytes(image.Source);
			else if (target is ImageButton imageButton)
				png = ImageBytes(imageButton.Source);
			else
				throw new ArgumentException("that line is no canvas or image");
			File.WriteAllBytes(file, png);
			_out.WriteLine($"[drawn] {Path.GetFullPath(file)} ({png.Length} bytes)");
		}

		/// <summary>What the element's renderer draws, at the element's size, as a PNG file.</summary>
		static byte[] RendererPng(IVisualElementRenderer renderer)
		{
			int w = (int)Math.Round(renderer.Element.Width), h = (int)Math.Round(renderer.Element.Height);
			if (w <= 0 || h <= 0)
				throw new InvalidOperationException("the view has no size yet");
			var bitmap = global::Android.Graphics.Bitmap.CreateBitmap(w, h, global::Android.Graphics.Bitmap.Config.Argb8888);
			renderer.View.Draw(new global::Android.Graphics.Canvas(bitmap));
			using (var ms = new MemoryStream())
			{
				bitmap.Compress(global::Android.Graphics.Bitmap.CompressFormat.Png, 100, ms);
				return ms.ToArray();
			}
		}

		/// <summary>SKBitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray(), called by name (SkiaSharp is the app's).</summary>
		static byte[] EncodePng(object bitmap)
		{
			var encode = bitmap.GetType().GetMethods().First(m => m.Name == "Encode" && m.GetParameters().Length == 2
				&& m.GetParameters()[0].ParameterType.IsEnum && m.ReturnType.Name == "SKData");
			var format = Enum.Parse(encode.GetParameters()[0].ParameterType, "Png");
			var data = encode.Invoke(bitmap, new[] { format, (object)100 });
			var bytes = (byte[])data.GetType().GetMethod("ToArray", Type.EmptyTypes).Invoke(data, null);
			(data as IDisposable)?.Dispose();
			return bytes;
		}

		static byte[] ImageBytes(ImageSource source)
		{
			byte[] bytes;
			switch (source)
			{
				case FileImageSource file:
					bytes = File.ReadAllBytes(file.File);
					break;
				case StreamImageSource stream:
					using (var s = stream.Stream(CancellationToken.None).GetAwaiter().GetResult())
					using (var ms = new MemoryStream())
					{
						s.CopyTo(ms);
						bytes = ms.ToArray();
					}
					break;
				default:
					throw new ArgumentException("no picture to draw: " + FileName(source));
			}
			// Any other format goes through SkiaSharp, when the app has it loaded.
			var skBitmap = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("SkiaSharp.SKBitmap")).FirstOrDefault(t => t != null);
			bool isPng = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
			if (isPng || skBitmap == null)
				return bytes;
			var decoded = skBitmap.GetMethod("Decode", new[] { typeof(byte[]) }).Invoke(null, new object[] { bytes });
			if (decoded == null)
				throw new InvalidOperationException("the picture cannot be read");
			var png = EncodePng(decoded);
			(decoded as IDisposable)?.Dispose();
			return png;
		}

		/// <summary>One row of a list view on screen.</summary>
		sealed class ListRow
		{
			public ListRow(ListView list, int group, int index)
			{
				List = list;
				Group = group;
				Index = index;
			}

			public ListView List { get; }
			public int Group { get; }
			public int Index { get; }
		}
	}
}
