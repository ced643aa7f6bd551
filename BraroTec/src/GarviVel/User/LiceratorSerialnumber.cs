/*
 * Checks serial number strings against two layouts, rejecting any that start with "QVWEB" before
 * either layout is tested.
 */
using System.Collections.Generic;
using System.Linq;

namespace GarviVel.User;

class LiceratorSerialnumber
{
	internal static bool IsValidFormat(string serialno)
	{
        if (serialno.StartsWith("QVWEB"))
            return false;
		return IsValidMirageFormat(serialno) || IsValidTTQVFormat(serialno);
	}

	internal static bool IsValidMirageFormat(string serialno)
	{
		List<string> p = serialno.Split('-').ToList();
		if (p.Count == 6)
		{
			// Example: six groups of five characters such as "AAAAA-BBBBB-CCCCC-DDDDD-EEEEE-FFFFF"
			// pass, while any group of another length fails.
			if (p.TrueForAll((s) => s.Length == 5))
				return true;
		}
		return false;
	}

	internal static bool IsValidTTQVFormat(string serialno)
	{
		 // Needs at least 16 characters; e.g. "ABCDE-12345_WXYZ" passes, with '-' at index 5 and
		 // '_' at index 11.
		 if (serialno.Length > 15 && serialno[5] == '-' && serialno[11] == '_')
			 return true;
		 else
			 return false;
	}
}
