namespace MessageCache
{
	/// <summary>
	/// Координаты из кэша сообщений, градусы.
	/// </summary>
	public class MessageGeoCoordsStorage
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}
}
