/*
 * Adds a settable object Tag to the Xamarin.Forms radio button.
 */
using Xamarin.Forms;

namespace BraroTec.Helper.Controls
{
    class RadioButtonEx : RadioButton
    {
        public object Tag { get; set; }
    }
}
