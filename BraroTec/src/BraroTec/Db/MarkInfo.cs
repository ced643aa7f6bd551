using System;
using System.Threading.Tasks;
using LanraVia.Db;
using Xamarin.Forms;
using static LanraVia.Db.EnumsConsts;

namespace BraroTec.Db
{
	/// <summary>
	/// Entry points of the mark editor: open a MarkInfoPage for a mark and wait until it is left.
	/// </summary>
	public static class MarkInfo
	{
		/// <summary>
		/// Opens the editor of a mark. idTyp selects a sub-item in the list tab (route point id,
		/// track point position, segment); idCat is the index of the tab to open (-1: the first).
		/// </summary>
		public static Task<eMarkInfoResult> EditMark(IMark mark, ViewModel viewmodel = null, int idTyp = -1, int idCat = -1)
		{
			return EditMark(DbHelper.NewMarkEx(mark, viewmodel), idTyp, idCat);
		}

		public static async Task<eMarkInfoResult> EditMark(IMarkEx markex, int idTyp = -1, int idCat = -1)
		{
			// Marks without a database (search results, POIs) are stored in the active one when saved.
			if (markex.Viewmodel == null)
				markex.Viewmodel = App.AllMyData.ActiveDb;
			if (markex.Mark.IdCat == 0)
				markex.Viewmodel.SetDefaultCategorieIfNull(markex.Mark);

			var page = new MarkInfoPage(markex, idTyp, idCat);
			await HelperXF.CurrentPage.Navigation.PushAsync(page, App.Animate);
			return await page.Result;
		}

		/// <summary>
		/// Creates a record of the datatype in the table and opens it in the editor. Returns the id
		/// of the saved record, 0 when it was not saved.
		/// </summary>
		public static async Task<int> NewMark(Categorie cat, eDatatypes datatype, ViewModel viewmodel)
		{
			IMark mark;
			if (datatype == eDatatypes.Route)
				mark = new Route();
			else
				mark = new Waypoint { Datetime = DateTime.UtcNow };
			mark.Name = DbHelper.NewRecord(datatype);
			mark.IdCat = cat.Id;
			mark.Visible = true;
			mark.Created = DateTime.UtcNow;

			var result = await EditMark(mark, viewmodel);
			return result == eMarkInfoResult.Saved ? mark.Id : 0;
		}
	}
}
