/*
 * Downloads a web source in the background when the layer is created, fills empty mark info with
 * the mark name, and then shows the marks. If the download fails, the layer stays empty.
 */
using System.Threading.Tasks;
using LanraVia;
using LanraVia.Db;

namespace Brinorel.MapEngine.Layer
{
    public class StreckensperrungenLayer : SelectionLayer
    {
        public StreckensperrungenLayer(IMarkEx mapex, string tempdir) : base(mapex)
        {
            Task.Run(async () =>
            {
                var selection = await DownloadData(tempdir);
                if (selection == null)
                    return;

                foreach (var markex in selection)
                    if (string.IsNullOrEmpty(markex.Mark.Info))
                        markex.Mark.Info = markex.Mark.Name;

                LayerExtentsWgs = selection.BoundingBox;

                SetNewSelection(selection);
            });
        }
    }
}
