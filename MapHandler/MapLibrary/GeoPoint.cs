namespace MapLibrary
{
	/// <summary>
	/// Географические координаты, радианы.
	/// </summary>
	public struct GeoPoint
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}
}
