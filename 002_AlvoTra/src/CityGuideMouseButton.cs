namespace AlvoTra
{
	/// <summary>
	/// Кнопки мыши
	/// </summary>
	public enum CityGuideMouseButton
	{
		/// <summary>
		/// Values are powers of two, so buttons can be combined as flags.
		/// </summary>
		Left = 1,
		Right = 2,
		Middle = 4
	}
}
