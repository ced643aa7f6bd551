/*
 * Shows a list of IMarkEx items in a Xamarin.Forms ListView, sorted by a Sorting.Mode, and reports
 * picks through OnItemSelected. Setting Data or SortMode rebuilds the displayed collection from
 * _data. A static data-changed notification drops deleted marks from _data and rebuilds the
 * collection the same way.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanraVia.Db;
using Xamarin.Forms;

namespace BraroTec.Db
{
	internal class ListviewMarkEx : ListView
	{
		List<IMarkEx> _data;
		Sorting.Mode _sortMode=Sorting.Mode.TimeNewest;

		public delegate void OnItemSelectedDelegate(IMarkEx selected);
		public event OnItemSelectedDelegate OnItemSelected;

		public ListviewMarkEx(Type datatemplate, bool sortbyname, Action<IMarkEx> menuaction)
		{
			// The template type needs a constructor taking the Action<IMarkEx> when menuaction is
			// given, and a parameterless one otherwise. If it lacks the needed one,
			// Activator.CreateInstance throws when a row is built.
			ItemTemplate = menuaction != null ? new DataTemplate(() => { return Activator.CreateInstance(datatemplate, menuaction); }) :new DataTemplate(() => { return Activator.CreateInstance(datatemplate); });

			ItemSelected += (object s, SelectedItemChangedEventArgs e) =>
			{
				var selected = SelectedItem as IMarkEx;
				// SelectedItem is null after a deselection, so OnItemSelected handlers must accept
				// null.
				OnItemSelected?.Invoke(selected);
			};

			LanraVia.Db.DataChangedNotifier.OnDataChanged += DataChangedNotifier_OnDataChanged;
		}

		private void DataChangedNotifier_OnDataChanged(WhatsChanging whatchanged, Selection selection)
		{
			if (Data == null)
				return;

			bool removed = false;
			if (whatchanged == WhatsChanging.SelectionRemovedAll)
			{
				foreach (var mark in selection)
				{
					// Marks are matched by IsSame, not by reference. Only the first match is
					// removed, and a mark with no match leaves the list as it is.
					var delitem = _data.Where(m => m.IsSame(mark));
					if (_data.Remove(delitem.FirstOrDefault())) removed = true;
				}
			}

			// Reassigning Data re-sorts and replaces ItemsSource, but only when at least one mark
			// was removed.
			if (removed) Data = _data;
		}

		public Sorting.Mode SortMode
		{
			set
			{
				// Setting the same mode again does nothing, and before Data is set the mode is
				// only stored for later.
				if (_sortMode != value)
				{
					_sortMode = value;
					if (_data != null)
						SetSortedItemSource();
				}
			}
		}

		public List<IMarkEx> Data
		{
			set
			{
				if (value == null)
				{
					_data = null;
					ItemsSource = null;
				}
				else
				{
					_data = value;
					SetSortedItemSource();
				}
			}
			get
			{
				return _data;
			}
		}
		void SetSortedItemSource()
		{
			// The ObservableCollection is a copy, so later edits to the _data list show only after
			// Data or SortMode is set again.
			var sorted = Sorting.GetSortedList(_data, _sortMode);

			ItemsSource = null;
			ItemsSource = new ObservableCollection<IMarkEx>(sorted); //neue Itemquelle, Xamarin-Bug
		}

		public void SelectAndShow(IMarkEx markex)
		{
			// With no IsSame match, SelectedItem becomes null.
			SelectedItem = _data.Find(d => d.IsSame(markex));
			ScrollTo(SelectedItem, ScrollToPosition.MakeVisible, false);
		}
	}

	internal class ListviewMarkExViewItem : ViewCell
	{
		public ListviewMarkExViewItem()
		{
			var lbl = new Label
			{
				HorizontalOptions = LayoutOptions.Start, //wichtig QvmTextNormalStyle
				Style = Styles.QvmTextNormalStyle,
				LineBreakMode = LineBreakMode.WordWrap,
			};

			// Each row binds to the Name of the Mark of its item and wraps long names.
			lbl.SetBinding(Label.TextProperty, "Mark.Name");
			View = lbl;
		}
	}
}
