/*
 * Wraps an enumerable of marks from one category as a cursor. Saving and lookup by Id go through
 * the view model, which is set before ReCreate runs. SetPositionId moves the position by
 * restarting enumeration of the source.
 */
using System.Collections;
using LanraVia.Geo;

namespace LanraVia.Db
{
	public class CursorMark : Cursor
	{
		public Categorie Categorie { get; set; }

		public CursorMark(IEnumerable enumerable, ViewModel _viemodel, Categorie _categorie)
		{
			Viewmodel = _viemodel;
			Categorie = _categorie;

			Source = enumerable;
			ReCreate();
		}

		public override int Save(object item)
		{
			return Viewmodel.SaveMark((IMark)item);
		}

		public int SetPositionId(int id)
		{
			if (Iter == null)
				return 0;

			if (id == 0)
				return 0;

			if (CurrentItem != null && ((IMark)CurrentItem).Id == id)
				return CurrentPosition;

			// Restarts from the first item. Positions are 1-based, so an Id found at the third
			// item returns 3. If no item matches, the position is reset to 0 after the enumerator
			// has run to the end.
			Iter = Source.GetEnumerator();
			current_position = 0;

			while (Iter.MoveNext())
			{
				current_position++;
				if (((IMark)Iter.Current).Id == id)
					return current_position;
			}

			current_position = 0;
			return 0;
		}

		public IMark GetItem(int id)
		{
			if ((CurrentItem != null) && (((IMark)CurrentItem).Id == id))
				return (IMark)CurrentItem;

			return Viewmodel.GetMark(id, Categorie.Datatype);
		}
	}
}
