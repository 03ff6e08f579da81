/*
 * Describes one loaded map for GetMapInfos: its titles, scale and bounds in degrees.
 */
namespace MapHandler
{
	/// <summary>
	/// Описание загруженной карты.
	/// </summary>
	public class MapInfo
	{
		public string Title { get; set; }
		public string Description { get; set; }
		public string ExtendedDescription { get; set; }
		public int Scale { get; set; }
		public GeoArea GeoArea { get; set; }
	}
}
