namespace MapHandler
{
	/// <summary>
	/// Действия пользователя мышью, которые карта передает основной программе.
	/// </summary>
	public enum MouseActions
	{
		LeftButtonDown,
		LeftButtonUp,
		LeftButtonDoubleClick,
		RightButtonDown,
		RightButtonUp,
		RightButtonDoubleClick,
		MouseMove
	}
}
