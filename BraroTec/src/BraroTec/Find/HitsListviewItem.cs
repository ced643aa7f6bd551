/*
 * A list cell for search hits. The first row shows the hit's Vector.Info and then Mark.Name; the
 * second row shows Mark.Info passed through InfoValueConverter. Each item binds by path to its
 * Mark and Vector members.
 */
using BraroTec.Db;
using LanraVia.Db;
using Xamarin.Forms;

namespace BraroTec.Find
{
    class HitsListviewItem : ViewCell
    {
        public HitsListviewItem()
        {
            Label txtName = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation,
                Style = Styles.QvmTextNormalStyle
            };
            // The name takes the rest of the row and is cut at the end when it is too long.
            txtName.SetBinding(Label.TextProperty, "Mark.Name");

            // Fill without expanding lets this label keep its text width in front of the name.
            Label txtVector = new Label
            {
                HorizontalOptions = LayoutOptions.Fill,
                Style = Styles.QvmTextNormalStyle
            };
            txtVector.SetBinding(Label.TextProperty, "Vector.Info");

            Label txtInfo = new Label
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.TailTruncation,
                Style = Styles.QvmTextLabelStyle
            };
            // The converter turns Mark.Info into the displayed text; the label is truncated at the
            // end like the name.
            txtInfo.SetBinding(Label.TextProperty,
               new Binding
               {
                   Path = "Mark.Info",
                   Converter = new InfoValueConverter(),
               });

            StackLayout layout11 = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Horizontal,
                Spacing = 6,
                Children = { txtVector, txtName }
            };
            StackLayout layout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                Orientation = StackOrientation.Vertical,
                Spacing = 3,
                Children = {
                    layout11,
                    txtInfo
                }
            };
            View = layout;
        }
    }
}
