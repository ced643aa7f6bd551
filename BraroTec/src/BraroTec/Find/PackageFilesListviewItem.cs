using Xamarin.Forms;

namespace BraroTec.Find
{
    /// <summary>
    /// Row of the package list (a QvFiles.File): name, then date, categories (with the install
    /// state) and size, then the info text.
    /// </summary>
    class PackageFilesListviewItem : ViewCell
    {
        public PackageFilesListviewItem()
        {
            var lblName = new Label { Style = Styles.QvmTextMediumStyle, LineBreakMode = LineBreakMode.TailTruncation };
            lblName.SetBinding(Label.TextProperty, "Name");
            var lblDateCatSize = new Label { Style = Styles.QvmTextNormalStyleAccent, LineBreakMode = LineBreakMode.TailTruncation };
            lblDateCatSize.SetBinding(Label.TextProperty, "DateCatSize");
            var lblInfo = new Label { Style = Styles.QvmTextLabelStyle, LineBreakMode = LineBreakMode.WordWrap };
            lblInfo.SetBinding(Label.TextProperty, "Info");

            View = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(0, 3),
                Spacing = 2,
                Children = { lblName, lblDateCatSize, lblInfo }
            };
        }
    }
}
