namespace MapHandler
{
	/// <summary>
	/// Режим отображения пробок; its int value goes to the control's ShowJamsMode.
	/// </summary>
	public enum JamsDrawMode
	{
		Down
	}
}
