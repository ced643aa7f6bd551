/// QvMarkInfoPage.cs
///
/// Xamarin.Forms Content Page to show mark info of a Mark, Subfolder, Folder
////

using Xamarin.Forms;

using LanraVia;
using LanraVia.Db;

using BraroTec;
using BraroTec.Maps;

namespace BraroTec.Db
{
    /// <summary>
    /// Outcome of a mark info page: left unchanged, saved or deleted.
    /// </summary>
    public enum eMarkInfoResult { Unchanged, Saved, Deleted }
// -----------------------------------------------------------------------------
    public delegate void SelectCheckChangedDelegate (bool selected);
// -----------------------------------------------------------------------------
}
