/*
 * Keeps a point's degrees for reading and its radians, computed once in the constructor, for the
 * explicit cast to MapLibrary.GeoPoint.
 */
using System;

namespace MapLibrary
{
	/// <summary>
	/// Точка в градусах с заранее посчитанными радианами.
	/// </summary>
	public class PreCalcGeoPoint
	{
		private readonly GeoPoint _radians;

		public PreCalcGeoPoint(double latitudeDegree, double longitudeDegree)
		{
			LatitudeDegree = latitudeDegree;
			LongitudeDegree = longitudeDegree;
			// For example, a latitude of 90 gives 90 × π / 180 ≈ 1.5708 radians.
			_radians = new GeoPoint { Latitude = latitudeDegree * Math.PI / 180, Longitude = longitudeDegree * Math.PI / 180 };
		}

		public double LatitudeDegree { get; private set; }
		public double LongitudeDegree { get; private set; }

		public static explicit operator GeoPoint(PreCalcGeoPoint point)
		{
			return point._radians;
		}
	}
}
