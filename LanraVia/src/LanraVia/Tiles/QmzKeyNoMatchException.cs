/*
 * Signals a key mismatch with a localized message and no stack trace.
 */
using System;
using LanraVia.Localization;

namespace LanraVia.Tiles
{
	public class QmzKeyNoMatchException : Exception
	{
		//for xamarin exception beautifying
		public override string Message => AppResources.QmzKeyNoMatch;

		public override string StackTrace => null;
	}
}
