/*
 * Checks TabControl with two counting tabs. An unknown tab name falls back to the first tab, and
 * tapping a tab's image button swaps the shown view and the selection. Every switch raises
 * OnTabChanged, and a tab's view is created only once however often the tab is activated.
 */
using System.Collections.Generic;
using System.Linq;
using BraroTec.Helper;
using Xamarin.Forms;
using Xunit;

namespace BraroTec.Tests
{
    public class HeadlessFormsTests
    {
        class CountingTab : SingleTab
        {
            public int Created, Activated;

            public CountingTab(string name) : base(name, "info", name)
            {
            }

            public override View CreateView()
            {
                Created++;
                return new Label { Text = Name };
            }

            public override void TabWasActivated() => Activated++;
        }

        /// <summary>
        /// True when root is an ancestor of view, found by walking up the Parent chain; a view not
        /// attached under root yields false.
        /// </summary>
        static bool Shows(Element root, View view)
        {
            for (var e = view.Parent; e != null; e = e.Parent)
                if (e == root)
                    return true;
            return false;
        }

        [Fact]
        public void TabControl_UnknownNameOpensFirstTab_TapOpensTappedTab_ViewBuiltOnce()
        {
            Forms.Init();
            var gps = new CountingTab("GPS");
            var live = new CountingTab("Live");
            var control = new TabControl(new List<ISingleTab> { gps, live });
            var reported = new List<string>();
            control.OnTabChanged += tab => reported.Add(tab.Name);

            control.SetTab("no such tab");
            Assert.True(Shows(control, gps.Control));
            Assert.True(gps.Button.Selected);

            var liveButton = live.Button.Children.OfType<ImageButton>().Single();
            ((IButtonController)liveButton).SendClicked();
            ((IButtonController)liveButton).SendClicked();

            Assert.True(Shows(control, live.Control));
            Assert.False(Shows(control, gps.Control));
            Assert.False(gps.Button.Selected);
            // Three reports: the fallback to GPS, then one for each click on Live, including the
            // second click on the tab already shown.
            Assert.Equal(new[] { "GPS", "Live", "Live" }, reported);
            Assert.Equal(1, live.Created);
            Assert.Equal(2, live.Activated);
        }
    }
}
