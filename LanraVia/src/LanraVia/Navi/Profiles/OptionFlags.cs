using System;

namespace LanraVia.Navi.Profiles
{
    /// <summary>
    /// Routing profile flags: the vehicle and route type in the low 16 bits, the engine in the high bits.
    /// The values are stored in the settings and in routes: keep them.
    /// </summary>
    [Flags]
    public enum OptionFlags
    {
        NoFlags = 0,

        VehicleCar = 0x1,
        VehicleFastest = 0x2,
        VehicleShortest = 0x4,
        VehicleWalking = 0x8,
        VehicleBicycle = 0x10,
        VehicleMotorcycleCurvy = 0x20,
        VehicleTruck = 0x40,
        VehicleSmallTruck = 0x80,
        VehicleScooter = 0x100,
        VehicleCarTomTom = 0x200,
        VehicleRacebike = 0x400,
        VehicleMoutainbike = 0x800,
        VehicleHiking = 0x1000,
        VehiclePublic = 0x2000,
        RouteTypeTruckFast = 0x4000,
        VehicleMask = 0xFFFF,

        // names the OEM configurations use
        Car = VehicleCar,
        Fastest = VehicleFastest,
        Truck = VehicleTruck,
        Moped = VehicleScooter,

        EngineNone = 0x10000,
        EngineOffroad = 0x20000,
        EngineGraphhopper = 0x40000,
        EngineOnroadGoogle = 0x80000,
        EngineOnroadBing = 0x100000,
        EngineOSRM = 0x200000,
        EngineOnroadQMR = 0x400000,
        EngineOnroadMicrosoft = 0x800000,
        EngineOnroadTelogis = 0x1000000,
        FlagOsrm = 0x2000000,
        FlagItinero = 0x4000000,
        FlagNaviErweitert = 0x8000000,
        Mapbox = 0x10000000,

        // graphhopper servers
        OpenSource = EngineGraphhopper | 0x20000000,
        HopperOpentopomap = EngineGraphhopper | 0x40000000,
        HopperLocal = EngineGraphhopper | unchecked((int)0x80000000),

        EngineMask = unchecked((int)0xFFFF0000),
    }

    /// <summary>
    /// More routing options (what to avoid, alternatives, ...).
    /// </summary>
    [Flags]
    public enum MoreOptionFlags
    {
        None = 0,
        OptionAvoidToll = 0x1,
        OptionAvoidHighway = 0x2,
        OptionAvoidFerries = 0x4,
        OptionAvoidUTurns = 0x8,
        OptionAvoidTraffic = 0x10,
        OptionAvoidSameRoadTwice = 0x20,
        OptionAvoidNarrowRoads = 0x40,
        OptionPrefereUnpaved = 0x80,
        OptionOptimize = 0x100,
        AlternativeRoutes = 0x200,
        WithTraffic = 0x400,
        TempFollowTrack = 0x800,
        FlagRouteWorldwide = 0x1000,
        FlagGuessWorldwide = 0x2000,

        // names some engines use for the same options
        AvoidTolls = OptionAvoidToll,
        AvoidHighways = OptionAvoidHighway,
        AvoidFerries = OptionAvoidFerries,
        AvoidUTurns = OptionAvoidUTurns,
        GetAlternatives = AlternativeRoutes,
    }
}
