/*
 * An Image that also carries a sketch renderer, an integer Fillcolor, and NeedPan and NeedTap
 * flags for other code to set and read.
 */
using LanraVia.Sketch;
using Xamarin.Forms;

namespace BraroTec.Helper
{
    public class SketchImage : Image
    {
        public ISketchRenderer Renderer { get; set; }
        public int Fillcolor { get; set; }
        public bool NeedPan { get; set; }
        public bool NeedTap { get; set; }
    }
}
