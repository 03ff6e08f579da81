// Stand-in: what the GWX and CityGuide control stand-ins share: the loaded maps, one plain
// projection (equirectangular at 96 dpi around the centre, at a scale denominator), address
// look-ups, and a paint that draws the maps into a bitmap and hands its HDC to a self-draw event.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace StandIns
{
	public abstract class MapControlBase : Control
	{
		/// <summary>Pixels that one degree of latitude spans at scale 1:1 on a 96 dpi screen.</summary>
		private const double PixelsPerDegreeAtUnitScale = 96 / 0.0254 * 6378137 * Math.PI / 180;

		internal readonly List<MapFile> Maps = new List<MapFile>();

		protected MapControlBase()
		{
			Size = new Size(640, 480);
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
		}

		internal double CenterLatitude { get; private set; }
		internal double CenterLongitude { get; private set; }
		internal double MapScale { get; private set; } = 10000;

		private double PixelsPerDegree
		{
			get { return PixelsPerDegreeAtUnitScale / MapScale; }
		}

		private double LongitudeFactor
		{
			get { return Math.Cos(CenterLatitude * Math.PI / 180); }
		}

		internal bool LoadMap(string path)
		{
			try
			{
				var map = MapFile.Load(path);
				if (map == null)
				{
					return false;
				}
				Maps.Add(map);
				Invalidate();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Unloads the maps with that path or title.
		/// </summary>
		internal void UnloadMap(string name)
		{
			Maps.RemoveAll(map => string.Equals(map.Path, name, StringComparison.OrdinalIgnoreCase) || map.Title == name);
			Invalidate();
		}

		internal void ToScreen(double latitude, double longitude, out double x, out double y)
		{
			x = ClientSize.Width / 2.0 + (longitude - CenterLongitude) * LongitudeFactor * PixelsPerDegree;
			y = ClientSize.Height / 2.0 - (latitude - CenterLatitude) * PixelsPerDegree;
		}

		internal void ToGeo(double x, double y, out double latitude, out double longitude)
		{
			latitude = CenterLatitude - (y - ClientSize.Height / 2.0) / PixelsPerDegree;
			longitude = CenterLongitude + (x - ClientSize.Width / 2.0) / (LongitudeFactor * PixelsPerDegree);
		}

		internal void SetView(double latitude, double longitude, double scale)
		{
			CenterLatitude = latitude;
			CenterLongitude = longitude;
			MapScale = scale;
			Invalidate();
		}

		/// <summary>
		/// Centres the maps' common bounds and picks the scale that shows them whole.
		/// </summary>
		internal void Fit(ICollection<MapFile> maps)
		{
			if (maps.Count == 0)
			{
				return;
			}
			double north = maps.Max(m => m.North), south = maps.Min(m => m.South);
			double west = maps.Min(m => m.West), east = maps.Max(m => m.East);
			var latitude = (north + south) / 2;
			var width = (east - west) * Math.Cos(latitude * Math.PI / 180) * PixelsPerDegreeAtUnitScale / Math.Max(ClientSize.Width, 1);
			var height = (north - south) * PixelsPerDegreeAtUnitScale / Math.Max(ClientSize.Height, 1);
			SetView(latitude, (west + east) / 2, Math.Max(1, Math.Max(width, height)));
		}

		/// <summary>
		/// Sets the scale, keeping the geographic point under (x, y) in place.
		/// </summary>
		internal void ZoomAt(double scale, double x, double y)
		{
			double latitude, longitude, newX, newY, centerLatitude, centerLongitude;
			ToGeo(x, y, out latitude, out longitude);
			MapScale = scale;
			ToScreen(latitude, longitude, out newX, out newY);
			ToGeo(ClientSize.Width / 2.0 + newX - x, ClientSize.Height / 2.0 + newY - y, out centerLatitude, out centerLongitude);
			SetView(centerLatitude, centerLongitude, scale);
		}

		/// <summary>
		/// The name of the loaded address point nearest to the point, or an empty string.
		/// </summary>
		internal string NearestAddress(double latitude, double longitude)
		{
			var here = new Waypoint { Latitude = latitude, Longitude = longitude };
			var nearest = Maps.SelectMany(map => map.Addresses)
				.OrderBy(a => Itinerary.Distance(here, new Waypoint { Latitude = a.Latitude, Longitude = a.Longitude }))
				.FirstOrDefault();
			return nearest == null ? string.Empty : nearest.Name;
		}

		/// <summary>
		/// The address of these maps with that name (case aside), or null.
		/// </summary>
		internal static Address FindAddress(IEnumerable<MapFile> maps, string text)
		{
			return maps.SelectMany(map => map.Addresses)
				.FirstOrDefault(a => string.Equals(a.Name, text.Trim(), StringComparison.OrdinalIgnoreCase));
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			using (var bitmap = new Bitmap(Math.Max(ClientSize.Width, 1), Math.Max(ClientSize.Height, 1)))
			using (var graphics = Graphics.FromImage(bitmap))
			{
				graphics.Clear(Color.White);
				foreach (var map in Maps)
				{
					DrawMap(graphics, map);
				}
				var hdc = graphics.GetHdc();
				try
				{
					OnSelfDraw(hdc.ToInt64(), 0, 0, bitmap.Width - 1, bitmap.Height - 1);
				}
				finally
				{
					graphics.ReleaseHdc(hdc);
				}
				e.Graphics.DrawImage(bitmap, 0, 0);
			}
			base.OnPaint(e);
		}

		/// <summary>
		/// Raises the control's self-draw event; right and bottom are inclusive.
		/// </summary>
		protected abstract void OnSelfDraw(long hdc, int left, int top, int right, int bottom);

		private void DrawMap(Graphics graphics, MapFile map)
		{
			double left, top, right, bottom;
			ToScreen(map.North, map.West, out left, out top);
			ToScreen(map.South, map.East, out right, out bottom);
			graphics.DrawRectangle(Pens.Gray, (float)left, (float)top, (float)(right - left), (float)(bottom - top));
			graphics.DrawString(map.Title, Font, Brushes.Gray, (float)left + 2, (float)top + 2);
			foreach (var address in map.Addresses)
			{
				double x, y;
				ToScreen(address.Latitude, address.Longitude, out x, out y);
				graphics.FillEllipse(Brushes.SteelBlue, (float)x - 3, (float)y - 3, 6, 6);
				graphics.DrawString(address.Name, Font, Brushes.Black, (float)x + 4, (float)y - 6);
			}
		}
	}
}
