/*
 * Wraps a Categorie so the database browser can handle it like any other mark: it reports the
 * Categorie data type, takes read-only from its view model (false when there is none), and has no
 * start point or bounding box.
 */
using LanraVia.Geo;
using LanraVia.Maps;
using System.Threading.Tasks;

namespace LanraVia.Db
{
    /// <summary>
    /// A category of a database as a mark (database browser).
    /// </summary>
    public class CatEx : IMarkEx
    {
        public CatEx(Categorie categorie, ViewModel viewmodel)
        {
            Mark = categorie;
            Viewmodel = viewmodel;
        }

        public IMark Mark { get; set; }
        public ViewModel Viewmodel { get; set; }
        public EnumsConsts.eDatatypes Datatype => EnumsConsts.eDatatypes.Categorie;
        public bool IsReadOnly => Viewmodel?.IsReadOnly ?? false;
        public Segments Track { get; set; }
        public LocationArea BoundingBox => null;
        public Coordinate Startpoint => null;
        public bool Hidden { get; set; }
        public string Name2 { get; set; }
        public bool NeedRecalc { get; set; }
        public long ID { get; set; }
        public LocationVector Vector { get; set; }
        public MouseHit MouseHit { get; set; }

        /// <summary>
        /// The clone shares this view model, so saving the clone writes into the same database.
        /// </summary>
        public IMarkEx Clone => new CatEx((Categorie)Mark.Clone, Viewmodel);

        public void SetVectorStart(Coordinate coo)
        {
        }

        /// <summary>
        /// Saves the category (e.g. after a rename).
        /// </summary>
        public async Task Save(bool full_save)
        {
            // full_save is not used; with no view model the call saves nothing.
            Viewmodel?.SaveMark(Mark);
        }

        public override string ToString()
        {
            return Mark.Name;
        }
    }
}
