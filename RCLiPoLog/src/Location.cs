using Newtonsoft.Json;

namespace RCLiPoLog
{
    /// <summary>
    /// A flying site. ID is not serialized.
    /// </summary>
    public class Location
    {
		[JsonIgnore]
		public int ID;
        public string Name { get; set; }
        public double Lat;
        public double Long;
        public string Details { get; set; }

        public Location() { }

		[JsonIgnore]
        public string Description
        {
            // Details are shown when present; otherwise the coordinates are shown to five
            // decimals.
            get
            {
                if (!string.IsNullOrEmpty(Details))
                    return Details;
                else
                    return string.Format("Lat:{0:N5}, Long:{1:N5}", Lat, Long);
            }
        }

        public double KmDistanceFrom(double posLat, double posLong)
        {
            return DistanceTo(Lat, Long, posLat, posLong, 'K');
        }

        //::                                                                         :::
        //::  This routine calculates the distance between two points (given the     :::
        //::  latitude/longitude of those points).                                   :::
        //::                                                                         :::
        //::  Definitions:                                                           :::
        //::    South latitudes are negative, east longitudes are positive           :::
        //::                                                                         :::
        //::  Passed to function:                                                    :::
        //::    lat1, lon1 = Latitude and Longitude of point 1 (in decimal degrees)  :::
        //::    lat2, lon2 = Latitude and Longitude of point 2 (in decimal degrees)  :::
        //::    unit = the unit you desire for results                               :::
        //::           where: 'M' is statute miles                                   :::
        //::                  'K' is kms                                             :::
        //::                  'N' is nautical miles                                  :::
        //:::                                                                       :::
        protected static double DistanceTo(double lat1, double lon1, double lat2, double lon2, char unit = 'K')
        {
            // Spherical law of cosines. The arc in degrees times 60 gives nautical miles, and
            // times 1.1515 gives statute miles. Example: 1 degree of arc is 69.09 miles, which
            // becomes 111.19 km.
            double theta = lon1 - lon2;
            double dist = System.Math.Sin(deg2rad(lat1)) * System.Math.Sin(deg2rad(lat2)) + System.Math.Cos(deg2rad(lat1)) * System.Math.Cos(deg2rad(lat2)) * System.Math.Cos(deg2rad(theta));
            dist = System.Math.Acos(System.Math.Min(1, dist));   // rounding can push a zero arc's cosine just over 1
            dist = rad2deg(dist);
            dist = dist * 60 * 1.1515;
            // Any unit character other than K, N or M leaves the result in statute miles.
            switch (unit)
            {
                case 'K':
                    dist = dist * 1.609344;
                    break;
                case 'N':
                    dist = dist * 0.8684;
                    break;
                case 'M':
                    dist = dist * 1;
                    break;
            }
            return dist;
        }

        protected static double deg2rad(double deg)
        {
            return System.Math.PI * deg / 180.0;
        }

        protected static double rad2deg(double rad)
        {
            return rad * 180.0 / System.Math.PI;
        }
    }
}
