/*
 * Shows a modal page with a grid of symbol buttons and hands back the chosen symbol name through a
 * task. Pick builds the page, pushes it and returns at once. The task completes with the tapped
 * symbol's name, or with current on Cancel or when the page is popped some other way. A shared
 * done flag lets only the first of these three paths finish the task, and each path clears
 * MarkInfoPage.AnotherPageIsOpen, which is set on entry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using LanraVia.Localization;
using BraroTec.Db;


namespace BraroTec.Helper
{
    public class SymbolGridPicker : ContentPage
    {
        /// <summary>
        /// Static, so no SymbolGridPicker is created here; the dialog is a plain ContentPage.
        /// </summary>
        public static Task<string> Pick(string title, string current)
        {
            // Prevents that another ContentPage instance is starting.
            MarkInfoPage.AnotherPageIsOpen = true;

            // The current page's navigation is captured once and used for both the push and the
            // pops.
            var nav = HelperXF.CurrentPage.Navigation;
            var tcs = new TaskCompletionSource<string>();
            bool done = false;

            var lblTitle = new Label { Text = title, Style=Styles.QvmTextTitleStyle};
            var btnCancel = new Button()
            {
                Text = AppResources.DialogCancel,
                WidthRequest = 100,
                HorizontalOptions = LayoutOptions.Start,
            };
            btnCancel.Clicked += async (s, e) =>
            {
                // done is shared by all three closures. Setting it before the await keeps a second
                // tap during the pop animation from completing the task again.
                if (done) return;
                done = true;
                MarkInfoPage.AnotherPageIsOpen = false;
                await nav.PopModalAsync(App.Animate);
                // The result is set after the pop finishes, so an awaiting caller resumes with the
                // dialog already gone.
                tcs.SetResult(current);
            };
 
            var grd = new Grid()
            {
                ColumnSpacing = 1,
                RowSpacing = 1,
                HorizontalOptions = LayoutOptions.Center
            };

            // Each name is both the returned result and, prefixed with wps/, the icon file name.
            var symbols = new List<string>();
            symbols.Add("g16a_airport");
            symbols.Add("g16a_anchor");
            symbols.Add("g16a_arrow2");
            symbols.Add("g16a_bank");
            symbols.Add("g16a_bar");
            symbols.Add("g16a_beach");
            symbols.Add("g16a_bridge");
            symbols.Add("g16a_building");
            symbols.Add("g16a_campground");
            symbols.Add("g16a_cemetery");
            symbols.Add("g16a_church");
            symbols.Add("g16a_circle");
            symbols.Add("g16a_fishingarea");
            symbols.Add("g16a_fuel");
            symbols.Add("g16a_geocache");
            symbols.Add("g16a_geocachefound");
            symbols.Add("g16a_lodging");
            symbols.Add("g16a_movietheater");
            symbols.Add("g16a_parking");
            symbols.Add("g16a_residence");
            symbols.Add("g16a_restaurant");
            symbols.Add("g16a_shipwreck");
            symbols.Add("g16a_shopping");
            symbols.Add("g16a_skull");
            symbols.Add("g16a_square");
            symbols.Add("g16a_stadium");
            symbols.Add("g16a_tower");
            symbols.Add("g16a_flag");
            symbols.Add("g16a_tunnel");
            symbols.Add("g16a_zoo");

            int c = 0;
            int r = 0;
            foreach (string s in symbols)
            {
                var btn = new Button
                {
                    WidthRequest = HelperXF.ButtonListSize,
                    HeightRequest = HelperXF.ButtonListSize,
                    BorderColor = Color.Black,
                    BorderWidth = (s.Equals(current)) ? 3 : 0,
                    StyleId = s,
                    CommandParameter = s,
                    Image = HelperXF.IconFileName("wps/" + s)
                };
                // The current symbol gets a border and corner radius of 3, and the others get 0.
                btn.BorderRadius = (int)btn.BorderWidth;
                btn.Clicked += async (sender, e) =>
                    {
                        if (done) return;
                        done = true;
                        MarkInfoPage.AnotherPageIsOpen = false;
                        await nav.PopModalAsync(App.Animate);
                        tcs.SetResult((sender as Button).StyleId);
                    };

                // Six columns per row: after the sixth button c is 6, so r moves on and c
                // restarts. The 30 symbols fill five rows, with the seventh going to column 0, row
                // 1.
                grd.Children.Add(btn, c++, r);
                if (c > 5)
                {
                    r++;
                    c = 0;
                }
            }

            StackLayout stackBtns = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.CenterAndExpand };
            stackBtns.Children.Add(btnCancel);

            StackLayout stackPage = new StackLayout
                {
                    Padding = new Thickness(0, 40, 0, 0),
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.Center,
                    Orientation = StackOrientation.Vertical,
                    Children = { 
                        lblTitle,
                        grd, 
                        stackBtns
                    }
                };

            var dlg = new ContentPage
                {
                    Content = stackPage
                };
            
            EventHandler<ModalPoppedEventArgs> onPopped = null;
            onPopped = (o, args) =>
            {
                // ModalPopped fires for any modal page, so pops of other pages are ignored.
                if (args.Modal != dlg) return;
                // Unsubscribing comes before the done check so the handler is removed on every
                // path, including after a button or Cancel has already finished the task.
                Application.Current.ModalPopped -= onPopped;
                if (done) return;
                done = true;
                MarkInfoPage.AnotherPageIsOpen = false;
                // Covers a pop that went through neither button, returning current unchanged.
                tcs.TrySetResult(current);
            };
            Application.Current.ModalPopped += onPopped;

            // Not awaited; the returned task completes when a button is tapped or the dialog is dismissed.
            nav.PushModalAsync(dlg);
        
            return tcs.Task; // Return a task that will be fulfilled when someone taps a button or dismisses the dialog.
        }


    }


}
