using System;
using System.Globalization;
using Xamarin.Forms;
using LanraVia.Db;

namespace BraroTec.Db
{
	/// <summary>
	/// Shows "(active)" behind the database that new marks go to.
	/// </summary>
	internal class DbActiveConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return value != null && value == App.AllMyData?.ActiveDb ? "(active)" : string.Empty;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Row of the database list: name (marked when active) and file.
	/// </summary>
	internal class DatabaseListviewItem : ViewCell
	{
		public DatabaseListviewItem()
		{
			var labelName = new Label { Style = Styles.QvmTextMediumStyle, LineBreakMode = LineBreakMode.TailTruncation };
			labelName.SetBinding(Label.TextProperty, "Name");
			var labelActive = new Label { Style = Styles.QvmTextNormalStyleAccent, HorizontalOptions = LayoutOptions.EndAndExpand };
			labelActive.SetBinding(Label.TextProperty, new Binding { Path = ".", Converter = new DbActiveConverter() });
			var labelPath = new Label { Style = Styles.QvmTextNormalStyle, LineBreakMode = LineBreakMode.HeadTruncation };
			labelPath.SetBinding(Label.TextProperty, "Path");

			var row = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { labelName, labelActive } };
			View = new StackLayout { Orientation = StackOrientation.Vertical, Padding = new Thickness(0, 3), Spacing = 0, Children = { row, labelPath } };
		}
	}

	/// <summary>
	/// Row of the table list: table name and number of records.
	/// </summary>
	internal class TableListviewItem : ViewCell
	{
		public TableListviewItem()
		{
			var labelName = new Label { Style = Styles.QvmTextMediumStyle, LineBreakMode = LineBreakMode.TailTruncation };
			labelName.SetBinding(Label.TextProperty, "Name");
			var labelCount = new Label { Style = Styles.QvmTextNormalStyle, HorizontalOptions = LayoutOptions.EndAndExpand, VerticalOptions = LayoutOptions.Center };
			labelCount.SetBinding(Label.TextProperty, "CountRecords");
			View = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(0, 3), Children = { labelName, labelCount } };
		}
	}

	/// <summary>
	/// Row of the record list: a check box that flags the record for the toolbar commands, and its
	/// name. The flag lives in the record's Selected, so it survives rebinding.
	/// </summary>
	internal class RecordListviewItem : ViewCell
	{
		/// <summary>
		/// Database of the listed records (set by the table tab that shows them).
		/// </summary>
		public static ViewModel Viewmodel { get; set; }
		/// <summary>
		/// Called when a row's check box changes, so the host can switch its toolbar.
		/// </summary>
		public static SelectCheckChangedDelegate SelectCheckChangedProc { get; set; }

		protected readonly CheckBox chkSelected;
		protected readonly Label labelName;
		protected readonly Label labelDetail;
		bool _binding;

		public RecordListviewItem()
		{
			chkSelected = new CheckBox { VerticalOptions = LayoutOptions.Center };
			chkSelected.CheckedChanged += ChkSelected_CheckedChanged;
			labelName = new Label { Style = Styles.QvmTextMediumStyle, LineBreakMode = LineBreakMode.TailTruncation };
			labelName.SetBinding(Label.TextProperty, "Name");
			labelDetail = new Label { Style = Styles.QvmTextNormalStyle, LineBreakMode = LineBreakMode.TailTruncation, MaxLines = 2 };

			var texts = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { labelName, labelDetail } };
			View = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(0, 3), Children = { chkSelected, texts } };
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			var mark = BindingContext as IMark;
			if (mark == null)
				return;
			// Filling the box from the record must not count as a user's change.
			_binding = true;
			chkSelected.IsChecked = mark.Selected;
			_binding = false;
			labelDetail.Text = Detail(mark);
		}

		/// <summary>
		/// Second line of the row.
		/// </summary>
		protected virtual string Detail(IMark mark) => mark.Info;

		private void ChkSelected_CheckedChanged(object sender, CheckedChangedEventArgs e)
		{
			var mark = BindingContext as IMark;
			if (mark == null || _binding)
				return;
			mark.Selected = e.Value;
			SelectCheckChangedProc?.Invoke(e.Value);
		}
	}

	/// <summary>
	/// Record row with the record's notes as second line (waypoints, tracks, maps).
	/// </summary>
	internal class RecordListviewItemInfo : RecordListviewItem
	{
		protected override string Detail(IMark mark)
		{
			var info = mark.Info ?? string.Empty;
			// Html notes are shown in the editor only.
			return info.Contains("<html>") ? string.Empty : info;
		}
	}

	/// <summary>
	/// Record row with the record's summary (length, duration) as second line (routes).
	/// </summary>
	internal class RecordListviewItemSum : RecordListviewItem
	{
		protected override string Detail(IMark mark)
		{
			if (string.IsNullOrEmpty(mark.Summary) && Viewmodel != null)
				return Viewmodel.GetSummary(mark);
			return mark.Summary;
		}
	}

	/// <summary>
	/// Row of the route instructions: direction text and distance from the start.
	/// </summary>
	internal class RouteInstructionsListviewItem : ViewCell
	{
		public RouteInstructionsListviewItem(Action<IMarkEx> menuaction)
		{
			var labelName = new Label { Style = Styles.QvmTextMediumStyle, LineBreakMode = LineBreakMode.WordWrap };
			labelName.SetBinding(Label.TextProperty, "Mark.Name");
			var labelInfo = new Label { Style = Styles.QvmTextNormalStyle, LineBreakMode = LineBreakMode.WordWrap };
			labelInfo.SetBinding(Label.TextProperty, "Mark.Info");
			var labelDist = new Label { Style = Styles.QvmTextNormalStyleBold, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Center };
			labelDist.SetBinding(Label.TextProperty, new Binding { Path = "Mark.TotalMeters", Converter = new RwpConverterDist() });

			var texts = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0, HorizontalOptions = LayoutOptions.FillAndExpand, Children = { labelName, labelInfo } };
			View = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(0, 3), Children = { texts, labelDist } };

			if (menuaction != null)
			{
				var menu = new MenuItem { Text = "Menu" };
				menu.Clicked += (s, e) => menuaction(BindingContext as IMarkEx);
				ContextActions.Add(menu);
			}
		}
	}
}
