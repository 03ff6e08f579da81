// Stand-in for the CityGuide ActiveX map control (AxCityGuideControlLib, CityGuidePlugInLib,
// GeoDataServerLib): only the members that AlvoTra and CityGuideRouteHandler use, working on the
// stand-in map files. The view and the geo query work in radians; routes, address look-ups and
// chart areas in degrees.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CityGuidePlugInLib;
using GeoDataServerLib;
using StandIns;

namespace AxCityGuideControlLib
{
	public class AxCityGuideControl : MapControlBase
	{
		private object _contextSettings;
		private object _route;
		private object _jams;
		private object _converter;

		public event EventHandler<_DCityGuideControlEvents_SelfDrawEvent> SelfDraw;
		public event EventHandler<_DCityGuideControlEvents_MouseDownEvent> MouseDownEvent;
		public event EventHandler<_DCityGuideControlEvents_MouseUpEvent> MouseUpEvent;
		public event EventHandler<_DCityGuideControlEvents_MouseMoveEvent> MouseMoveEvent;
		public event EventHandler DblClick;
		public event EventHandler ClickEvent;

		/// <summary>
		/// The stand-in has no wheel zoom, lazy redraw or button actions to switch.
		/// </summary>
		public void EnableMouseWheel(bool enable)
		{
		}

		public void EnableLazyRedraw(bool enable)
		{
		}

		public void EnableDoubleBufferRedraw(bool enable)
		{
			DoubleBuffered = enable;
		}

		public void SetMouseButtonAction(int button, int action)
		{
		}

		public object GetContextSettings()
		{
			return _contextSettings ?? (_contextSettings = ComObjects.AsComObject(new ContextSettings(), typeof(IContextSettings)));
		}

		public object GetIRoute()
		{
			return _route ?? (_route = ComObjects.AsComObject(new CityGuideRoute(this), typeof(IRoute)));
		}

		public object GetIJams()
		{
			return _jams ?? (_jams = ComObjects.AsComObject(new Jams(), typeof(IJams)));
		}

		public object GetCoordinateConverter()
		{
			return _converter ?? (_converter = ComObjects.AsComObject(new CoordinateConverter(this), typeof(ICoordinateConverter)));
		}

		public bool InsertChart(string path)
		{
			return LoadMap(path);
		}

		public void RemoveChart(string name)
		{
			UnloadMap(name);
		}

		public uint GetNumberOfCharts()
		{
			return (uint)Maps.Count;
		}

		public object GetChartInfo(uint index)
		{
			return ComObjects.AsComObject(new Chart(this, Maps[(int)index]), typeof(IChart));
		}

		public void ScreenToGeo(double x, double y, ref double latitude, ref double longitude)
		{
			ToGeo(x, y, out latitude, out longitude);
			latitude *= Math.PI / 180;
			longitude *= Math.PI / 180;
		}

		public void GeoToScreen(double latitude, double longitude, ref double x, ref double y)
		{
			ToScreen(latitude * 180 / Math.PI, longitude * 180 / Math.PI, out x, out y);
		}

		public void CenterGeoPoint(double latitude, double longitude)
		{
			SetView(latitude * 180 / Math.PI, longitude * 180 / Math.PI, MapScale);
		}

		public double GetScale()
		{
			return MapScale;
		}

		public void SetScale(double scale, int x, int y)
		{
			ZoomAt(scale, x, y);
		}

		/// <summary>
		/// The nearest address point to a point in radians, or null with no address loaded.
		/// </summary>
		public object GeoQuery(double latitude, double longitude)
		{
			var title = NearestAddress(latitude * 180 / Math.PI, longitude * 180 / Math.PI);
			return title.Length == 0 ? null : new GeoQueryInfo(title);
		}

		protected override void OnSelfDraw(long hdc, int left, int top, int right, int bottom)
		{
			var selfDraw = SelfDraw;
			if (selfDraw != null)
			{
				selfDraw(this, new _DCityGuideControlEvents_SelfDrawEvent(hdc, left, top, right, bottom));
			}
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			var handler = MouseDownEvent;
			if (handler != null)
			{
				handler(this, new _DCityGuideControlEvents_MouseDownEvent(ButtonCode(e.Button), e.X, e.Y));
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			var handler = MouseUpEvent;
			if (handler != null)
			{
				handler(this, new _DCityGuideControlEvents_MouseUpEvent(ButtonCode(e.Button), e.X, e.Y));
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			var handler = MouseMoveEvent;
			if (handler != null)
			{
				handler(this, new _DCityGuideControlEvents_MouseMoveEvent(ButtonCode(e.Button), e.X, e.Y));
			}
		}

		protected override void OnDoubleClick(EventArgs e)
		{
			base.OnDoubleClick(e);
			var handler = DblClick;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			var handler = ClickEvent;
			if (handler != null)
			{
				handler(this, e);
			}
		}

		/// <summary>
		/// The control's button codes: 1 left, 2 right, 4 middle.
		/// </summary>
		private static int ButtonCode(MouseButtons button)
		{
			return (button & MouseButtons.Left) != 0 ? 1 : (button & MouseButtons.Right) != 0 ? 2 : (button & MouseButtons.Middle) != 0 ? 4 : 0;
		}
	}

	public class _DCityGuideControlEvents_SelfDrawEvent
	{
		public long hDc;
		public int left;
		public int top;
		public int right;
		public int bottom;

		public _DCityGuideControlEvents_SelfDrawEvent(long hDc, int left, int top, int right, int bottom)
		{
			this.hDc = hDc;
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}
	}

	public abstract class _DCityGuideControlEvents_MouseEvent
	{
		public int button;
		public int x;
		public int y;

		protected _DCityGuideControlEvents_MouseEvent(int button, int x, int y)
		{
			this.button = button;
			this.x = x;
			this.y = y;
		}
	}

	public class _DCityGuideControlEvents_MouseDownEvent : _DCityGuideControlEvents_MouseEvent
	{
		public _DCityGuideControlEvents_MouseDownEvent(int button, int x, int y) : base(button, x, y)
		{
		}
	}

	public class _DCityGuideControlEvents_MouseUpEvent : _DCityGuideControlEvents_MouseEvent
	{
		public _DCityGuideControlEvents_MouseUpEvent(int button, int x, int y) : base(button, x, y)
		{
		}
	}

	public class _DCityGuideControlEvents_MouseMoveEvent : _DCityGuideControlEvents_MouseEvent
	{
		public _DCityGuideControlEvents_MouseMoveEvent(int button, int x, int y) : base(button, x, y)
		{
		}
	}
}

namespace CityGuidePlugInLib
{
	[ComImport, Guid("0c8b5d3e-7a21-4f6b-8e34-1a2b3c4d5e01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IChart
	{
		string Title { get; }
		string LocalTitle { get; }
		int Version { get; }
		int SubVersion { get; }
		string Update { get; }
		int Scale { get; }
		void GetGeoArea(ref double north, ref double west, ref double south, ref double east);
		void Overview();
		object AddressInfo();
	}

	[ComImport, Guid("0c8b5d3e-7a21-4f6b-8e34-1a2b3c4d5e02"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IAddressInfo
	{
		/// <summary>
		/// Finds the address (case aside) among the chart's; its coordinates in degrees.
		/// </summary>
		bool FindAddress(string address, ref double latitude, ref double longitude);
	}

	[ComImport, Guid("0c8b5d3e-7a21-4f6b-8e34-1a2b3c4d5e03"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IContextSettings
	{
		int ShowJamsMode { get; set; }
		int ShowOneWay { get; set; }
	}

	[ComImport, Guid("0c8b5d3e-7a21-4f6b-8e34-1a2b3c4d5e04"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IJams
	{
	}

	[ComImport, Guid("0c8b5d3e-7a21-4f6b-8e34-1a2b3c4d5e05"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IRoute
	{
		void SetStart(double latitude, double longitude);
		void SetFinish(double latitude, double longitude);
		void AddPoint(double latitude, double longitude);
		void Drop();
		void SetRouteType(int routeType);
		object GetRouteInfo();
	}

	[ComImport, Guid("0c8b5d3e-7a21-4f6b-8e34-1a2b3c4d5e06"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IRouteInfo
	{
		double GetDistance();
		double GetTime();
		int GetNumberOfPoints();
		object GetTrack();
		object GetPoint(int index);
	}

	[ComImport, Guid("0c8b5d3e-7a21-4f6b-8e34-1a2b3c4d5e07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IRoutePointInfo
	{
		/// <summary>0 start, 1 finish, 2 along the way.</summary>
		int GetType();
		string GetStreetName();
		double GetDistance();
		double GetTime();
	}

	[ComImport, Guid("0c8b5d3e-7a21-4f6b-8e34-1a2b3c4d5e08"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICoordinateConverter
	{
		/// <summary>Flat pairs: latitude, longitude in radians to x, y in pixels.</summary>
		object GeoToScreenArray(object geoCoords);
		/// <summary>Flat pairs: x, y in pixels to latitude, longitude in radians.</summary>
		object ScreenToGeoArray(object screenCoords);
	}

	[ComVisible(true)]
	internal sealed class Chart : IChart
	{
		private readonly MapControlBase _control;
		private readonly MapFile _map;

		public Chart(MapControlBase control, MapFile map)
		{
			_control = control;
			_map = map;
		}

		public string Title { get { return _map.Title; } }
		public string LocalTitle { get { return _map.Description; } }
		public int Version { get { return _map.Version; } }
		public int SubVersion { get { return _map.SubVersion; } }
		public int Scale { get { return _map.Scale; } }

		/// <summary>The date the map file was last written.</summary>
		public string Update
		{
			get { return System.IO.File.GetLastWriteTime(_map.Path).ToString("yyyy-MM-dd"); }
		}

		public void GetGeoArea(ref double north, ref double west, ref double south, ref double east)
		{
			north = _map.North;
			west = _map.West;
			south = _map.South;
			east = _map.East;
		}

		public void Overview()
		{
			_control.Fit(new[] { _map });
		}

		public object AddressInfo()
		{
			return ComObjects.AsComObject(new AddressInfo(_map), typeof(IAddressInfo));
		}
	}

	[ComVisible(true)]
	internal sealed class AddressInfo : IAddressInfo
	{
		private readonly MapFile _map;

		public AddressInfo(MapFile map)
		{
			_map = map;
		}

		public bool FindAddress(string address, ref double latitude, ref double longitude)
		{
			var found = MapControlBase.FindAddress(new[] { _map }, address);
			if (found == null)
			{
				return false;
			}
			latitude = found.Latitude;
			longitude = found.Longitude;
			return true;
		}
	}

	/// <summary>
	/// Kept as set: the stand-in has no traffic or one-way data to draw.
	/// </summary>
	[ComVisible(true)]
	internal sealed class ContextSettings : IContextSettings
	{
		public int ShowJamsMode { get; set; }
		public int ShowOneWay { get; set; }
	}

	[ComVisible(true)]
	internal sealed class Jams : IJams
	{
	}

	/// <summary>
	/// The control's one route, in degrees (Itinerary).
	/// </summary>
	[ComVisible(true)]
	internal sealed class CityGuideRoute : IRoute
	{
		private readonly Itinerary _points;

		public CityGuideRoute(MapControlBase control)
		{
			_points = new Itinerary(control);
		}

		public void SetStart(double latitude, double longitude)
		{
			_points.SetStart(latitude, longitude, 0);
		}

		public void SetFinish(double latitude, double longitude)
		{
			_points.SetFinish(latitude, longitude, 1);
		}

		public void AddPoint(double latitude, double longitude)
		{
			_points.Add(latitude, longitude, 2);
		}

		public void Drop()
		{
			_points.Clear();
		}

		/// <summary>
		/// With no road network every route type gives the same legs.
		/// </summary>
		public void SetRouteType(int routeType)
		{
		}

		/// <summary>
		/// The route as it stands now, or null until the start and the finish are set.
		/// </summary>
		public object GetRouteInfo()
		{
			var points = _points.Calculate();
			return points == null ? null : ComObjects.AsComObject(new RouteInfo(points), typeof(IRouteInfo));
		}
	}

	[ComVisible(true)]
	internal sealed class RouteInfo : IRouteInfo
	{
		private readonly List<Waypoint> _points;

		public RouteInfo(List<Waypoint> points)
		{
			_points = points;
		}

		public double GetDistance()
		{
			return _points.Last().Distance;
		}

		public double GetTime()
		{
			return _points.Last().Time;
		}

		public int GetNumberOfPoints()
		{
			return _points.Count;
		}

		public object GetTrack()
		{
			return _points.SelectMany(p => new object[] { p.Latitude, p.Longitude }).ToArray();
		}

		public object GetPoint(int index)
		{
			return ComObjects.AsComObject(new RoutePointInfo(_points[index]), typeof(IRoutePointInfo));
		}
	}

	[ComVisible(true)]
	internal sealed class RoutePointInfo : IRoutePointInfo
	{
		private readonly Waypoint _point;

		public RoutePointInfo(Waypoint point)
		{
			_point = point;
		}

		int IRoutePointInfo.GetType()
		{
			return _point.Kind;
		}

		public string GetStreetName()
		{
			return _point.Name;
		}

		public double GetDistance()
		{
			return _point.Distance;
		}

		public double GetTime()
		{
			return _point.Time;
		}
	}

	[ComVisible(true)]
	internal sealed class CoordinateConverter : ICoordinateConverter
	{
		private readonly AxCityGuideControlLib.AxCityGuideControl _control;

		public CoordinateConverter(AxCityGuideControlLib.AxCityGuideControl control)
		{
			_control = control;
		}

		public object GeoToScreenArray(object geoCoords)
		{
			var coords = (double[])geoCoords;
			var result = new double[coords.Length];
			for (var i = 0; i + 1 < coords.Length; i += 2)
			{
				_control.GeoToScreen(coords[i], coords[i + 1], ref result[i], ref result[i + 1]);
			}
			return result;
		}

		public object ScreenToGeoArray(object screenCoords)
		{
			var coords = (double[])screenCoords;
			var result = new double[coords.Length];
			for (var i = 0; i + 1 < coords.Length; i += 2)
			{
				_control.ScreenToGeo(coords[i], coords[i + 1], ref result[i], ref result[i + 1]);
			}
			return result;
		}
	}
}

namespace GeoDataServerLib
{
	/// <summary>
	/// The answer of a geographic query: the nearest address point.
	/// </summary>
	public interface IGeoQueryInfo
	{
		string GetTitle();
	}

	internal sealed class GeoQueryInfo : IGeoQueryInfo
	{
		private readonly string _title;

		public GeoQueryInfo(string title)
		{
			_title = title;
		}

		public string GetTitle()
		{
			return _title;
		}
	}
}
