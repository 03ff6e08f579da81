namespace MapHandler
{
	/// <summary>
	/// Тип прокладки маршрута.
	/// </summary>
	public enum RouteType
	{
		ShortRoute,
		CarDistance,
		CarTime
	}
}
