/*
 * A tab page that lists locations others share, kept as waypoints in App.AllMyData.SharedLocations
 * and shown newest first. The "+" button switches between an add mode, with server picker, key
 * field and add button, and the default mode with the update-all button. Adding downloads every
 * waypoint the chosen server shares under the key, merges them into the stored ones by matching
 * Source, saves them and reloads the list. Updating asks each stored waypoint's own server, one
 * after another, for fresh data and saves the ones that succeed. Selecting an item puts an info
 * entry on the host page's toolbar, which opens the mark editor.
 */
namespace BraroTec.Live
{
    using BraroTec.Db;
    using BraroTec.Helper;

    using LanraVia;
    using LanraVia.Db;
    using LanraVia.Live;
    using LanraVia.Localization;

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using Xamarin.Forms;

    public class SharedControl : ContentPage, ITabbedPageControl
    {
        /// <summary>
        /// Host page whose toolbar receives and loses btnInfo as the list selection changes.
        /// </summary>
        private Page _page;
        private Label lblMessage;
        private Entry txtId;
        private ListView lstShared;
        private ToolbarItem btnInfo;
        private OptionPicker<eLiveLocationServer> opickServer;
        ActivityIndicator _busyIndicator;

        public SharedControl(Page page)
        {
            _page = page;
            Title = AppResources.TextShared;
            Icon = (FileImageSource)HelperXF.IconFileName("geteilt");
        }

        public void Help()
        {
            HelperXF.Help(Title, AppResources.SharedHint1, "20_overview:70_live");
        }

        public void InitView()
        {
            // Controls are built only on the first call, while Content is still null.
            if (this.Content == null)
            {
                // Widths for the label column and the minimum width of the key field.
                const int labelwith = 75;
                const int idwith = 150;
                var content = new StackLayout()
                                          {
                                              Orientation = StackOrientation.Vertical,
                                              Padding = 10
                                          };

                Button btnPlus;

                var stack0 = new StackLayout
                                 {
                                     Orientation = StackOrientation.Horizontal,
                                     HorizontalOptions = LayoutOptions.FillAndExpand,
                                     Spacing = 16,

                                 };
                txtId = new Entry { Text = "", HorizontalOptions = LayoutOptions.FillAndExpand, MinimumWidthRequest = idwith};
                // Hidden until "+" switches to add mode.
                opickServer = new OptionPicker<eLiveLocationServer>("Server", labelwith) {IsVisible = false, HorizontalOptions = LayoutOptions.Start};
                opickServer.Values =
                    new List<eLiveLocationServer> {eLiveLocationServer.QlikView, eLiveLocationServer.Google, eLiveLocationServer.Osm};
                // Changing the server clears the typed key and shows that server's key help as the
                // placeholder, since key formats belong to a server.
                opickServer.OnNewValue += (newvalue) =>
                    {
                        txtId.Text = string.Empty;
                        txtId.Placeholder = LanraVia.Live.LiveLocation.GetKeyHelp(newvalue);
                    };
                opickServer.SelectedItem = eLiveLocationServer.QlikView;
                btnPlus = new Button
                              {
                                  Text = "+",
                                  FontSize = 30,
                                  HorizontalOptions = LayoutOptions.EndAndExpand
                              };
                stack0.Children.Add(opickServer);
                stack0.Children.Add(btnPlus);
                content.Children.Add(stack0);

                // The key row starts hidden together with the picker and is shown by the "+"
                // button.
                var stack1 = new StackLayout
                                 {
                                     Orientation = StackOrientation.Horizontal,
                                     HorizontalOptions = LayoutOptions.FillAndExpand,
                                     Spacing = 6,
                                     IsVisible = false
                                 };

                var btnAdd = new Button {Text = AppResources.SharedAddId };
                btnAdd.Clicked += btnAdd_Clicked;
                // Add starts hidden and update visible; the "+" handler keeps exactly one of them
                // visible.
                btnAdd.IsVisible = false;

                stack1.Children.Add(new Label { Text = AppResources.SharedKey, WidthRequest = labelwith, Style = Styles.QvmTextLabelStyle });
                stack1.Children.Add(txtId);
                content.Children.Add(stack1);

                var btnUpdate = new Button { Text = AppResources.SharedUpdateAll };
                btnUpdate.Clicked += btnUpdate_Clicked;
                _busyIndicator = new ActivityIndicator();

                var stack2 = new StackLayout
                                 {
                                     Orientation = StackOrientation.Horizontal,
                                     HorizontalOptions = LayoutOptions.FillAndExpand,
                                     Spacing = 6
                                 };

                lblMessage = new Label
                                 {
                                     Text = "Status",
                                     HorizontalOptions = LayoutOptions.EndAndExpand,
                                     Style = Styles.QvmTextLabelStyleAccent,
                                     VerticalOptions = LayoutOptions.Center
                                 };

                stack2.Children.Add(btnUpdate);
                stack2.Children.Add(btnAdd);
                
                // Each press flips the key row and picker together, then shows add only with the
                // key row and update only without it, and resets the status text.
                btnPlus.Clicked += (s, e) =>
                                       {
                                           stack1.IsVisible = !stack1.IsVisible;
                                           opickServer.IsVisible = !opickServer.IsVisible;
                                           
                                           btnAdd.IsVisible = stack1.IsVisible;
                                           btnUpdate.IsVisible = !stack1.IsVisible;

                                           lblMessage.Text = "Status";

                                       };


                stack2.Children.Add(lblMessage);
                stack2.Children.Add(_busyIndicator);

                content.Children.Add(stack2);

                // Created here but not placed on the toolbar; UpdateToolbar inserts or removes it
                // by selection.
                btnInfo = new ToolbarItem
                              {
                                  Icon = (FileImageSource)HelperXF.IconFileName("info"),
                                  Text = AppResources.HelpPageTitle,
                                  Order = ToolbarItemOrder.Secondary,
                              };
                btnInfo.Clicked += btnInfo_Clicked;


                lstShared = new ListView() {VerticalOptions = LayoutOptions.FillAndExpand};
                // Items are drawn by SharedListviewItem, which reads its data through the static
                // Viewmodel that FillList sets.
                lstShared.ItemTemplate = new DataTemplate(typeof(SharedListviewItem));
                lstShared.ItemSelected += lstShared_ItemSelected;

                // The list starts with what is already stored, without contacting any server.
                var wps = App.AllMyData.SharedLocations.SharedWaypoints().ToList();
                FillList(wps);

                content.Children.Add(lstShared);

                Content = content;

            }
        }

        private async void btnInfo_Clicked(object sender, EventArgs e)
        {
            // Opens the editor for the selected waypoint; the list is reloaded from the store only
            // when the result is Deleted.
            eMarkInfoResult result = await MarkInfo.EditMark(lstShared.SelectedItem as Waypoint, App.AllMyData.SharedLocations);
            if (result == eMarkInfoResult.Deleted)
            {
                FillList(App.AllMyData.SharedLocations.SharedWaypoints().ToList());
            }
        }

        private void lstShared_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            UpdateToolbar();
        }

        async void btnAdd_Clicked(object sender, EventArgs e)
        {
            // Fetches all waypoints shared under the typed key, updates those already stored with
            // the same Source, stores the rest as new, then shows how many were new.
            try
            {
                string id = txtId.Text;
                // The client is chosen from the picked server and the typed key.
                ILiveLocation client = LiveLocation.GetServer(opickServer.SelectedItem, id);
                
                int ctr = 0;
                ShowMessage(string.Format(AppResources.ShareConnecting, opickServer.SelectedItem.ToString()), eReportStatus.Processing);
                // ShowMessage is passed as the progress callback, so the client can report into
                // the status label while downloading.
                var newwaypoints = await client.GetAllShared(id, this.ShowMessage);

                
                // check if wp exists and update information
                var existingwps = App.AllMyData.SharedLocations.SharedWaypoints().ToList();
                foreach (var newwp in newwaypoints)
                {
                    // bfound stays true while no stored waypoint matches and is set false on a
                    // match, so true afterwards means the waypoint is new.
                    bool bfound = true;
                    foreach (var existingwp in existingwps)
                    {
                        // Matching is by Source only, and the break means only the first stored
                        // waypoint with that Source is updated.
                        if (existingwp.Source == newwp.Source)
                        {
                            // update already existing waypoint
                            existingwp.Coordinate = newwp.Coordinate;
                            existingwp.Name = newwp.Name;
                            existingwp.Info = newwp.Info;
                            existingwp.Datetime = newwp.Datetime;
                            // The updated waypoint is saved first and then its mark is refreshed
                            // on the map.
                            App.AllMyData.SharedLocations.SaveWaypoint(existingwp);
                            await BraroTec.Maps.MapPage.UpdateMark(new WaypointEx(existingwp, App.AllMyData.SharedLocations));

                            bfound = false;
                            break;
                        }
                    }

                    if (bfound)
                    {
                        // New waypoints get the shared category, which is created on first use,
                        // and are saved, so Update all finds them again.
                        newwp.IdCat = App.AllMyData.SharedLocations.GetOrCreateCategorieId(AppResources.TextShared, EnumsConsts.eDatatypes.Waypoint);
                        App.AllMyData.SharedLocations.SaveWaypoint(newwp);
                        // Adding the new waypoint to existingwps means a later download in the
                        // same batch with the same Source updates it instead of being stored a
                        // second time.
                        existingwps.Add(newwp);
                        ctr++;
                    }
                    
                }

                // ctr counts only new waypoints: 3 downloaded with 1 already stored reports 2.
                ShowMessage(string.Format(AppResources.SharedAdded, ctr), eReportStatus.Complete);

                // The list shows the stored waypoints plus the new ones, including those updated
                // in place.
                FillList(existingwps);
            }
            catch (Exception ex)
            {
                HelperXF.ShowExceptionMessage(ex);
            }
        }

        async void btnUpdate_Clicked(object sender, EventArgs e)
        {
            // Each stored waypoint is updated in turn, with the server taken from its own Source,
            // and the status names the waypoint being updated.
            try
            {
                int ctr = 0;
                var wps = App.AllMyData.SharedLocations.SharedWaypoints().ToList();

                foreach (var wp in wps)
                {
                    ShowMessage(string.Format(AppResources.ShareUpdating, wp.Name), eReportStatus.Processing);
                    var liveLoc = LiveLocation.GetServer(wp.Source);
                    var wpex = new WaypointEx(wp, App.AllMyData.SharedLocations);
                    // Only a successful update is counted, saved and, if the waypoint is visible,
                    // redrawn on the map; failed ones stay listed unchanged.
                    bool success = await liveLoc.UpdateWaypoint(wpex, ShowMessage);
                    if (success)
                    {
                        ctr++;
                        wpex.Save(true);
                        if (wp.Visible)
                        {
                            await BraroTec.Maps.MapPage.UpdateMark(wpex);
                        }

                    }
                }
                
                // Reports the successes: 5 stored waypoints with 4 successful updates shows 4.
                ShowMessage(string.Format(AppResources.SharedUpdated, ctr), eReportStatus.Complete);
                FillList(wps);

            }
            catch (Exception ex)
            {
                HelperXF.ShowExceptionMessage(ex);
            }
        }

        private void UpdateToolbar()
        {
            // The info item is on the toolbar only while a waypoint is selected; the Contains
            // checks stop it being added twice or removed when absent.
            Waypoint wp = lstShared.SelectedItem as Waypoint;
            if (wp != null)
            {
                if (!_page.ToolbarItems.Contains(btnInfo))
                {
                    // Inserted at index 0 so it comes before the host page's other toolbar items.
                    _page.ToolbarItems.Insert(0, btnInfo);
                }

            }
            else
            {
                if (_page.ToolbarItems.Contains(btnInfo))
                {
                    _page.ToolbarItems.Remove(btnInfo);
                }
            }
        
        }

        private void FillList(List<Waypoint> wps)
        {
            // The static Viewmodel must be set before binding, because each list item reads its
            // data from it.
            SharedListviewItem.Viewmodel = App.AllMyData.SharedLocations;
            lstShared.SelectedItem = null;
            // Selection and source are cleared before the new source is set, so the list rebinds
            // even when given the same list it already shows.
            lstShared.ItemsSource = null;

            lstShared.ItemsSource = wps.OrderByDescending(x => x.Datetime);
            // With the selection cleared, this call takes the info item off the toolbar.
            UpdateToolbar();
        }

        bool ShowMessage(string message, eReportStatus status, int percent = 0)
        {
            // Runs on the main thread because server clients may call it as a progress callback;
            // the percent argument is not used.
            Device.BeginInvokeOnMainThread(() =>
            {
                // Processing starts the spinner and appends "..." to the text; any other status
                // stops the spinner.
                if (status == eReportStatus.Processing)
                {
                    _busyIndicator.IsRunning = true;
                    message += "...";
                }
                else
                {
                    _busyIndicator.IsRunning = false;
                }
                lblMessage.Text = message;

            });

            // Always true, matching the callback signature the server clients expect.
            return true;

        }

        public IMarkEx Markex { get; set; }

        public bool Save()
        {
            // Shared waypoints are saved when added or updated, so there is nothing left to store
            // here.
            return true;
        }

        bool Dirty { get; set; }

        public void Show()
        {
        }

        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            // No tab command is handled; every command returns false.
            return false;
        }

    }
}
