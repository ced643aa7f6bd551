namespace GarviVel.User.Licenses
{
	using LanraVia;
	using Newtonsoft.Json;
	using System;
	using System.Threading.Tasks;

	/// <summary>
	/// Client of the licence and device server; all requests go through HelperWeb. A refused or
	/// failed request throws with the server's answer.
	/// </summary>
	internal class LicManager
	{
		const string LICSERVER = "https://lic.navigator.example/api/";

		/// <summary>
		/// The server's record of this device, created on the first call (then IsNew).
		/// </summary>
		internal static async Task<DeviceRecord> GetOrAddDevice(DeviceId deviceid, string machinename)
		{
			var request = new { deviceid.Fingerprint, deviceid.Os, deviceid.Lang, Machinename = machinename };
			var answer = await GetStringData("getoradddevice", HelperX.SerialiseJsonString(request));
			var device = HelperX.DeserialiseJsonString<DeviceRecord>(answer);
			if (device == null)
				throw new Exception("The licence server sent no device record.");
			return device;
		}

		/// <summary>
		/// Posts the JSON data to the server's command and returns its answer.
		/// </summary>
		internal static async Task<string> GetStringData(string command, string json)
		{
			var result = await HelperWeb.DownloadAsyncPost(LICSERVER + command, json, "application/json");
			if (!result.IsOk)
				throw new Exception("Licence server: " + result.ErrorMessage + Environment.NewLine + result.ResultAsString);
			return result.ResultAsString;
		}
	}

	/// <summary>
	/// A device as the licence server has registered it.
	/// </summary>
	internal class DeviceRecord
	{
		[JsonProperty("Created")]
		public DateTime Created { get; set; }

		[JsonProperty("IsNew")]
		public bool IsNew { get; set; }
	}
}
