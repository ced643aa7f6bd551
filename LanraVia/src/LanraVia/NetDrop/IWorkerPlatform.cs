using System.Threading.Tasks;
using LanraVia.Db;

namespace LanraVia.NetDrop
{
    /// <summary>
    /// A data package sent between devices: the marks.
    /// </summary>
    public class DropPackage
    {
        public Selection Selection { get; set; }
    }

    /// <summary>
    /// The app's side of NetDrop: where received data goes and the controls for it.
    /// </summary>
    public interface IWorkerPlatform
    {
        DropSettings SettingsInstance { get; set; }
        /// <summary>A control shown before sending, with the receiver's info.</summary>
        object CreateSendParameterControl(string info);
        /// <summary>Where data of the type goes on this device, told to the sender.</summary>
        string GetDestinationInfo(EnumsConsts.eDatatypes datatype);
        /// <summary>Imports a received package; returns the text for the user.</summary>
        Task<string> DoImport(DropPackage package);
        /// <summary>The control of the receiver settings.</summary>
        object SettingsControl();
    }
}
