/*
 * Edits a mark's common fields (name, map visibility, rating and info text) and embeds a second
 * page chosen by the mark's datatype below them. InitView builds the controls once, then calls
 * Show to fill them from Markex.Mark; Show also forwards to the embedded page. Save checks the
 * name, lets the embedded page save first, and copies the fields back into the mark only when that
 * succeeds. Info text containing "<html>" is shown in a WebView instead of an editor and is then
 * not written back. DoCommand is passed straight to the embedded page.
 */
using System;
using System.Threading.Tasks;

using LanraVia;
using LanraVia.Localization;

using BraroTec.Helper;

using Xamarin.Forms;

using ViewModel = LanraVia.Db;

namespace BraroTec.Db
{
    public class InfoCommon : ContentPage, ITabbedPageControl
    {
        /// <summary>
        /// Must be assigned before InitView, because InitView, Show and Save all read Markex.Mark
        /// directly.
        /// </summary>
        public ViewModel.IMarkEx Markex { get; set; }

        private WebView webInfo;
        private Entry txtName;
        private Editor txtInfo;
        private ImageTextCheckbox chkVisible;
        private RatingBar ratingBar;
        /// <summary>
        /// Datatype-specific page built in InitView and appended at the end of _stack; Show, Save
        /// and DoCommand all call through to it.
        /// </summary>
        private ITabbedPageControl _markInfo;
        private Label lblViewmodel;
        private StackLayout _stack;
        /// <summary>
        /// Holds the visibility/rating row and the name row, so the full-size toggle can hide both
        /// with one IsVisible change.
        /// </summary>
        private StackLayout _stack0;
        private Button btnInfoFullsize;
        /// <summary>
        /// Set once in InitView. When true only webInfo is created, otherwise only txtInfo, so
        /// every later branch on it touches the control that exists.
        /// </summary>
        private bool _isHtml;
        private bool Dirty { get; set; }

        public InfoCommon()
        {
            Title = "Info";
            Icon = (FileImageSource)HelperXF.IconFileName("info");
        }
        public void InitView()
        {
            // Content is still null only before the first build, so repeated calls do not rebuild
            // or duplicate the controls.
            if (Content == null)
            {
                _stack = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(10),
                    VerticalOptions = LayoutOptions.FillAndExpand
                };
                _stack0 = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(10)
                };
                chkVisible = new ImageTextCheckbox(AppResources.ParameterVisibleInMap, "visible_") {HorizontalOptions = LayoutOptions.StartAndExpand};
                ratingBar = new RatingBar {HorizontalOptions = LayoutOptions.EndAndExpand};
                var stack = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                }; 
                stack.Children.Add(chkVisible);
                stack.Children.Add(ratingBar);
                stack.HorizontalOptions = LayoutOptions.FillAndExpand;
                _stack0.Children.Add(stack);
                lblViewmodel = new Label { Style = Styles.QvmTextLabelStyleAccent, HorizontalOptions = LayoutOptions.EndAndExpand };
                var lblname = new Label { Style = Styles.QvmTextLabelStyle, Text = "Name" };
                var stack2 = new StackLayout
                {
                    Orientation = StackOrientation.Horizontal,
                };
                stack2.Children.Add(lblname);
                stack2.Children.Add(lblViewmodel);
                stack2.HorizontalOptions = LayoutOptions.FillAndExpand;
                _stack0.Children.Add(stack2);
                txtName = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand };
                _stack0.Children.Add(txtName);
                _stack.Children.Add(_stack0);

                var stackInfo = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
                btnInfoFullsize = new Button { HorizontalOptions = LayoutOptions.EndAndExpand, Image = (FileImageSource)HelperXF.IconFileName("pfeildown") };
                btnInfoFullsize.Clicked += btnInfoFullsize_Clicked;
                stackInfo.Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = "Info" });
                stackInfo.Children.Add(btnInfoFullsize);
                _stack.Children.Add(stackInfo);
                // A null Info takes the editor path. The test is a case-sensitive substring match,
                // so "<HTML>" also gets the editor.
                _isHtml = Markex.Mark.Info != null && Markex.Mark.Info.Contains("<html>");
                if (_isHtml)
                {
                    webInfo = new WebView { HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 150, BackgroundColor = Color.FromRgb(0.9, 0.9, 0.9) };
                    webInfo.Navigating += WebInfo_Navigating;
                    _stack.Children.Add(webInfo);
                }
                else
                {
                    txtInfo = new Editor { HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 150, BackgroundColor = Color.FromRgb(0.9, 0.9, 0.9) };
                    _stack.Children.Add(txtInfo);
                }
                if (Markex.Datatype == ViewModel.EnumsConsts.eDatatypes.Waypoint)
                {
                    _markInfo = new InfoWaypoint { Markex = Markex };
                }
                else if (Markex.Datatype == ViewModel.EnumsConsts.eDatatypes.RouteWP)
                {
                    _markInfo = new InfoRouteWP { Markex = Markex };
                }
                else if (Markex.Datatype == ViewModel.EnumsConsts.eDatatypes.Track)
                {
                    _markInfo = new InfoTrack { Markex = Markex };
                }
                else if (Markex.Datatype == ViewModel.EnumsConsts.eDatatypes.Route)
                {
                    _markInfo = new InfoRoute { Markex = Markex };
                }
                else if (Markex.Datatype == ViewModel.EnumsConsts.eDatatypes.Map)
                {
                    // The map page takes Markex through its constructor, while the other pages get
                    // it through the Markex property.
                    _markInfo = new InfoMap(Markex);
                }
                _stack.Children.Add(_markInfo as View);
                Content = new ScrollView { Content = _stack };
                // Runs after every control exists, because Show writes into all of them and into
                // _markInfo.
                Show();
            }
        }

        /// <summary>
        /// The toggle's state is whether _markInfo is currently in _stack. Collapsing removes it,
        /// hides _stack0 and lets the info view fill the page. Expanding appends it again, which
        /// restores the old layout because it was the last child.
        /// </summary>
        void btnInfoFullsize_Clicked(object sender, EventArgs e)
        {
            if (_stack.Children.Contains(_markInfo as View))
            {
                btnInfoFullsize.Image = (FileImageSource)HelperXF.IconFileName("pfeilup");
                _stack.Children.Remove(_markInfo as View);
                _stack0.IsVisible = false;
                if (_isHtml)
                {
                    webInfo.VerticalOptions = LayoutOptions.FillAndExpand;
                }
                else
                {
                    txtInfo.VerticalOptions = LayoutOptions.FillAndExpand;
                }
            }
            else
            {
                btnInfoFullsize.Image = (FileImageSource)HelperXF.IconFileName("pfeildown");
                _stack.Children.Add(_markInfo as View);
                _stack0.IsVisible = true;
                if (_isHtml)
                {
                    webInfo.VerticalOptions = LayoutOptions.Fill;
                }
                else
                {
                    txtInfo.VerticalOptions = LayoutOptions.Fill;
                }
            }
        }

        void WebInfo_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // This matches both http and https links. They open outside the app and the WebView
            // navigation is cancelled; other schemes, such as file links, still navigate inside
            // the view.
            if (e.Url.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
            {
                Device.OpenUri(new Uri(e.Url));
                e.Cancel = true;
            }
        }

        public void Show()
        {
            lblViewmodel.Text = ViewModel.DbHelper.GetDatabaseName(Markex);
            ratingBar.Rating = Markex.Mark.Rating;
            chkVisible.Checked = Markex.Mark.Visible;
            txtName.Text = Markex.Mark.Name;
            // Sizes the info view from the current page height. For a page 800 high, the WebView
            // gets 400 and the editor gets 200.
            var height = HelperXF.CurrentPage.Height;
            if (_isHtml)
            {
                var src = new HtmlWebViewSource();
                // Strips the "{db}" placeholder before display. The stored Info keeps it, since it
                // is not written back for HTML.
                var html = Markex.Mark.Info.Contains("{db}") ? Markex.Mark.Info.Replace("{db}", "") : Markex.Mark.Info;
                src.BaseUrl = Device.OnPlatform("", "file://", "" )+ App.AllMyData.RootFolderPic + "/";
                src.Html = html;
                webInfo.HeightRequest = height / 2;
                webInfo.Source = src;
            }
            else
            {
                txtInfo.HeightRequest = height / 4;
                txtInfo.Text = Markex.Mark.Info;
            }
            _markInfo.Show();
        }

        /// <summary>
        /// An empty name shows a message and returns false before the embedded page is asked. If
        /// the embedded page's Save returns false, none of this page's fields are written either.
        /// </summary>
        public bool Save()
        {
            bool ok = false;
            if (string.IsNullOrEmpty(txtName.Text))
            {
                HelperXF.Message(AppResources.MessageDatabaseName, "");
            }
            else
            {
                if (_markInfo.Save())
                {
                    Markex.Mark.Rating = ratingBar.Rating;
                    Markex.Mark.Visible = chkVisible.Checked;
                    Markex.Mark.Name = txtName.Text;
                    if (!_isHtml)
                    {
                        Markex.Mark.Info = txtInfo.Text;
                    }
                    ok = true;
                }
            }
            return ok;
        }

        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            return await _markInfo.DoCommand(cmd);
        }

        public void Help()
        {
        }
    }
}
