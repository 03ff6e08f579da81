namespace MapHandler
{
	/// <summary>
	/// Тип карты.
	/// </summary>
	public enum MapType
	{
		Vector,
		OnLine
	}
}
