using System.Collections;

namespace LanraVia.Db
{
    /// <summary>
    /// Forward cursor over a sequence of records of one view model.
    /// </summary>
    public abstract class Cursor
    {
        protected int current_position;

        public ViewModel Viewmodel { get; set; }

        public IEnumerable Source { get; set; }

        public IEnumerator Iter { get; set; }

        /// <summary>
        /// 1-based position of CurrentItem, 0 before the first.
        /// </summary>
        public int CurrentPosition => current_position;

        /// <summary>
        /// The item at the current position, null before the first.
        /// </summary>
        public object CurrentItem => current_position > 0 ? Iter?.Current : null;

        /// <summary>
        /// Starts again before the first item of Source.
        /// </summary>
        public void ReCreate()
        {
            Iter = Source?.GetEnumerator();
            current_position = 0;
        }

        public abstract int Save(object item);
    }

    /// <summary>
    /// Rating display helpers.
    /// </summary>
    public static class Ratings
    {
        public static string checkmark = "\u2713";

        /// <summary>
        /// One star per rating point, e.g. 3 gives three stars.
        /// </summary>
        public static string RatingToString(int rating)
        {
            return rating > 0 ? new string('\u2605', rating) : string.Empty;
        }
    }
}
