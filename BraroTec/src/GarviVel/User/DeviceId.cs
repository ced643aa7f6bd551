/*
 * Represents a device as a list of hardware identifier strings. It is built either from a list
 * plus OS and language, or from a fingerprint string joined with the separator. Both constructors
 * filter the list through CleanIds. Match compares two devices by how many identifiers they share.
 */
using System.Collections.Generic;
using System.Linq;
using LanraVia;

namespace GarviVel.User;

internal class DeviceId
{
    internal string Os { get; private set; }
    internal string Lang { get; private set; }

    internal List<string> _ids { get; private set; }

    internal string Fingerprint
    {
        get { return string.Join(_fingerprintSeperator, _ids); }
    }

    internal DeviceId(string fingerprint)
    {
        // Parsing a fingerprint leaves Os and Lang unset, and drops empty segments such as the
        // middle one in "a;;b", so Fingerprint gives back "a;b".
        var ids = fingerprint.Split(new[] {_fingerprintSeperator}, System.StringSplitOptions.RemoveEmptyEntries);

        _ids = new List<string>(ids);
        CleanIds();
    }

    internal DeviceId(List<string> ids, string os, string lang)
    {
        _ids = new List<string>(ids);
        CleanIds();
        Os = os;
        Lang = lang;
    }

    /// <summary>
    /// Counts this device's ids that are also found in otherid. Example: own {a,b,c}, other {b,c,d}
    /// and minimummatches 2 give 2 &gt;= 2, so the result is true.
    /// </summary>
    internal bool Match(DeviceId otherid, int minimummatches)
    {
        int o = 0;

        foreach (string s in _ids)
        {
            if (otherid.Contains(s))
                o++;
        }

        return o >= minimummatches;
    }

    internal bool Contains(string id)
    {
        return _ids.Contains(id);
    }

    void CleanIds()
    {
        // Drops every id that begins with one of the listed prefixes, compared with
        // StartsWithCaseInvariant, and stores the result as a new list.
        _ids = _ids.Where(id =>
                !id.StartsWithCaseInvariant("005056") // VMware
                && !id.StartsWithCaseInvariant("acde48") // Apple
                && !id.StartsWithCaseInvariant("001c42") // Parallels
                && !id.StartsWithCaseInvariant("0a0027") // Virtualbox
                && !id.StartsWithCaseInvariant("00090F") // Fortinet
                && !id.StartsWithCaseInvariant("001C420000") // hyperv
                && !id.StartsWithCaseInvariant("02004C4F4F50") // lxc cisco
                && !id.StartsWithCaseInvariant("FFFFFFFF")
            ).ToList();
    }

    internal static string _fingerprintSeperator = ";";
}
