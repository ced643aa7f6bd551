namespace GarviVel.User.Licenses
{
	using Newtonsoft.Json;
	using System;

	/// <summary>
	/// One activation (or, with Status 6, deactivation) of a module on a device of a client.
	/// </summary>
	public class ActivationRecord
	{
		[JsonProperty("Created")]
		public DateTime Created { get; set; }

		[JsonProperty("DeviceId")]
		public int DeviceId { get; set; }

		[JsonProperty("ClientId")]
		public int ClientId { get; set; }

		/// <summary>
		/// An ActivationRecordStatus value.
		/// </summary>
		[JsonProperty("Status")]
		public int Status { get; set; }

		public ActivationRecord Clone()
		{
			return this.MemberwiseClone() as ActivationRecord;
		}
	}
}
