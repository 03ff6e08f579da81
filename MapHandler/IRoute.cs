/*
 * Points are added with their types, then CalculateRoute builds the route; the example host reads
 * Distance, Duration and GetRoute only after it returns true.
 */
using System;

namespace MapHandler
{
	/// <summary>
	/// Маршрут, построенный картой.
	/// </summary>
	public interface IRoute : IDisposable
	{
		IMapHandler MapInterface { get; }
		void AddPoint(GeoPoint point, RoutePointType pointType);
		void DeletePoints();
		bool CalculateRoute();
		/// <summary>Длина маршрута, метры.</summary>
		double Distance { get; }
		TimeSpan Duration { get; }
		RoutePoint[] GetRoute();
		bool RouteInited { get; }
		RouteType RouteType { get; set; }
	}
}
