/// ITabbedPageControl.cs
///
/// XF Interface to define methods for inner TabbedPage
/// containing a MarkEx which is to be viewed or edited.
////
using System.Threading.Tasks;

using Xamarin.Forms;

namespace BraroTec
{
    /// <summary>
    /// Commands passed to ITabbedPageControl.DoCommand.
    /// </summary>
    public enum eTabbedPageCommand
    {
        UpdateSummary,
        Showinmap,
        Delete,
        Close,
        Refresh,
        Show
    }
// -----------------------------------------------------------------------------
    public interface ITabbedPageControl
    {
        LanraVia.Db.IMarkEx Markex { get; set; }
        void InitView ();
        void Show ();
        void Help ();
        /// <summary>
        /// The bool reports whether saving succeeded.
        /// </summary>
        bool Save ();
        Task<bool> DoCommand (eTabbedPageCommand cmd);
        /// <summary>
        /// Icon of the page's tab. Pages that name none give the file name of their Page icon.
        /// </summary>
        string IconName => System.IO.Path.GetFileNameWithoutExtension(((this as Page)?.IconImageSource as FileImageSource)?.File);
    }
}
