// Stand-in: the route arithmetic that the GWX and CityGuide stand-ins share. There is no road
// network: a route is the great-circle legs between its points, driven at one fixed speed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace StandIns
{
	/// <summary>
	/// The points of one route: a start, the others in the order added, a finish.
	/// </summary>
	public sealed class Itinerary
	{
		/// <summary>The one speed every route is driven at, metres a second (40 km/h).</summary>
		public const double Speed = 40 / 3.6;
		private const double EarthRadius = 6371000;

		private readonly MapControlBase _map;
		private readonly List<Waypoint> _along = new List<Waypoint>();
		private Waypoint _start;
		private Waypoint _finish;

		public Itinerary(MapControlBase map)
		{
			_map = map;
		}

		public void SetStart(double latitude, double longitude, int kind)
		{
			_start = new Waypoint { Latitude = latitude, Longitude = longitude, Kind = kind };
		}

		public void SetFinish(double latitude, double longitude, int kind)
		{
			_finish = new Waypoint { Latitude = latitude, Longitude = longitude, Kind = kind };
		}

		public void Add(double latitude, double longitude, int kind)
		{
			_along.Add(new Waypoint { Latitude = latitude, Longitude = longitude, Kind = kind });
		}

		public void Clear()
		{
			_start = _finish = null;
			_along.Clear();
		}

		/// <summary>
		/// Null until the start and the finish are set; else the points in route order, each with
		/// the distance from the start and the nearest address.
		/// </summary>
		public List<Waypoint> Calculate()
		{
			if (_start == null || _finish == null)
			{
				return null;
			}
			var result = new List<Waypoint>();
			var distance = 0.0;
			foreach (var point in new[] { _start }.Concat(_along).Concat(new[] { _finish }))
			{
				if (result.Count > 0)
				{
					distance += Distance(result[result.Count - 1], point);
				}
				result.Add(new Waypoint { Latitude = point.Latitude, Longitude = point.Longitude, Kind = point.Kind, Distance = distance, Name = _map.NearestAddress(point.Latitude, point.Longitude) });
			}
			return result;
		}

		/// <summary>
		/// Great-circle distance in metres (haversine).
		/// </summary>
		public static double Distance(Waypoint from, Waypoint to)
		{
			var lat1 = from.Latitude * Math.PI / 180;
			var lat2 = to.Latitude * Math.PI / 180;
			var sinLat = Math.Sin((lat2 - lat1) / 2);
			var sinLon = Math.Sin((to.Longitude - from.Longitude) * Math.PI / 360);
			var h = sinLat * sinLat + Math.Cos(lat1) * Math.Cos(lat2) * sinLon * sinLon;
			return 2 * EarthRadius * Math.Asin(Math.Sqrt(h));
		}
	}

	public sealed class Waypoint
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		/// <summary>The engine's own point type.</summary>
		public int Kind { get; set; }
		/// <summary>Metres from the start.</summary>
		public double Distance { get; set; }
		public string Name { get; set; }

		/// <summary>Seconds from the start.</summary>
		public double Time
		{
			get { return Distance / Itinerary.Speed; }
		}
	}
}
