/*
 * Adds truck-style vehicle data to a route: width, height, weight, start time, point reordering,
 * priority and two optimisation ratios, with a read-only list of vehicle type names beside the
 * chosen VehicleType.
 */
using System;
using System.Collections.ObjectModel;

namespace MapHandler
{
	/// <summary>
	/// Маршрут с параметрами транспортного средства.
	/// </summary>
	public interface IExtendedRoute : IRoute
	{
		double Width { get; set; }
		double Height { get; set; }
		double Weight { get; set; }
		DateTime StartTime { get; set; }
		bool ReorderPoints { get; set; }
		int Priority { get; set; }
		double OptimizePriorityRatio { get; set; }
		double OptimizeTimeRatio { get; set; }
		ReadOnlyCollection<string> VehicleTypes { get; }
		string VehicleType { get; set; }
	}
}
