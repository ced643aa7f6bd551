using LanraVia.Geo;

namespace LanraVia.Gps
{
    /// <summary>
    /// The platform's GPS receiver: it feeds its fixes into MyLocation.
    /// </summary>
    public interface IGpsListener
    {
        CurrentLocation MyLocation { get; set; }
        /// <summary>Starts or stops the location updates of the device.</summary>
        bool GpsActive { get; set; }
        /// <summary>While set, positions come from the simulator.</summary>
        bool IsSimulating { get; set; }
        /// <summary>Takes a simulated position as if it were a fix.</summary>
        void SimulatorNewLocation(Coordinate location);
        /// <summary>While requested, sat_action gets the satellite table (Prn, azimuth, elevation, signal) on each change.</summary>
        void RequestSatStatus(bool request, System.Action<string> sat_action);
        /// <summary>While requested, nmea_action gets each NMEA sentence of the receiver.</summary>
        void RequestNmea(bool request, System.Action<string> nmea_action);
    }
}
