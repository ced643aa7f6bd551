/*
 * Picks a special layer for a predefined map. Only a predefined map whose Source contains the
 * given text gets a StreckensperrungenLayer; any other map, or an exception, returns null.
 */
using LanraVia;
using LanraVia.Db;
using System;
using System.Collections.Concurrent;

namespace Brinorel.MapEngine.Layer
{
	public class Predefined
	{
		public static ILayer CreateLayer (IMarkEx markex, string tempdir)
		{
			try
			{
				var map = markex.Mark as MapItem;
				if (map.IsPredefined)
				{
					if (map.Source.ContainsCaseInvariant("streckensperrungen_motorrad"))
					{
						return new StreckensperrungenLayer(markex, tempdir);
					}
				}
			}
			catch (Exception ex)
			{

			}
			return null;
		}
	}
}
