/*
 * Tab panel for a route: it shows the route's summary with its routing options and a button to
 * change those options. Show takes the route from Markex and must run before the button is used,
 * because the click handler passes that route to the options dialog. After a confirmed change, the
 * summary is redrawn.
 */
using BraroTec.Navi;
using LanraVia;
using LanraVia.Db;
using LanraVia.Localization;
using LanraVia.Qmv;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace BraroTec.Db
{
    public class InfoRoute : StackLayout, ITabbedPageControl
    {
        RouteEx _routeEx;

        public IMarkEx Markex { get; set; }


        Label lblSummary;

        public InfoRoute()
        {
            lblSummary = new Label() { Style = Styles.QvmTextLabelStyleAccent, Text = "-" };

            var btnOptions = new Button() { Text = AppResources.NaviRoutingOptions, HorizontalOptions = LayoutOptions.Start };
            btnOptions.Clicked += btnOptions_Clicked;

            Children.Add(lblSummary);
            Children.Add(btnOptions);
        }

        private async void btnOptions_Clicked(object sender, EventArgs e)
        {
            bool ok = await NaviOptions.Choose(_routeEx);
            if (ok)
            {
                Show();
            }
        }

        public void InitView()
        {
            
        }

        public void Show()
        {
            _routeEx = Markex as RouteEx;
            string q = Markex.Viewmodel.GetSummary(Markex.Mark);
            // Without a summary the label keeps its previous text, which is "-" at first.
            if (q != null)
            {
                lblSummary.Text = q + "\n" + _routeEx.RoutingOptionsInfo;
            }
        }

        public bool Save()
        {
            return true;
        }

        public async Task<bool> DoCommand(eTabbedPageCommand cmd)
        {
            // Only Refresh is handled, by redrawing and returning true; every other command
            // returns false.
            switch (cmd)
            {
            case eTabbedPageCommand.Refresh:
                Show();
                return true;

            default:
                break;
            }

            return false;
        }

        public void Help()
        {
        }
    }
}
