/*
 * Builds a settings panel of labelled checkboxes for map and navigation display options. Refresh
 * copies the current App.Settings values into the boxes. The constructor then arranges the boxes
 * under three header bars and attaches a handler to each box that writes the toggle back into
 * App.Settings. Most handlers then ask Maps.MapPage to reapply its dashboard settings. The
 * cursor-info and navi-info boxes instead call SetInfoVisible and keep each other consistent. Trip
 * and Stau wait for a licence check before storing a true value.
 */
using BraroTec.Helper;
using LanraVia;
using LanraVia.Db;
using LanraVia.Geo;
using LanraVia.Localization;
using Xamarin.Forms;

namespace BraroTec.Tasks
{
    /// <summary>
    /// Settings panel of map and navigation checkboxes, each bound to one App.Settings value and
    /// pushed to the map page when toggled.
    /// </summary>
    public class DashboardTaskControl : Frame
    {
        /// <summary>
        /// Single vertical layout that holds every header bar and checkbox; it becomes the frame's
        /// Content at the end of the constructor.
        /// </summary>
        StackLayout stack;

        /// <summary>
        /// Seventeen checkboxes are kept as fields rather than locals, so Refresh and the
        /// cursor/navi handlers can reach them after construction.
        /// </summary>
        ImageTextCheckbox chkHeadingUp, chkNaviAutoRecalc, chkNaviAutoZoom, chkNaviShortenedInstructions, chkAutocenter, chkNaviShowTrip, chkZoombuttons, chkMobButton, chkScalebar, chkCompassButton, chkShowTotaldist, chkShowManoever, chkCursorInfo, chkNaviInfo, chkCompassRose, chkAutohideButtons, chkStau;

        public DashboardTaskControl()
        {
            stack = new StackLayout { Orientation = StackOrientation.Vertical };
            chkHeadingUp = new ImageTextCheckbox(AppResources.MapSettingHeadingUp);
            chkNaviAutoRecalc = new ImageTextCheckbox(AppResources.SettingsNaviAutoRecalc);
            chkNaviAutoZoom = new ImageTextCheckbox(AppResources.Autozoom);
            chkNaviShortenedInstructions = new ImageTextCheckbox(AppResources.SettingsNaviShortenedInstructions);
            // The Trip box is hidden when PlatformDependant.IsERX is true, but it is still
            // created, refreshed and given a handler, so its setting still loads and can still
            // change.
            chkNaviShowTrip = new ImageTextCheckbox("Trip") { IsVisible = !PlatformDependant.IsERX };
            chkShowTotaldist = new ImageTextCheckbox(AppResources.ShowArrivalTime);
            chkShowManoever = new ImageTextCheckbox(AppResources.ShowNextManeuver);
            chkAutocenter = new ImageTextCheckbox(AppResources.SettingsAutoCenter);
            chkCompassRose = new ImageTextCheckbox(AppResources.CompassMap);
            // Some labels are built by joining resource strings, for example the zoom buttons
            // label is the literal "Zoom " followed by the Buttons resource.
            chkZoombuttons = new ImageTextCheckbox("Zoom " + AppResources.Buttons);
            chkCompassButton = new ImageTextCheckbox(AppResources.TextCompass + " " + AppResources.Button);
            chkMobButton = new ImageTextCheckbox(AppResources.MOB + " " + AppResources.Button);
            chkScalebar = new ImageTextCheckbox(AppResources.ScaleInfo);
            chkCursorInfo = new ImageTextCheckbox(AppResources.CursorInfo);
            chkNaviInfo = new ImageTextCheckbox(AppResources.NaviInstructions);
            chkAutohideButtons = new ImageTextCheckbox(AppResources.AutoHideButtons);
            // This label is a fixed literal string rather than an AppResources entry.
            chkStau = new ImageTextCheckbox("Staus (Autobahn Deutschland)");

            // Checkbox states are loaded before any handler is attached, so this initial load
            // writes no settings back.
            Refresh();

            // The order of Children.Add calls is the order on screen: each header bar is followed
            // by the checkboxes of its group.
            stack.Children.Add(Styles.HeaderBar(AppResources.TextDbMap));
            stack.Children.Add(chkHeadingUp);
            stack.Children.Add(chkAutocenter);

            stack.Children.Add(Styles.HeaderBar("Navigation"));
            // The auto-hide buttons checkbox goes under the Navigation header.
            stack.Children.Add(chkAutohideButtons);
            stack.Children.Add(chkShowTotaldist);
            stack.Children.Add(chkShowManoever);
            stack.Children.Add(chkNaviShortenedInstructions);
            stack.Children.Add(chkNaviShowTrip);
            stack.Children.Add(chkNaviAutoRecalc);
            stack.Children.Add(chkNaviAutoZoom);
            stack.Children.Add(chkStau);

            // Under the Buttons header, cursor info and navi info are placed first, next to each
            // other, because their handlers clear one another.
            stack.Children.Add(Styles.HeaderBar(AppResources.Buttons));
            stack.Children.Add(chkCursorInfo);
            stack.Children.Add(chkNaviInfo);
            stack.Children.Add(chkZoombuttons);
            stack.Children.Add(chkMobButton);
            stack.Children.Add(chkCompassButton);
            stack.Children.Add(chkScalebar);
            stack.Children.Add(chkCompassRose);

            // Every handler from here on writes its setting first and then requests the map
            // update, so the new value is already stored when UpdateMapDashboardSettings runs.
            chkHeadingUp.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.MapSettingHeadingUp = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkNaviAutoRecalc.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.NaviAutoRecalc = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkNaviAutoZoom.OnCheckedChanged += (bool newvalue) =>
            {
                // The auto-zoom factor is stored as a number; the checkbox only writes 1 or 0, and
                // Refresh treats any value above 0 as checked.
                App.Settings.NaviAutoZoomFactor = newvalue ? 1 : 0;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkNaviShortenedInstructions.OnCheckedChanged += (bool newvalue) =>
            {
                // The setting is stored inverted: checking "shortened" turns full instructions
                // off.
                App.Settings.NaviShowFullInstructions = !newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkShowTotaldist.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.NaviShowTotaldist = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkShowManoever.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.NaviShowManoever = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkAutocenter.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.AutoCenterLocation = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkCompassRose.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.MapSettingCompass = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkZoombuttons.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.DashShowZoomButtons = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkMobButton.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.DashShowMobButton = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkCompassButton.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.DashShowCompassButton = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            chkScalebar.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.DashShowScale = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };

            // Unlike the other handlers, this one updates only the setting and does not refresh
            // the map dashboard.
            chkAutohideButtons.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.MapSettingAutohideButtons = newvalue;
            };

            // Cursor info and navi info are mutually exclusive: turning one on clears the other's
            // setting and checkbox, while turning one off leaves the other unchanged.
            chkCursorInfo.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.CursorInfoVisible = newvalue;
                // Only a true value clears the other option; unchecking cursor info leaves navi
                // info in whatever state it had.
                if (newvalue)
                {
                    App.Settings.NaviInfoVisible = false;
                    // Clearing the other box fires its handler with false. That handler stores
                    // false again and calls SetInfoVisible, so SetInfoVisible can run twice for
                    // one click. For example, with navi info on, checking cursor info gives
                    // CursorInfoVisible true and NaviInfoVisible false, and the navi handler's
                    // false branch changes nothing more.
                    chkNaviInfo.Checked = false;
                }

                Maps.MapPage.SetInfoVisible();
            };

            chkNaviInfo.OnCheckedChanged += (bool newvalue) =>
            {
                App.Settings.NaviInfoVisible = newvalue;
                if (newvalue)
                {
                    App.Settings.CursorInfoVisible = false;
                    // Mirror of the cursor-info case: this re-enters the cursor handler with
                    // false, which only stores false and calls SetInfoVisible again.
                    chkCursorInfo.Checked = false;
                }

                Maps.MapPage.SetInfoVisible();
            };

            // Turning Trip on is subject to a licence check; if it is refused, the checkbox is
            // unchecked again and false is stored.
            chkNaviShowTrip.OnCheckedChanged += async (bool newvalue) =>
            {
                // The nested if has no braces, so the licence call is made only when the box is
                // being turned on; turning Trip off skips it.
                if (newvalue)
                    if (!await License.AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.Trip, true))
                    {
                        newvalue = false;
                        // Unchecking the box here re-enters this handler with false. That inner
                        // run stores false and updates the map without a licence call, and then
                        // the outer run also stores false.
                        chkNaviShowTrip.Checked = false;
                    }

                // The setting is written only after the awaited licence check, so it never holds
                // true for a refused request.
                App.Settings.NaviShowTrip = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();
            };


            chkStau.OnCheckedChanged += async (bool newvalue) =>
            {
                // Same licence gate as Trip, for the Stau layer.
                if (newvalue)
                    if (!await License.AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.Stau, true))
                    {
                        newvalue = false;
                        chkStau.Checked = false;
                    }

                // As with Trip, the stored value is the result after the licence gate, not the raw
                // click.
                App.Settings.StauMapVisible = newvalue;
                Maps.MapPage.UpdateMapDashboardSettings();

                // The Stau layer mark's visibility is set directly as well as through the setting,
                // then pushed to the map.
                Brinorel.MapEngine.Layer.StauLayer.StauMapEx.Mark.Visible = newvalue;

                // The map update is awaited, so the handler finishes only after the Stau mark's
                // visibility has been pushed.
                await Maps.MapPage.UpdateMark(Brinorel.MapEngine.Layer.StauLayer.StauMapEx, WhatsChanging.Visibility);
            };

            // Content is assigned after every handler is attached, so the panel is fully wired
            // before it is shown.
            Content = stack;
        }

        /// <summary>
        /// Copies the current settings into the checkboxes; calling it later fires any handler
        /// whose state changes.
        /// </summary>
        public void Refresh()
        {
            // After construction, each assignment here that changes a box's state also runs that
            // box's handler, which writes the same value back and triggers the map update again.
            chkHeadingUp.Checked = App.Settings.MapSettingHeadingUp;
            chkNaviAutoRecalc.Checked = App.Settings.NaviAutoRecalc;
            // Any factor above 0 shows as checked. For example, a stored factor of 2 appears
            // checked, but unchecking and rechecking the box stores 1, so the 2 is lost.
            chkNaviAutoZoom.Checked = App.Settings.NaviAutoZoomFactor > 0;
            // Inverted mapping: NaviShowFullInstructions false shows as checked.
            chkNaviShortenedInstructions.Checked = !App.Settings.NaviShowFullInstructions;
            chkNaviShowTrip.Checked = App.Settings.NaviShowTrip;
            chkShowTotaldist.Checked = App.Settings.NaviShowTotaldist;
            chkShowManoever.Checked = App.Settings.NaviShowManoever;
            chkAutocenter.Checked = App.Settings.AutoCenterLocation;
            chkCompassRose.Checked = App.Settings.MapSettingCompass;
            chkZoombuttons.Checked = App.Settings.DashShowZoomButtons;
            chkMobButton.Checked = App.Settings.DashShowMobButton;
            chkCompassButton.Checked = App.Settings.DashShowCompassButton;
            chkScalebar.Checked = App.Settings.DashShowScale;
            // Cursor info is assigned before navi info. If both settings are true during a later
            // call, checking navi info below fires its handler, which sets CursorInfoVisible to
            // false and unchecks the cursor box.
            chkCursorInfo.Checked = App.Settings.CursorInfoVisible;
            chkNaviInfo.Checked = App.Settings.NaviInfoVisible;
            chkAutohideButtons.Checked = App.Settings.MapSettingAutohideButtons;
            // Stau is set last. On later calls, a newly checked Stau box starts an awaited licence
            // check inside its handler, and Refresh does not wait for it to finish.
            chkStau.Checked = App.Settings.StauMapVisible;
        }
    }
}
