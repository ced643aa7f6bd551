/*
 * Edits one of the default styles from the settings by reusing StyleControl on a mark created for
 * the chosen style type. On each dirty notification, if the account may edit default styles, the
 * control saves, replaces that default style and copies the user styles into the app settings.
 */
using BraroTec.Db;
using BraroTec.Helper;
using System;
using Xamarin.Forms;

namespace BraroTec.Db
{
	public class StyleControlForSettings : StyleControl
	{
		LanraVia.Db.Style.DefaultStyles.StyleTypes _styleType;

		public StyleControlForSettings()
		{
			this.OnDirty += StyleControlForSettings_OnDirty;
		}

		/// <summary>
		/// InitStyle must run first, so that _styleType and _style name the style being edited.
		/// </summary>
		private async void StyleControlForSettings_OnDirty(bool save)
		{
			if (await License.AccountManager.IsAllowed(GarviVel.User.SpecificVersion.Function.EditDefaultStyle, true))
			{
				Save();
				LanraVia.Db.Style.DefaultStyles.ChangeDefaultStyle(_styleType, _style);
				App.Settings.UserStyles = LanraVia.Db.Style.DefaultStyles.UserStyles;
			}
		}

		public void InitStyle(LanraVia.Db.Style.DefaultStyles.StyleTypes styletype)
		{
			_styleType = styletype;

			Content = null;
			var mark = LanraVia.Db.Style.DefaultStyles.CreateMark(styletype);
			Markex = LanraVia.Db.DbHelper.NewMarkEx(mark);
			// The same mark serves as both Markex and _style, so ChangeDefaultStyle receives the
			// object this control edits.
			_style = mark as LanraVia.Db.IMarkStyle;
			InitView();
		}
	}
}
