using System;

namespace LanraVia.Qmv
{
    /// <summary>
    /// POI categories of vector maps and POI sources. The names are the category keys stored in
    /// VecmapSettings.VisiblePoiCategories; Style.PoiGroup holds the same values in the same order.
    /// </summary>
    public enum PoiGroup
    {
        All,
        None,
        UNDEFINED,
        AllOthers,
        Accommodation,
        Activity,
        Amenity,
        ATM,
        Attraction,
        AutoServices,
        Bank,
        Camping,
        Caravan,
        CivilInfrastructure,
        CommercialIndustrial,
        E_Charging,
        EmergencyServices,
        Entertainment,
        Fastfood,
        FoodDrink,
        Health,
        Historic,
        LandMark,
        Laundry,
        Leisure,
        Lodging,
        LodgingInfrastructure,
        Military,
        Natural,
        Parking,
        Petrol,
        Places,
        Police,
        ProtectedAreas,
        PublicTransport,
        QVWP,
        Religion,
        Restaurant,
        Road_Surface,
        RoadMarker,
        ScenicRoutes,
        Services,
        Shopping,
        SpecialistServices,
        Supermarket,
        SURFACE,
        Toilet,
        Tourism,
        TouristInformation,
    }

    /// <summary>
    /// How many ways and POIs a vector map draws. Zoomlevel (the default) follows the view's zoom
    /// plus the offsets; the others pick the zoom that keeps the counts of GetMaxPoiWayCounts.
    /// </summary>
    public enum eLevelOfDetail
    {
        Zoomlevel,
        Minimal,
        Medium,
        Maximal,
        Full,
    }

    /// <summary>
    /// Flags of a vector map page, kept in MapItem.Flags above the bits of MapItem.eFlags.
    /// </summary>
    [Flags]
    public enum eMappageFlags
    {
        None = 0,
        MapInfos = 0x100,
        Area = 0x200,
        Hidden = 0x400,
        RenderAreas = 0x800,
    }
}
