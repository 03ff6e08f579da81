namespace MapHandler
{
	/// <summary>
	/// Границы карты, градусы.
	/// </summary>
	public class GeoArea
	{
		public double N { get; set; }
		public double S { get; set; }
		public double W { get; set; }
		public double E { get; set; }
	}
}
