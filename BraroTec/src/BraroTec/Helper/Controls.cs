/*
 * Small Xamarin.Forms controls shared by the app's pages. ActivityIndicatorEx pairs a label with a
 * spinner and acts as a progress reporter that callers on any thread can update. The entry and
 * editor apply the normal text style, can enlarge the map page's task slider while they have
 * focus, and adjust colors for the UWP mobile dark theme. LabelButtonEx is a button with its font
 * size fixed at 16.
 */
using BraroTec.Helper;
using BraroTec.Maps;
using LanraVia;
using LanraVia.Localization;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    public class ActivityIndicatorEx: Frame, IReportProgressControl
    {
        Xamarin.Forms.ActivityIndicator _activity;
        Label _label;

        public ActivityIndicatorEx(bool accentstyle = false, bool labelfirst = true)
        {
            BackgroundColor = Color.Transparent;
            Padding = 0;
            HasShadow = false;
            _activity = new ActivityIndicator { IsRunning = false, IsVisible = false };
            _label = new Label();
            if (accentstyle)
                _label.Style = Styles.QvmTextLabelStyleAccent;

            // On UWP the spinner gets a fixed width of 70.
            if (PlatformDependant.IsUWP)
                _activity.WidthRequest = 70;

            // labelfirst sets the horizontal order: label then spinner by default, spinner then
            // label when false.
            if (!labelfirst)
                Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _activity, _label }, Padding = 0 };
            else 
                Content = new StackLayout { Orientation = StackOrientation.Horizontal, Children = { _label, _activity }, Padding = 0 };
        }

        /// <summary>
        /// Switches to the main thread before touching the controls. The spinner runs only for the
        /// progress status; any other status hides it while still showing the message. The result
        /// is always true.
        /// </summary>
        public bool ReportProgress(string message, eReportStatus status = eReportStatus.start, int percent = 0)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                SetRunning(status == eReportStatus.progress);
                _label.Text = message;
            });
            return true;
        }

        public void Restart()
        {
        }

        public void SetRunning(bool run)
        {
            _activity.IsVisible = run;
            _activity.IsRunning = run;
        }

    }

    public class EntryEx : Entry
    {
        public EntryEx(double taskslider_min_percentage = 0) : base()
        {
            // A positive value hooks the focus events so the task slider stays at least this large
            // while editing and is restored when focus leaves; the default 0 leaves the slider
            // alone.
            if (taskslider_min_percentage > 0)
            {
                Focused += (s, e) => MapPage.TaskSlider.MakeSureSize(taskslider_min_percentage);
                Unfocused += (s, e) => MapPage.TaskSlider.RestoreSize();
            }

            base.Style = Styles.QvmTextNormalStyle;
            // In the UWP mobile dark theme the entry is black with white text, and switches to
            // white with black text while it has focus.
            if (PlatformDependant.IsUWPMobileDarkTheme)
            {
                Focused += (s, e) =>
                {
                    base.BackgroundColor = Color.White;
                    this.TextColor = Color.Black;
                };
                Unfocused += (s, e) =>
                {
                    base.BackgroundColor = Color.Black;
                    this.TextColor = Color.White;
                };
                base.BackgroundColor = Color.Black;
                this.TextColor = Color.White;
            }

        }

        /// <summary>
        /// Returns the entry unwrapped, unlike EditorEx.Bordered, which wraps the editor in a
        /// border layout.
        /// </summary>
        public View Bordered()
        {
            return this;
        }
    }

    public class EditorEx : Editor
    {
        public EditorEx(double taskslider_min_percentage) : base()
        {
            if (taskslider_min_percentage > 0)
            {
                Focused += (s, e) => MapPage.TaskSlider.MakeSureSize(taskslider_min_percentage);
                Unfocused += (s, e) => MapPage.TaskSlider.RestoreSize();
            }

            base.Style = Styles.QvmTextNormalStyle;
            // In the UWP mobile dark theme the editor stays white with black text, whether or not
            // it has focus.
            if (PlatformDependant.IsUWPMobileDarkTheme)
            {
                base.BackgroundColor = Color.White;
                this.TextColor = Color.Black;
            }
        }

        public View Bordered()
        {
            return StandardLayouts.Bordered(this);
        }
    }

    public class LabelButtonEx : Button
    {
        public LabelButtonEx() : base()
        {
            this.Style = ButtonStyle16;
        }

        /// <summary>
        /// A single style instance, shared by every LabelButtonEx, sets the font size to 16.
        /// </summary>
        static Style ButtonStyle16 = new Style(typeof(Button)) { Setters = { new Setter() { Property = FontSizeProperty, Value = 16 } } };
    }

}
