/*
 * Holds a user's licence state as a JSON-serialisable record: ids, device fingerprint, owned
 * modules and verification dates. CreateNew starts a record for a device. CreateFromQVMSettings
 * and ToQVMSetting round-trip the record through a settings string, and CreateNewFromQv7 parses a
 * nested string-array format. CheckVerified records a successful verification, and NeedVerify uses
 * that date to decide when to verify again.
 */
namespace GarviVel.User
{
    using Newtonsoft.Json;
    using LanraVia;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public class PersonalData
    {
        [JsonProperty("Auth64")]
        public string Auth64 { get; set; } 

        [JsonProperty("AuthEr64")]
        public string AuthEr64 { get; set; }

        [JsonProperty("Fingerprint")]
        public string Fingerprint { get; set; }
        
        [JsonProperty("Modules")]
        public List<Module> Modules { get; set; }

        [JsonProperty("Clientname")]
        public string Clientname { get; set; }

        [JsonProperty("DateCreated")]
        public DateTime DateCreated { get; set; }

        [JsonProperty("Verified")]
        public bool Verified { get; set; }

        [JsonProperty("DateLastVerified")]
        public DateTime DateLastVerified { get; set; }

        [JsonProperty("ClientId")]
        public int ClientId { get; set; }

        [JsonProperty("DeviceId")]
        public int DeviceId { get; set; }

        [JsonProperty("JtlKunde")]
        public int JtlKunde { get; set; }

        [JsonProperty("Mashinename")]
        public string Mashinename { get; set; }

		/// <summary>
		/// Modules must not be null. The list is replaced only when some module was dropped, so an
		/// unchanged list keeps its identity.
		/// </summary>
		public void PrepareForSave()
		{
			List<Module> all = Modules.Where(m => m.ActivationStatus != ModuleActivationStatus.Useless).ToList();
			if (all.Count < Modules.Count)
				Modules = all;
		}


		/// <summary>
		/// Modules is left null here, so set it before calling PrepareForSave or ToString, which
		/// both enumerate it. The default DateLastVerified makes NeedVerify return true.
		/// </summary>
		public static PersonalData CreateNew(string devicefingerprint)
        {
			return new PersonalData {
				DateCreated = DateTime.Now, 
				DateLastVerified = default(DateTime),
				Fingerprint = devicefingerprint
			};
        }


		/// <summary>
		/// Never returns null: an empty value, a null result or a parse error all give an empty
		/// record with an empty module list.
		/// </summary>
		public static PersonalData CreateFromQVMSettings(string value)
        {
			if (!string.IsNullOrEmpty(value))
			{
				try
				{
					PersonalData p = HelperX.DeserialiseJsonString<PersonalData>(value);
					if (p != null)
						return p;
				}
				catch (Exception) { }
			}
			return new PersonalData { Modules = new List<Module>() };
        }

        public string ToQVMSetting()
        {
            return HelperX.SerialiseJsonString(this);
        }

        public static PersonalData CreateNewFromQv7(string json)
        {
            PersonalData p = new PersonalData { Modules = new List<Module>() };
            try
            {
                // Expected shape: the first inner array starts with the client name, and each
                // later array holds article number, serial and name. For example,
                // [["C1"],["S00400","7","X"]] gives Clientname C1 and one module.
                List<List<string>> parts = JsonConvert.DeserializeObject<List<List<string>>>(json);
                if (parts == null || parts.Count == 0 || parts[0] == null)
                    return p;
                p.Clientname = parts[0][0];
                // The record is marked verified even though ClientId and DeviceId stay 0.
                p.Verified = true;
                for (int i = 1; i < parts.Count; i++)
                {
                    p.Modules.Add(new Module
                    {
                        QvArticleNo = parts[i][0],
                        Serial = parts[i][1],
                        Name = parts[i][2]
                    });
                }
            }
            catch (Exception) { }
            // A null or too-short inner array throws; the exception is swallowed and the record
            // keeps the modules parsed up to that point.
            return p;
        }

		/// <summary>
		/// Verified requires both ids to be positive. For example, ClientId 5 with DeviceId 0
		/// clears Verified and leaves DateLastVerified unchanged.
		/// </summary>
		public void CheckVerified()
		{
			Verified = (ClientId > 0 && DeviceId > 0);
			if (Verified)
                DateLastVerified = DateTime.Now;
		}

		public bool NeedVerify()
        {
			if (!Verified)
				return true;
			// 10.5 days since the last verification returns true, exactly 10 days does not. An
			// unset date is always far enough in the past to return true.
			if ((DateTime.Now - DateLastVerified).TotalDays > 10)
				return true;
            return false;
        }

		public override string ToString()
        {
			string result = string.Empty;
			HelperX.AddToString(ref result, Environment.NewLine, Clientname);
			foreach (Module m in Modules)
				HelperX.AddToString(ref result, Environment.NewLine, m.ToString7());
            return result;
        }


		/// <summary>
		/// Returns empty when both ids are zero or less. Otherwise DeviceId 3, ClientId 7 and
		/// JtlKunde 9 give "DeviceId: 3, ClientId: 7 / 9".
		/// </summary>
		public string ToStringClientDevice()
		{
			if (DeviceId > 0 || ClientId > 0)
				return "DeviceId: " + DeviceId.ToString() + ", ClientId: " + ClientId.ToString() + " / " + JtlKunde.ToString();
			return "";
		}

		public string ToStringFull()
		{
			if (DeviceId > 0 || ClientId > 0)
				return "DeviceId: " + DeviceId.ToString() + ", ClientId: " + ClientId.ToString() + " / " + JtlKunde.ToString();
			return "";
		}

	}
}
