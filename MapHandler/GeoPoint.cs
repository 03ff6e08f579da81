namespace MapHandler
{
	/// <summary>
	/// Географические координаты, градусы.
	/// </summary>
	public struct GeoPoint
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}
}
