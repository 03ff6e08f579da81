namespace MapHandler
{
	/// <summary>
	/// Тип точки маршрута. AlongWay is 17: the CityGuide handler turns the engine's 2 into it.
	/// </summary>
	public enum RoutePointType
	{
		Start = 0,
		Finish = 1,
		Clicked = 2,
		ThroughPoint = 3,
		Road = 4,
		AlongWay = 17
	}
}
