/*
 * Checks a map's Url before the map is opened: an empty Url, or one for a particular tile provider
 * that still holds the subscription placeholder word, blocks opening (the latter with a message).
 * A Url with a numeric host is rewritten to a named host and saved.
 */
using LanraVia;
using LanraVia.Db;

namespace BraroTec.Db
{
    public class CheckBeforeOpen
    {
        public static bool CheckMap(MapEx mapex)
        {
            MapItem map = mapex.Mark as MapItem;
            if (string.IsNullOrEmpty(map.Url)) return false;

            if (map.Url.Contains("wanderreitkarte"))
            {
                if (map.Url.Contains("MY_TICKET_NO"))
                {
                    HelperXF.Message("Wanderreitkarte.de:\nBitte ersetzen Sie zuerst das Wort MY_TICKET_NO durch Ihre Abo-Nummer (im Feld Url in der Karten-Info).", "");
                    return false;
                }
            }
            else if (map.Url.Contains("185.27.252.211"))
            {
                map.Url = map.Url.Replace("185.27.252.211", "tile.memomaps.de");
                mapex.Save(false);
            }
            return true;
        }
    }
}
