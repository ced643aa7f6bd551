/*
 * A XAML markup extension that turns a Source name into an image loaded from this assembly's
 * embedded resources.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace BraroTec
{
    [ContentProperty(nameof(Source))]
    public class ImageResourceExtension : IMarkupExtension
    {
        private string _source;

        public string Source
        {
          get { return _source;}
          // The name is resolved when it is set, so the getter returns the resolved name.
          set { _source = HelperXF.FindResourceName(value); }
        }

        public object ProvideValue(System.IServiceProvider serviceProvider)
        {
            if (Source == null)
            {
                // If Source is unset, no image is provided.
                return null;
            }

            return ImageSource.FromResource(Source, typeof(ImageResourceExtension).Assembly);
        }
    }
}
