using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brinorel.MapEngine.Layer;
using BraroTec.Helper;
using BraroTec.Maps;
using LanraVia.Db;
using LanraVia.Localization;
using SQLite;
using Xamarin.Forms;
using static LanraVia.Db.EnumsConsts;

namespace BraroTec.Db
{
	/// <summary>
	/// Editor of one mark: a tab for each ITabbedPageControl page that fits the mark's datatype.
	/// Leaving the page saves the changes; the toolbar shows the mark on the map or deletes it.
	/// </summary>
	public class MarkInfoPage : TabbedPage, IDisposable
	{
		/// <summary>
		/// Set while a page opened from a tab (pickers, camera, options) covers the editor, so its
		/// disappearing does not count as leaving it.
		/// </summary>
		public static bool AnotherPageIsOpen { get; set; }

		readonly IMarkEx _markex;
		readonly TaskCompletionSource<eMarkInfoResult> _result = new TaskCompletionSource<eMarkInfoResult>();
		eMarkInfoResult _outcome = eMarkInfoResult.Unchanged;
		/// <summary>
		/// Stored columns of the record as it was last saved; a difference means unsaved changes.
		/// </summary>
		object[] _saved;
		bool _closed;

		/// <summary>
		/// What the editor did, known once it is left.
		/// </summary>
		public Task<eMarkInfoResult> Result => _result.Task;

		public MarkInfoPage(IMarkEx markex, int selectid, int tabindex)
		{
			_markex = markex;
			Title = markex.Mark.Name;
			foreach (var page in CreatePages(markex, selectid))
			{
				(page as ITabbedPageControl).Markex = markex;
				Children.Add(page);
			}
			// A tab index beyond the tabs of this mark opens the last one.
			if (tabindex >= 0 && Children.Count > 0)
				CurrentPage = Children[Math.Min(tabindex, Children.Count - 1)];
			_saved = markex.Mark.Id == 0 ? null : Columns(markex.Mark);

			InitCurrentPage();
			CurrentPageChanged += (s, e) => InitCurrentPage();

			var tbmap = new ToolbarItem { IconImageSource = HelperXF.IconFileName("showinmap"), Text = AppResources.TextShowInMap };
			tbmap.Clicked += async (s, e) => await DoCommand(eTabbedPageCommand.Showinmap);
			ToolbarItems.Add(tbmap);
			if (!markex.IsReadOnly)
			{
				var tbdel = new ToolbarItem { IconImageSource = HelperXF.IconFileName("delete"), Text = AppResources.AppBarDeleteButtonText };
				tbdel.Clicked += async (s, e) => await DoCommand(eTabbedPageCommand.Delete);
				ToolbarItems.Add(tbdel);
			}
		}

		/// <summary>
		/// The tab pages for the datatype, in tab order.
		/// </summary>
		static List<Page> CreatePages(IMarkEx markex, int selectid)
		{
			var pages = new List<Page> { new InfoCommon { Markex = markex } };
			switch (markex.Datatype)
			{
				case eDatatypes.Waypoint:
				case eDatatypes.RouteWP:
					pages.Add(new StyleControl());
					pages.Add(new SketchControl());
					break;
				case eDatatypes.Route:
					pages.Add(new StyleControl());
					pages.Add(new RouteWPsControl(selectid));
					if ((markex as RouteEx)?.Navi?.ResultDirectons?.Count > 0)
						pages.Add(new RouteInstructionsControl(markex));
					pages.Add(new XyDiagramControl_new(selectid));
					break;
				case eDatatypes.Track:
					pages.Add(new StyleControl());
					pages.Add(new TrackPointsControl(selectid));
					pages.Add(new XyDiagramControl_new(selectid));
					break;
				case eDatatypes.Map:
					var map = markex.Mark as MapItem;
					if (markex == WeatherLayer.WeatherMapEx)
						pages.Add(new WeatherLayerControl(markex));
					else if (map.IsInternalMap)
						pages.Add(new InternalMapControl(markex));
					else if (map.IsQmv)
						pages.Add(new InfoMapStyle(markex));
					else if (map.IsOnlineMap)
					{
						pages.Add(new MapCacheControl());
						pages.Add(new CacheFillPage(markex));
					}
					break;
			}
			return pages;
		}

		void InitCurrentPage()
		{
			(CurrentPage as ITabbedPageControl)?.InitView();
		}

		static object[] Columns(IMark mark)
		{
			return new TableMapping(mark.GetType()).Columns.Select(c => c.GetValue(mark)).ToArray();
		}

		/// <summary>
		/// The buttons of the toolbar for hosts that show the tabs themselves (the task slider).
		/// </summary>
		public StackLayout GetExtraButtons()
		{
			var stack = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = 0 };
			foreach (var tbi in ToolbarItems)
			{
				var button = new Button { Text = tbi.Text, ImageSource = tbi.IconImageSource };
				button.Clicked += (s, e) => ((IMenuItemController)tbi).Activate();
				stack.Children.Add(button);
			}
			return stack;
		}

		/// <summary>
		/// Writes every tab into the mark and saves it when a stored column changed (a new mark
		/// always). False when a tab refuses its input (e.g. an empty name); nothing is saved then.
		/// With close the editor is left afterwards; with showinmap the mark is saved as visible in the map.
		/// </summary>
		public async Task<bool> SaveChangesIfNessecary(bool close, bool showinmap = false)
		{
			foreach (var page in Children.OfType<ITabbedPageControl>())
			{
				// Tabs never shown have no controls and nothing to write.
				if ((page as ContentPage)?.Content != null && !page.Save())
					return false;
			}
			if (showinmap)
				_markex.Mark.Visible = true;
			var now = Columns(_markex.Mark);
			if (!_markex.IsReadOnly && (_saved == null || !now.SequenceEqual(_saved)))
			{
				await _markex.Save(true);
				_saved = now;
				_outcome = eMarkInfoResult.Saved;
				Title = _markex.Mark.Name;
				DataChangedNotifier.Notify(WhatsChanging.Data, _markex);
				DatabasePage.UpdateListsIfChanges(_markex);
				await MapPage.UpdateMark(_markex);
			}
			if (close)
				await Close();
			return true;
		}

		public async Task<bool> DoCommand(eTabbedPageCommand cmd)
		{
			switch (cmd)
			{
				case eTabbedPageCommand.Close:
					return await SaveChangesIfNessecary(true);
				case eTabbedPageCommand.Showinmap:
					if (!await SaveChangesIfNessecary(true, true))
						return false;
					MapPage.ShowMarks(new List<IMarkEx> { _markex }, true);
					return true;
				case eTabbedPageCommand.Delete:
					bool ok = await DisplayAlert("", string.Format(AppResources.MessageDeleteItems, DbHelper.CountRecords(_markex.Datatype, 1)), AppResources.DialogYes, AppResources.DialogCancel);
					if (!ok)
						return false;
					MapPage.RemoveMark(_markex);
					var deleter = new DeleteMarkFiles();
					deleter.DeleteMark(_markex);
					await deleter.DeleteFiles(true, this);
					_outcome = eMarkInfoResult.Deleted;
					DataChangedNotifier.Notify(WhatsChanging.Deleted, _markex);
					DatabasePage.UpdateListsIfChanges(_markex);
					await Close();
					return true;
				default:
					// Refresh, Show and UpdateSummary go to every tab built so far.
					foreach (var page in Children.OfType<ITabbedPageControl>().Where(p => (p as ContentPage)?.Content != null))
					{
						if (cmd == eTabbedPageCommand.UpdateSummary)
							await page.DoCommand(cmd);
						else
							page.Show();
					}
					return true;
			}
		}

		/// <summary>
		/// Leaves the editor (pops it when pushed) and reports the outcome.
		/// </summary>
		async Task Close()
		{
			if (_closed)
				return;
			_closed = true;
			if (Navigation.NavigationStack.LastOrDefault() == this)
				await Navigation.PopAsync(App.Animate);
			_result.TrySetResult(_outcome);
		}

		/// <summary>
		/// Going back saves the changes; a page pushed from a tab does not count as leaving.
		/// </summary>
		protected override async void OnDisappearing()
		{
			base.OnDisappearing();
			if (_closed || AnotherPageIsOpen)
				return;
			// A refused input (empty name) is dropped: the page is gone already.
			await SaveChangesIfNessecary(false);
			_closed = true;
			_result.TrySetResult(_outcome);
		}

		public void Dispose()
		{
			_result.TrySetResult(_outcome);
			Children.Clear();
		}
	}
}
