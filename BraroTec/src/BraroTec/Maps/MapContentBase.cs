/// MapContentBase.cs
///
/// Include for qv_XF Xamarin.Forms.
/// Handle Xamarin.Forms map display.
////

using Xamarin.Forms;

using LanraVia.Db;

namespace BraroTec.Maps
{
    /// <summary>
    /// Reports a map content button press, with the affected mark and the button's name.
    /// </summary>
    public delegate void MapContentButtonDelegate (IMarkEx markex, string button);
}
