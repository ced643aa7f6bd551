namespace LanraVia.Qmv
{
    /// <summary>
    /// A render theme as stored in a vector map (table RenderThemes): the Mapsforge render-theme
    /// XML and a zip archive of the images it names.
    /// </summary>
    public class RenderTheme
    {
        public string Name { get; set; }
        public string Xml { get; set; }
        public byte[] Icons { get; set; }
    }
}
