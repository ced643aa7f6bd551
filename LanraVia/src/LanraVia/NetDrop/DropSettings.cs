namespace LanraVia.NetDrop
{
    /// <summary>
    /// NetDrop receiver settings: whether the app listens for data and on which port.
    /// </summary>
    public class DropSettings
    {
        public bool Listening { get; set; }
        public int Port { get; set; }
    }
}
