using System;

namespace LanraVia.Db
{
    /// <summary>
    /// What changed on the marks handed with a change notification.
    /// </summary>
    public enum WhatsChanging
    {
        Data,
        DataInvalid,
        DatabaseFilter,
        PoiFilter,
        New,
        NewItem,
        Added,
        Updated,
        Deleted,
        DeleteTiles,
        Value,
        Content,
        InternetContent,
        Summary,
        Style,
        Geometry,
        Coordinate,
        Position,
        Track,
        Visible,
        Visibility,
        VisibilityChanged,
        HiddenShown,
        SelectionRemovedAll,
        Internal,
        Done
    }

    /// <summary>
    /// App-wide hub: whoever changes marks tells the map layers and lists through here.
    /// </summary>
    public static class DataChangedNotifier
    {
        public static event Action<WhatsChanging, Selection> OnDataChanged;

        public static void Notify(WhatsChanging whatschanging, Selection selection)
        {
            OnDataChanged?.Invoke(whatschanging, selection);
        }

        public static void Notify(WhatsChanging whatschanging, IMarkEx markex)
        {
            Notify(whatschanging, new Selection(markex));
        }
    }
}
