namespace Messages
{
	/// <summary>
	/// Координаты из сообщения, градусы.
	/// </summary>
	public class MessageGeoCoords
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}
}
