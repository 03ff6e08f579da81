using System;

namespace MapHandler
{
	/// <summary>
	/// Точка построенного маршрута, с расстоянием (метры) и временем от его начала.
	/// </summary>
	public class RoutePoint
	{
		public RoutePointType PointType { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public string Name { get; set; }
		public double Distance { get; set; }
		public TimeSpan Duration { get; set; }
	}
}
