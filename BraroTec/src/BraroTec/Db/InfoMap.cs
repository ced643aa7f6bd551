/*
 * Edit panel for a map item, shown as a tab. It shows the map's Url and layer, and for vector maps
 * whose file is found in the app data also the render theme, POI filter, zoom offset and drawing
 * factors. The constructor builds the controls, Show copies the map's values into them, and Save
 * writes them back to the map item. Show and Save touch the vector controls only when the
 * constructor built them.
 */
using BraroTec.Helper;
using LanraVia;
using LanraVia.Db;
using LanraVia.Qmv;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.Db
{
    public class InfoMap : StackLayout, ITabbedPageControl
    {
        Entry txtUrl;
        StepperLabel stepperZoomoffset;
        StepperLabel stepperLayer;
        StepperLabel stepperLineFactor;
        StepperLabel stepperIconFactor;
        StepperLabel stepperFontFactor;
        StepperLabel stepperAreaTransparency;
        OptionPicker<string> pickRendertheme;
        OptionPicker<PoiGroup> pickPoifilter;

        /// <summary>
        /// False for non-vector maps and for vector maps whose file is not found; the vector
        /// controls then stay null and are skipped.
        /// </summary>
        bool _isQmv;
        public IMarkEx Markex { get; set; }
        /// <summary>
        /// Casts on every access, so Markex must be a MapEx holding a MapItem.
        /// </summary>
        LanraVia.Db.MapItem _map { get { return (Markex as MapEx).Mark as MapItem; } }

        public InfoMap(IMarkEx markex)
        {
            this.Markex = markex;

            txtUrl = new Entry { HorizontalOptions = LayoutOptions.FillAndExpand };
            Children.Add(new Label { Style = Styles.QvmTextLabelStyle, Text = "Url" });
            Children.Add(txtUrl);

            stepperLayer = new StepperLabel(0, 10000, 1, "Layer: ", 150);
            Children.Add(stepperLayer);

            _isQmv = _map.IsQmv;

            if (_isQmv)
            {
                Children.Add(Styles.HeaderBar("QV Vector Map"));

                List<string> rt = null;
                var filename = App.AllMyData.FilenameInData(_map.Url);
                if (filename != null)
                {
                    // Render theme names come from the map file itself, and its database is
                    // disposed right after reading them.
                    VectorMap qmv = new VectorMap(App.AllMyData.OpenNewSqliteDb(filename, true));
                    rt = qmv.GetAllRenderThemeNames();
                    qmv.Dispose();

                    pickRendertheme = new OptionPicker<string>("Render theme", 150, 300);
                    pickRendertheme.Values = rt;
                    Children.Add(pickRendertheme);

                    pickPoifilter = new OptionPicker<PoiGroup>("Poi filter", 150, 300);
                    var pg = new List<PoiGroup>();
                    // The POI filter offers every PoiGroup value.
                    foreach (var v in Enum.GetValues(typeof(PoiGroup)))
                    {
                        pg.Add((PoiGroup)v);
                    }
                    pickPoifilter.Values = pg;
                    Children.Add(pickPoifilter);

                    // Zoom offset runs from -5 to 5 in whole steps; the size factors run from 0.1
                    // to 5 and transparency from 0 to 1, both in steps of 0.1.
                    stepperZoomoffset = new StepperLabel(-5, 5, 1, "Zoom offset: ", 150);
                    stepperLineFactor = new StepperLabel(0.1, 5, 0.1, "Factor line width: ", 150);
                    stepperFontFactor = new StepperLabel(0.1, 5, 0.1, "Factor font size: ", 150);
                    stepperIconFactor = new StepperLabel(0.1, 5, 0.1, "Factor poi size: ", 150);
                    stepperAreaTransparency = new StepperLabel(0, 1, 0.1, "Area transparency: ", 150);

                    Children.Add(stepperZoomoffset);
                    Children.Add(stepperLineFactor);
                    Children.Add(stepperFontFactor);
                    Children.Add(stepperIconFactor);
                    Children.Add(stepperAreaTransparency);
                }
                else
                {
                    _isQmv = false;
                }
            }
        }

        public void InitView()
        {

        }

        public void Show()
        {
            txtUrl.Text = _map.Url;
            stepperLayer.Value = _map.Layer;
            if (_isQmv)
            {
                VecmapSettings s = _map.Vecmapsettings;
                stepperZoomoffset.Value = s.ZoomOffset;
                // Rounded to one decimal to match the 0.1 step; e.g. a stored 1.2499 shows as 1.2.
                stepperLineFactor.Value = Math.Round(s.LineFactor,1);
                stepperIconFactor.Value = Math.Round(s.IconFactor,1);
                stepperFontFactor.Value = Math.Round(s.FontFactor,1);
                stepperAreaTransparency.Value = Math.Round(s.AreaTransparency,1);
                pickRendertheme.SelectedItem = s.RenderTheme;
                // PoiGroupsVisible is stored as an int and cast to the enum here; Save casts it
                // back.
                pickPoifilter.SelectedItem = (PoiGroup)s.PoiGroupsVisible;
            }
        }

        public bool Save()
        {
            _map.Url = txtUrl.Text;
            // The stepper value is truncated to an int.
            _map.Layer = (int)stepperLayer.Value;
            if (_isQmv)
            {
                // Builds a fresh settings object from the controls and assigns it to the map as a
                // whole.
                VecmapSettings s = new VecmapSettings();
                s.ZoomOffset = (int)stepperZoomoffset.Value;
                s.LineFactor = (float)stepperLineFactor.Value;
                s.IconFactor = (float)stepperIconFactor.Value;
                s.FontFactor = (float)stepperFontFactor.Value;
                s.AreaTransparency = (float)stepperAreaTransparency.Value;
                s.RenderTheme = pickRendertheme.SelectedItem;
                s.PoiGroupsVisible = (int)pickPoifilter.SelectedItem;
                _map.Vecmapsettings = s;
            }
            return true;
        }

        public void Help()
        {
        }

        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            // No commands are handled.
            return false;
        }
    }
}
