using System.Runtime.CompilerServices;

// The tests reach the internal licence state (AccountManager.OemConfig, ActualVersion, ...) as the app's own code does.
[assembly: InternalsVisibleTo("BraroTec.Tests")]
