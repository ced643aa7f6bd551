/*
 * Displays one in-app purchase product as a list row, with its name and description stacked on the
 * left and a yearly price on the right. The name and description labels bind to the product's
 * properties. The price label binds to the whole product and formats it through
 * PriceValueConverter. After each change of binding context, the cell copies the laid-out stack's
 * height onto itself.
 */
using Plugin.InAppBilling;
using BraroTec.Helper;
using System;
using static LanraVia.Localization.AppResources;
using Xamarin.Forms;

namespace BraroTec.License
{
    class AppstoreProductListviewItem : Xamarin.Forms.ViewCell
    {
        public AppstoreProductListviewItem()
        {
            var label1 = new Xamarin.Forms.Label()
            {
                HorizontalOptions = Xamarin.Forms.LayoutOptions.StartAndExpand,
                LineBreakMode = LineBreakMode.CharacterWrap,
                Style = Styles.QvmTextNormalStyle,
            };
            label1.SetBinding(Label.TextProperty, "Name", BindingMode.Default);


            var label2 = new Xamarin.Forms.Label()
            {
                HorizontalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
               Style = Styles.QvmTextLabelStyle,
            };
            label2.SetBinding(Label.TextProperty, "Description", BindingMode.Default);


            var label3 = new Xamarin.Forms.Label()
            {
                HorizontalOptions = Xamarin.Forms.LayoutOptions.EndAndExpand,
                VerticalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
               Style = Styles.QvmTextLabelStyle,
            };
            // Path "." binds the label to the whole row object, so the converter receives the
            // product itself instead of a single property.
            label3.SetBinding(Label.TextProperty,  new Binding() { Path=".", Converter = new PriceValueConverter() });


            var stack = StandardLayouts.StackLayoutRow(
                        StandardLayouts.StackLayoutColumn(
                     label1,
                     label2,
                     3, new Thickness(6)
                     ),
                     label3,
                     new Thickness(6)
                     );

            View = stack;

            // Runs whenever the row is given a new item. Any exception while copying the stack's
            // height is ignored, so the row keeps its previous height.
            BindingContextChanged += (s, e) =>
            {
                var stackx = View as StackLayout;
                try
                {
                    Height = stackx.Height;
                }
                catch (Exception)
                {
                }
            };
        }

        /// <summary>
        /// One-way only: Convert turns a product into text, and ConvertBack throws. For example, a
        /// LocalizedPrice of "4,99 €" is shown as "4,99 € / Year", and anything that is not an
        /// InAppBillingProduct shows as an empty string.
        /// </summary>
        internal class PriceValueConverter : Xamarin.Forms.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var v = value as InAppBillingProduct;
                if (v == null)
                {
                    return string.Empty;
                }
                return v.LocalizedPrice + " / Year";
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }
        }
    }
}
