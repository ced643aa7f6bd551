/*
 * Keeps the catalog of all known modules as a static, JSON-backed AllModulesData that the whole
 * app shares. The static constructor loads the catalog from a file in the app data folder. If that
 * file is absent, it first copies an embedded resource there. CheckUpdate later downloads a fresh
 * catalog and swaps it in only when its Datetime is newer. It then overwrites the local file, so
 * the next start loads the newer copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GarviVel.User;

public class AllModulesData
{
    [JsonProperty("AllModules")] 
    public List<Module> AllModules { get; set; }

    [JsonProperty("Datetime")]
    public DateTime Datetime { get; set; }

    [JsonProperty("Comment")]
    public string Comment { get; set; }
}

public class AllModulesManager
{
    static AllModulesData _allModulesData;
    static string _fromJson = "allmodulesdata.json";
    static string _localJson;

    public static List<Module> AllModules 
    { 
      get { return _allModulesData.AllModules; }	
    }
    
    static AllModulesManager()
    {
        // The whole load runs inside a try whose catch discards every exception, so a failed load
        // leaves _allModulesData unset.
        try
        {
            _localJson = Path.Combine(LanraVia.PlatformDependant.AppDataRootFolder, _fromJson);
            if (!File.Exists(_localJson))
            {
                // native local file does not exist
                var s = LanraVia.HelperX.ReadTextFromResource("LanraVia.User."+_fromJson, null);
                File.WriteAllText(_localJson, s);
            }

            _allModulesData =
                LanraVia.HelperX.DeserialiseJsonString<AllModulesData>(File.ReadAllText(_localJson));

        }
        catch (Exception)
        {
        }
    }

    public static async Task CheckUpdate()
    {
        try
        {
            LanraVia.HelperWeb.DownloadResult result =
                await LanraVia.HelperWeb.DownloadAsyncResult("https://files.example/karten/qm/downloads/allmodulesdata.json");
            if (result.IsOk)
            {
                var newer = LanraVia.HelperX
                    .DeserialiseJsonString<AllModulesData>(result.ResultAsString);

                // A download with an equal or older Datetime is ignored, so fetching the same
                // catalog again leaves both memory and the file untouched.
                if (newer.Datetime  > _allModulesData.Datetime)
                {
                    _allModulesData = newer;
                    File.WriteAllText(_localJson, result.ResultAsString);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}
