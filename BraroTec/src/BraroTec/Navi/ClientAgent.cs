/*
 * Declares the callback that reports a navigation status together with the calculated route.
 */
using LanraVia.Db;
using LanraVia.Navi;



namespace BraroTec.Navi
{
	public delegate void RouteCalculatedResultDelegate(NaviStatus status, RouteEx routeex);
}
