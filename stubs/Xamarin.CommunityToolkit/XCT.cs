// Stand-in for Xamarin.CommunityToolkit's XCT.Init: the real one only makes sure the toolkit assembly is
// loaded by the platform project; referencing this class does the same.
namespace Xamarin.CommunityToolkit.Helpers
{
	public static class XCT
	{
		public static void Init()
		{
		}
	}
}
