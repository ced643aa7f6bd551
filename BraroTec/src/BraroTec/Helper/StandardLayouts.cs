using System;
using System.Linq;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    /// <summary>
    /// Factories for the plain stacks the pages are built from. The params lists take views as
    /// children, a Thickness as padding and a number as spacing, in any order.
    /// </summary>
    public static class StandardLayouts
    {
        /// <summary>
        /// The entry action sheets show between groups of choices; choosing it does nothing.
        /// </summary>
        public const string MENUSEPARATOR = "────────";

        public static StackLayout StackLayoutColumn(params object[] items) =>
            Stack(StackOrientation.Vertical, items);

        public static StackLayout StackLayoutRow(params object[] items) =>
            Stack(StackOrientation.Horizontal, items);

        static StackLayout Stack(StackOrientation orientation, object[] items)
        {
            var stack = new StackLayout
            {
                Orientation = orientation,
                Padding = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            foreach (var item in items)
            {
                if (item is View view)
                    stack.Children.Add(view);
                else if (item is Thickness padding)
                    stack.Padding = padding;
                else if (item is int || item is double)
                    stack.Spacing = Convert.ToDouble(item);
            }
            return stack;
        }

        /// <summary>
        /// An empty view that takes the free room of a row, pushing what follows to the far end.
        /// </summary>
        public static View StackLayoutFiller() =>
            new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand, Color = Color.Transparent, HeightRequest = 1 };

        /// <summary>
        /// The view in a thin grey frame.
        /// </summary>
        public static View Bordered(View view) =>
            new Frame { Content = view, Padding = 2, HasShadow = false, BorderColor = Color.Gray, BackgroundColor = Color.Transparent };

        /// <summary>
        /// Fixes an icon button to cWidth x cHeight without the padding that would shrink its image.
        /// </summary>
        public static void ProperSize(this Button button, int cWidth, int cHeight)
        {
            button.WidthRequest = cWidth;
            button.HeightRequest = cHeight;
            button.Padding = 0;
            button.HorizontalOptions = LayoutOptions.Start;
            button.VerticalOptions = LayoutOptions.Center;
        }
    }
}
