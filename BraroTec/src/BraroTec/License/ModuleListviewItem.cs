/*
 * Defines a list cell that shows one licence module on a single, non-wrapping line. Its label
 * binds to the whole item through a converter that formats the module name and article number.
 */
using GarviVel.User;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace BraroTec.License
{
    internal class ModuleListviewItem : ViewCell
    {
        public ModuleListviewItem()
        {
            var label = new Label
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                LineBreakMode = LineBreakMode.NoWrap,
                Style = Styles.QvmTextLabelStyle
            };
            // The path "." binds the entire item, not a property, so the converter receives the
            // Module object itself.
            label.SetBinding(Label.TextProperty, new Binding()
            {
                Path = ".",
                Converter = new ModuleValueConverter()
            });

            View = label;
        }

        internal class ModuleValueConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                GarviVel.User.Module module = value as GarviVel.User.Module;
                if (module == null) return string.Empty;
                // For example, Name "Topo" and article "A12" give "Topo (A12)" followed by two
                // spaces. Any item that is not a Module shows an empty string.
                return module.Name + " (" + module.QvArticleNo + ")  ";
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The binding is one-way only, so ConvertBack is never expected to run.
                throw new NotImplementedException();
            }
        }
    }
}
