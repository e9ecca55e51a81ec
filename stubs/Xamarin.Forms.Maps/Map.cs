// Stand-in for the map renderer (Xamarin.Forms.Maps): a view holding its region, pins and map type; draws nothing.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms.Maps
{
    /// <summary>
    /// How the map is drawn.
    /// </summary>
    public enum MapType
    {
        Street,
        Satellite,
        Hybrid
    }

    /// <summary>
    /// A latitude and longitude in degrees.
    /// </summary>
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    /// <summary>
    /// A distance; nothing reads its length, so none is kept.
    /// </summary>
    public struct Distance
    {
        public static Distance FromMiles(double miles)
        {
            return new Distance();
        }
    }

    /// <summary>
    /// A region of the map: its centre (the radius is not kept, as nothing reads it).
    /// </summary>
    public sealed class MapSpan
    {
        MapSpan(Position center)
        {
            Center = center;
        }

        public Position Center { get; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            return new MapSpan(center);
        }
    }

    /// <summary>
    /// A labelled marker on the map.
    /// </summary>
    public class Pin
    {
        public Position Position { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// The map view. MoveToRegion sets VisibleRegion at once, as a renderer would after moving.
    /// </summary>
    public class Map : View
    {
        MapSpan visibleRegion;

        public bool HasScrollEnabled { get; set; } = true;
        public bool IsShowingUser { get; set; }
        public MapType MapType { get; set; }
        public IList<Pin> Pins { get; } = new List<Pin>();

        /// <summary>
        /// The region shown; null until the first MoveToRegion. A change raises PropertyChanged.
        /// </summary>
        public MapSpan VisibleRegion
        {
            get { return visibleRegion; }
            private set
            {
                visibleRegion = value;
                OnPropertyChanged();
            }
        }

        public void MoveToRegion(MapSpan mapSpan)
        {
            VisibleRegion = mapSpan;
        }

        /// <summary>
        /// One line for the text screen: map type, region centre and each pin as label@lat,long.
        /// </summary>
        public string Summary
        {
            get
            {
                string centre = visibleRegion == null ? "no region" : "centre " + Format(visibleRegion.Center);
                return MapType + " map, " + centre + "; pins: " +
                    (Pins.Count == 0 ? "none" : string.Join(", ", Pins.Select(p => p.Label + "@" + Format(p.Position))));
            }
        }

        static string Format(Position p)
        {
            return p.Latitude.ToString("0.######", CultureInfo.InvariantCulture) + "," +
                p.Longitude.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
