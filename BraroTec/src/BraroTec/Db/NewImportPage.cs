using System.Collections.Generic;
using LanraVia.Db;

namespace BraroTec.Db
{
	/// <summary>
	/// Import of files into the active database and the table last chosen (the files page with only
	/// its import tab).
	/// </summary>
	public class NewImportPage : FilesPage
	{
		public NewImportPage() : base(App.AllMyData.ActiveDb, App.AllMyData.SelectedCat, new List<IMark>())
		{
		}
	}
}
