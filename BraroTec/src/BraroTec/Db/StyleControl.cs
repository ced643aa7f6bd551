/*
 * Edits a mark's drawing style: two colours, a shared transparency, a size, and for waypoints a
 * symbol and a show-name flag. InitView clones the style of Markex.Mark into _style and builds the
 * page once; labels differ between waypoints and lines. Each handler changes _style, refreshes the
 * buttons through Show and raises OnDirty. Nothing reaches the mark until Save copies the values
 * from _style back into it.
 */
using System.Threading.Tasks;

using LanraVia;
using LanraVia.Localization;

using BraroTec.Helper;

using Xamarin.Forms;

using ViewModel = LanraVia.Db;
using System;


namespace BraroTec.Db
{
    public class StyleControl : ContentPage, ITabbedPageControl
    {
        public ViewModel.IMarkEx Markex { get; set; }

        /// <summary>
        /// Working copy cloned from the mark in InitView; every edit goes here until Save.
        /// </summary>
        protected ViewModel.IMarkStyle _style;

        /// <summary>
        /// Raised when the user changed a colour, the transparency or the symbol.
        /// </summary>
        public event OnDirtyDelegate OnDirty;

        private Button btnColor1;
        private Button btnColor2;
        private Button btnSym;
        /// <summary>
        /// True for Waypoint and RouteWP. Only then are btnSym and lblSymbol created, and Show
        /// reads them only in that case.
        /// </summary>
        private bool _isWp;
        private Label lblSymbol;
        private ImageTextCheckbox chkShowname;
        private Slider sldTransparenz;

        public StyleControl()
        {
            Title = AppResources.StylePageTitle;
            Icon = (FileImageSource)HelperXF.IconFileName("style");
        }

        public void InitView()
        {
            if (Content == null)
            {
                // Defaults are applied to the clone, so the mark itself stays unchanged unless
                // Save runs.
                _style = Markex.Mark.Clone as ViewModel.IMarkStyle;
                ViewModel.Style.StyleExtensions.SetDefaultStyle(_style, false);
                _isWp = Markex.Datatype == ViewModel.EnumsConsts.eDatatypes.Waypoint || Markex.Datatype == ViewModel.EnumsConsts.eDatatypes.RouteWP;
                var stack = new StackLayout
                {
                    Orientation = StackOrientation.Vertical,
                    Padding = new Thickness(10),
                    Spacing = 5,
                };
                var lblLayer = new Label { Style = Styles.QvmTextLabelStyle };
                stack.Children.Add(lblLayer);
                var row1 = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5 };
                btnColor1 = new Button { Text = "  " + AppResources.ParameterColor + "  ", HorizontalOptions = LayoutOptions.Start, BorderWidth = 1 };
                btnColor1.Clicked += btnColor1_Clicked;
                row1.Children.Add(btnColor1);
                btnColor2 = new Button { HorizontalOptions = LayoutOptions.Start, BorderWidth = 1 };
                btnColor2.Clicked += btnColor2_Clicked;
                row1.Children.Add(btnColor2);
                var wlabel = 120;
                var wslider = 50;
                // ValueLabels and Values pair by index, so "L" stands for 150 and "XS" for 50. The
                // picked value goes straight into _style.Size1.
                var optSize = new OptionPicker<int>(_isWp ? AppResources.ParameterSymbolSize : AppResources.ParameterLineWidth, wlabel, wslider)
                {
                    ValueLabels = new System.Collections.Generic.List<string> { "XS", "S", "M", "L", "XL" },
                    Values = new System.Collections.Generic.List<int> { 50, 75, 100, 150, 200 },
                    SelectedItem = _style.Size1
                };
                optSize.OnNewValue += (newvalue) =>
                {
                    _style.Size1 = newvalue;
                };
                var row2 = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5 };
                row2.Children.Add(new Label
                {
                    Style = Styles.QvmTextLabelStyle,
                    Text = AppResources.TextTransparency,
                    WidthRequest = wlabel,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start
                });
                // The slider starts at Color1's alpha, which Color.FromUint reads from the top
                // byte of the ARGB value as a fraction from 0 to 1.
                sldTransparenz = new Slider
                {
                    Minimum = 0,
                    Maximum = 1,
                    Value = Color.FromUint((uint)_style.Color1).A,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = wlabel + wslider
                };
                sldTransparenz.ValueChanged += sldTransparenz_ValueChanged;
                row2.Children.Add(sldTransparenz);
                // Flag bit 2 clear means the name is shown; Save writes the inverted checkbox
                // value back into that bit.
                chkShowname = new ImageTextCheckbox(AppResources.MarksShowname, "checked_")
                {
                    Checked = _style.Flagstyle.IsFlagNotSet(2)
                };
                if (_isWp)
                {
                    lblLayer.Text = "Symbol";
                    btnColor2.Text = "  " + AppResources.TextBackground + "  ";
                    btnSym = new Button { HorizontalOptions = LayoutOptions.Start, BorderWidth = 1 , WidthRequest = 40 };
                    btnSym.Clicked += btnSym_Clicked;
                    row1.Children.Add(btnSym);
                    lblSymbol = new Label { Style = Styles.QvmTextLabelStyle };
                    row1.Children.Add(lblSymbol);
                }
                else
                {
                    lblLayer.Text = AppResources.TextLine;
                    btnColor2.Text = "  " + AppResources.TextOutline + "  ";
                    chkShowname.IsVisible = false;
                }
                stack.Children.Add(row1);
                stack.Children.Add(row2);
                stack.Children.Add(optSize);
                stack.Children.Add(chkShowname);
                Content = stack;
                Show();
            }
        }

        /// <summary>
        /// Applies the slider's alpha to both colours while keeping their RGB parts. A colour equal
        /// to 0 is skipped and stays 0, so it does not turn into a coloured value with alpha.
        /// </summary>
        void sldTransparenz_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (_style.Color1 != 0)
            {
                var col = Color.FromUint((uint)_style.Color1);
                _style.Color1 = HelperX.Argb2Color(sldTransparenz.Value, col.R, col.G, col.B);
            }
            if (_style.Color2 != 0)
            {
                var col = Color.FromUint((uint)_style.Color2);
                _style.Color2 = HelperX.Argb2Color(sldTransparenz.Value, col.R, col.G, col.B);
            }
            Show();
            OnDirty?.Invoke(true);
        }

        async void btnColor1_Clicked(object sender, EventArgs e)
        {
            // The picker gets the current colour and transparency. Only a result that differs from
            // the current colour counts as an edit and raises OnDirty.
            var col = await ColorGridPicker.Pick($"Select {btnColor1.Text}", _style.Color1, sldTransparenz.Value);
            if (col != _style.Color1)
            {
                _style.Color1 = col;
                Show();
                OnDirty?.Invoke(true);
            }
        }

        async void btnColor2_Clicked(object sender, EventArgs e)
        {
            var col = await ColorGridPicker.Pick($"Select {btnColor2.Text}", _style.Color2, sldTransparenz.Value);
            if (col != _style.Color2)
            {
                _style.Color2 = col;
                Show();
                OnDirty?.Invoke(true);
            }
        }

        async void btnSym_Clicked(object sender, EventArgs e)
        {
            // As with the colours, picking the same symbol again changes nothing and raises no
            // OnDirty.
            var pick = await SymbolGridPicker.Pick("Select symbol", _style.Symbol);
            if (pick != _style.Symbol)
            {
                _style.Symbol = pick;
                Show();
                OnDirty?.Invoke(true);
            }
        }

        public void Show()
        {
            // Each colour is an ARGB integer, so each button shows the colour with its
            // transparency.
            btnColor1.BackgroundColor = Color.FromUint((uint)_style.Color1);
            btnColor2.BackgroundColor = Color.FromUint((uint)_style.Color2);
            if (_isWp)
            {
                btnSym.Image = (FileImageSource)HelperXF.IconFileName("wps/" + _style.Symbol);
                // The icon path is "wps/" plus the symbol name, and the label shows the name with
                // the "g16a_" prefix removed.
                lblSymbol.Text = _style.Symbol.Replace("g16a_", "");
            }
        }

        public bool Save()
        {
            // If Content is null, InitView never ran and _style was never cloned; the mark is then
            // left as it is and Save still returns true.
            if (Content != null)
            {
                (Markex.Mark as ViewModel.IMarkStyle).Color1 = _style.Color1;
                (Markex.Mark as ViewModel.IMarkStyle).Color2 = _style.Color2;
                (Markex.Mark as ViewModel.IMarkStyle).Size1 = _style.Size1;
                (Markex.Mark as ViewModel.IMarkStyle).Symbol = _style.Symbol;
                // The flag value is copied into a local because FlagSet takes it by ref, and a
                // property cannot be passed by ref. Bit 2 is set when the checkbox is unchecked.
                var fs = _style.Flagstyle;
                HelperX.FlagSet(ref fs, 2, !chkShowname.Checked);
                (Markex.Mark as ViewModel.IMarkStyle).Flagstyle = fs;
            }
            return true;
        }

        public void Help()
        {
        }

        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            // Returns false for every command.
            return await Task.FromResult(false);
        }
    }
}
