using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using LanraVia.Db;

namespace LanraVia.NetDrop
{
    /// <summary>
    /// A NetDrop receiver that was found: an external device that takes marks.
    /// </summary>
    public class DropDevice : IExternalDataProvider
    {
        public IPEndPoint Address { get; set; }
        public Capabilities Capabilities => Capabilities.UploadWP | Capabilities.UploadRoutes | Capabilities.UploadTracks;
        public string StatusText => "Receiving on " + Address;
        public override string ToString() => "NetDrop " + Address;
        public string Name => ToString();
        internal IWorkerPlatform Worker { get; set; }

        public object SendParameterControl(Selection selection, ReportProgressDelegate progress) => Worker?.CreateSendParameterControl(StatusText);

        /// <summary>Sends the marks with their points (Selection.ToJson) to the receiver.</summary>
        public async Task Send(Selection selection)
        {
            using (var client = new TcpClient())
            {
                await client.ConnectAsync(Address.Address, Address.Port);
                var bytes = System.Text.Encoding.UTF8.GetBytes(selection.ToJson());
                await client.GetStream().WriteAsync(bytes, 0, bytes.Length);
            }
        }
    }

    /// <summary>
    /// Finds NetDrop receivers and keeps the status text of the worker. Receivers are looked for on
    /// this machine only (the loopback address at the settings' port).
    /// </summary>
    public class NetDropManager
    {
        readonly IWorkerPlatform _worker;
        readonly IPAddress _ip = IPAddress.Loopback;
        string _status = "";

        public NetDropManager(IWorkerPlatform worker)
        {
            _worker = worker;
        }

        public event Action<string> OnWorkerStatusChanged;

        public string WorkerStatus
        {
            get { return _status; }
            private set
            {
                _status = value;
                OnWorkerStatusChanged?.Invoke(value);
            }
        }

        /// <summary>The receivers found by the last Scan.</summary>
        public List<IExternalDataProvider> AvailableDevices { get; } = new List<IExternalDataProvider>();

        /// <summary>Looks for receivers; false (and the reason in WorkerStatus) when there is none.</summary>
        public async Task<bool> Scan(EnumsConsts.eDatatypes datatype)
        {
            AvailableDevices.Clear();
            var endpoint = new IPEndPoint(_ip, _worker.SettingsInstance.Port);
            WorkerStatus = "Scanning " + endpoint;
            using (var client = new TcpClient())
            {
                try
                {
                    var connect = client.ConnectAsync(endpoint.Address, endpoint.Port);
                    if (await Task.WhenAny(connect, Task.Delay(1000)) == connect && client.Connected)
                        AvailableDevices.Add(new DropDevice() { Address = endpoint, Worker = _worker });
                }
                catch (SocketException)
                {
                }
            }
            WorkerStatus = AvailableDevices.Count > 0 ? AvailableDevices.Count + " device(s) found" : "No NetDrop device found";
            return AvailableDevices.Count > 0;
        }

        /// <summary>Tells in WorkerStatus where this device receives, after the address may have changed.</summary>
        public void CheckStillSameIP()
        {
            var settings = _worker.SettingsInstance;
            WorkerStatus = settings.Listening ? $"Receiving on {_ip}:{settings.Port}" : "Not receiving";
        }
    }
}
