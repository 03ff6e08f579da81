// Stand-in for the GWX ActiveX map control (AxGWXLib, GWXLib): only the members that
// IngitMapHandler and IngitRouteHandler use, working on the stand-in map files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GWXLib;
using MapHandler;
using StandIns;

namespace AxGWXLib
{
	public class AxGWControl : MapControlBase
	{
		private System.Drawing.Point? _dragFrom;

		public int ClientEdge { get; set; }
		public int CoordGrid { get; set; }
		public int CurAngle { get; set; }
		public int InfoTooltip { get; set; }
		public int QuickRedraw { get; set; }
		public int ScrollBars { get; set; }
		public int SmoothDrawing { get; set; }
		public GWX_MouseType mouseLeftType { get; set; }
		public GWX_MouseType mouseRightType { get; set; }
		public GWX_ProjectionType Projection { get; set; }

		public event EventHandler<_IGWControlEvents_SelfDrawEvent> SelfDraw;
		public event EventHandler<_IGWControlEvents_MouseActionEvent> MouseAction;

		public GWX_Errors AddMap(string path, string name)
		{
			return LoadMap(path) ? GWX_Errors.ERR_OK : GWX_Errors.ERR_FAIL;
		}

		public void RemoveMap(string name)
		{
			UnloadMap(name);
		}

		/// <summary>
		/// Replaces the loaded maps with that one.
		/// </summary>
		public string MapName
		{
			set
			{
				Maps.Clear();
				LoadMap(value);
			}
		}

		public int MapAttached
		{
			get { return Maps.Count > 0 ? 1 : 0; }
		}

		/// <summary>
		/// A row a map: 0 title, 1 description, 2 scale, 3 extended description (the file),
		/// 6..9 north, west, south, east.
		/// </summary>
		public object LoadedMaps
		{
			get { return new GWTable(Maps.Select(m => new object[] { m.Title, m.Description, m.Scale, m.Path, null, null, m.North, m.West, m.South, m.East })); }
		}

		public double CurScale
		{
			get { return MapScale; }
			set { SetView(CenterLatitude, CenterLongitude, value); }
		}

		public void Geo2Dev(double latitude, double longitude, out int x, out int y)
		{
			double screenX, screenY;
			ToScreen(latitude, longitude, out screenX, out screenY);
			x = (int)Math.Round(screenX);
			y = (int)Math.Round(screenY);
		}

		public void Dev2Geo(int x, int y, out double latitude, out double longitude)
		{
			ToGeo(x, y, out latitude, out longitude);
		}

		public void GetGeoCenter(out double latitude, out double longitude)
		{
			latitude = CenterLatitude;
			longitude = CenterLongitude;
		}

		public void SetGeoCenter(double latitude, double longitude)
		{
			SetView(latitude, longitude, MapScale);
		}

		public void Overview()
		{
			Fit(Maps);
		}

		public string getModulePath()
		{
			return Path.GetDirectoryName(new Uri(typeof(AxGWControl).Assembly.CodeBase).LocalPath);
		}

		public string FindNearestAddress(double latitude, double longitude)
		{
			return NearestAddress(latitude, longitude);
		}

		public int SearchAddress(string text, out double latitude, out double longitude)
		{
			var address = FindAddress(Maps, text);
			latitude = address == null ? 0 : address.Latitude;
			longitude = address == null ? 0 : address.Longitude;
			return address == null ? 0 : 1;
		}

		public object CreateGWRoute(string name)
		{
			return ComObjects.AsComObject(new GWRoute(this), typeof(IGWRoute));
		}

		protected override void OnSelfDraw(long hdc, int left, int top, int right, int bottom)
		{
			var selfDraw = SelfDraw;
			if (selfDraw != null)
			{
				selfDraw(this, new _IGWControlEvents_SelfDrawEvent(hdc, left, top, right, bottom));
			}
		}

		/// <summary>
		/// An action the host does not handle gets the control's own: the left button drags the
		/// map (MOUSE_MOVE), the right one zooms in at the point (MOUSE_ZOOM).
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (RaiseMouseAction(e, MouseActions.LeftButtonDown, MouseActions.RightButtonDown))
			{
				return;
			}
			if (e.Button == MouseButtons.Left && mouseLeftType == GWX_MouseType.MOUSE_MOVE)
			{
				_dragFrom = e.Location;
			}
			else if (e.Button == MouseButtons.Right && mouseRightType == GWX_MouseType.MOUSE_ZOOM)
			{
				ZoomAt(MapScale / 2, e.X, e.Y);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (!RaiseMouseAction(e, MouseActions.MouseMove, MouseActions.MouseMove) && _dragFrom != null)
			{
				double fromLatitude, fromLongitude, toLatitude, toLongitude;
				ToGeo(_dragFrom.Value.X, _dragFrom.Value.Y, out fromLatitude, out fromLongitude);
				ToGeo(e.X, e.Y, out toLatitude, out toLongitude);
				SetView(CenterLatitude + fromLatitude - toLatitude, CenterLongitude + fromLongitude - toLongitude, MapScale);
				_dragFrom = e.Location;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			_dragFrom = null;
			RaiseMouseAction(e, MouseActions.LeftButtonUp, MouseActions.RightButtonUp);
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			RaiseMouseAction(e, MouseActions.LeftButtonDoubleClick, MouseActions.RightButtonDoubleClick);
		}

		/// <summary>
		/// Raises MouseAction (the left or the right action by the button; a move has none) and
		/// tells whether the host handled it.
		/// </summary>
		private bool RaiseMouseAction(MouseEventArgs e, MouseActions left, MouseActions right)
		{
			var mouseAction = MouseAction;
			var move = left == MouseActions.MouseMove;
			if (mouseAction == null || (!move && e.Button != MouseButtons.Left && e.Button != MouseButtons.Right))
			{
				return false;
			}
			var args = new _IGWControlEvents_MouseActionEvent(e.Button == MouseButtons.Right ? right : left, e.X, e.Y, 0);
			mouseAction(this, args);
			return args.bHandled != 0;
		}
	}

	public class _IGWControlEvents_SelfDrawEvent
	{
		public long hDC;
		public int left;
		public int top;
		public int right;
		public int bottom;

		public _IGWControlEvents_SelfDrawEvent(long hDC, int left, int top, int right, int bottom)
		{
			this.hDC = hDC;
			this.left = left;
			this.top = top;
			this.right = right;
			this.bottom = bottom;
		}
	}

	public class _IGWControlEvents_MouseActionEvent
	{
		public MouseActions action;
		public int x;
		public int y;
		public int bHandled;

		public _IGWControlEvents_MouseActionEvent(MouseActions action, int x, int y, int bHandled)
		{
			this.action = action;
			this.x = x;
			this.y = y;
			this.bHandled = bHandled;
		}
	}
}

namespace GWXLib
{
	public enum GWX_Errors
	{
		ERR_OK = 0,
		ERR_FAIL = 1
	}

	public enum GWX_MouseType
	{
		MOUSE_MOVE,
		MOUSE_ZOOM
	}

	public enum GWX_ProjectionType
	{
		PRJ_MERCATOR
	}

	public enum GWX_RoutePointType
	{
		GWX_RPType_NotActive,
		GWX_RPType_Start,
		GWX_RPType_Finish,
		GWX_RPType_Clicked
	}

	/// <summary>
	/// Rows read from the first one on: MoveNext answers -1 past the last row.
	/// </summary>
	public interface IGWTable
	{
		int MoveFirst();
		int MoveNext();
		object getValue(int column);
	}

	/// <summary>
	/// MoveFirst answers 1 when there is an item, MoveNext 0 past the last one.
	/// </summary>
	public interface IGWStringList
	{
		int MoveFirst();
		int MoveNext();
		string Item { get; }
	}

	[ComImport, Guid("6f1e2b7a-3c44-4d1e-9a0b-5d6c7e8f9a01"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGWRoute
	{
		void AddPoint(double latitude, double longitude, GWX_RoutePointType pointType, string name, int id);
		void DeletePoints();
		int CalculateRoute();
		double RouteLength { get; }
		double RouteDuration { get; }
		object GetRoute();
		int OptimizeByTime { get; set; }
		double Width { get; set; }
		double Height { get; set; }
		double Weight { get; set; }
		OleDate StartTime { get; set; }
		int ReorderPoints { get; set; }
		int Priority { get; set; }
		double OptimizePriorityRatio { get; set; }
		double OptimizeTimeRatio { get; set; }
		object VehicleTypes { get; }
		string VehicleType { get; set; }
	}

	/// <summary>
	/// A date as it crosses the COM boundary: the OLE date, a double.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct OleDate
	{
		public double Value;

		public static implicit operator DateTime(OleDate date)
		{
			return DateTime.FromOADate(date.Value);
		}

		public static implicit operator OleDate(DateTime date)
		{
			return new OleDate { Value = date.ToOADate() };
		}
	}

	internal sealed class GWTable : IGWTable
	{
		private readonly List<object[]> _rows;
		private int _row;

		public GWTable(IEnumerable<object[]> rows)
		{
			_rows = rows.ToList();
		}

		public int MoveFirst()
		{
			_row = 0;
			return _rows.Count > 0 ? 0 : -1;
		}

		public int MoveNext()
		{
			_row = Math.Min(_row + 1, _rows.Count);
			return _row < _rows.Count ? _row : -1;
		}

		public object getValue(int column)
		{
			return _row < _rows.Count && column < _rows[_row].Length ? _rows[_row][column] : null;
		}
	}

	internal sealed class GWStringList : IGWStringList
	{
		private readonly string[] _items;
		private int _index;

		public GWStringList(params string[] items)
		{
			_items = items;
		}

		public int MoveFirst()
		{
			_index = 0;
			return _items.Length > 0 ? 1 : 0;
		}

		public int MoveNext()
		{
			_index++;
			return _index < _items.Length ? 1 : 0;
		}

		public string Item
		{
			get { return _index < _items.Length ? _items[_index] : null; }
		}
	}

	/// <summary>
	/// A route: the start, the other points as added, the finish (Itinerary). The vehicle and
	/// optimisation settings are kept as set; there is no road network for them to change.
	/// </summary>
	[ComVisible(true)]
	internal sealed class GWRoute : IGWRoute
	{
		private readonly MapControlBase _map;
		private readonly Itinerary _points;
		private List<Waypoint> _calculated;

		public GWRoute(MapControlBase map)
		{
			_map = map;
			_points = new Itinerary(map);
			VehicleType = string.Empty;
		}

		public void AddPoint(double latitude, double longitude, GWX_RoutePointType pointType, string name, int id)
		{
			if (pointType == GWX_RoutePointType.GWX_RPType_Start)
			{
				_points.SetStart(latitude, longitude, (int)pointType);
			}
			else if (pointType == GWX_RoutePointType.GWX_RPType_Finish)
			{
				_points.SetFinish(latitude, longitude, (int)pointType);
			}
			else
			{
				_points.Add(latitude, longitude, (int)pointType);
			}
		}

		public void DeletePoints()
		{
			_points.Clear();
			_calculated = null;
		}

		public int CalculateRoute()
		{
			_calculated = _points.Calculate();
			return _calculated == null ? 0 : _calculated.Count;
		}

		public double RouteLength
		{
			get { return _calculated == null ? 0 : _calculated.Last().Distance; }
		}

		public double RouteDuration
		{
			get { return _calculated == null ? 0 : _calculated.Last().Time; }
		}

		/// <summary>
		/// A row a key point in route order: 0 type, 1 latitude, 2 longitude, 3 id, 4 name,
		/// 5 and 6 the distance and seconds from the start at the end of the leg that starts
		/// there, 7 a table of that leg's road points (its midpoint; 0 latitude, 1 longitude,
		/// 2 name), null on the last row.
		/// </summary>
		public object GetRoute()
		{
			if (_calculated == null)
			{
				return null;
			}
			var rows = _calculated.Select((point, i) =>
			{
				var next = i + 1 < _calculated.Count ? _calculated[i + 1] : null;
				var end = next ?? point;
				return new object[] { (GWX_RoutePointType)point.Kind, point.Latitude, point.Longitude, i, point.Name, end.Distance, end.Time, next == null ? null : Leg(point, next) };
			});
			return new GWTable(rows);
		}

		private GWTable Leg(Waypoint from, Waypoint to)
		{
			var latitude = (from.Latitude + to.Latitude) / 2;
			var longitude = (from.Longitude + to.Longitude) / 2;
			return new GWTable(new[] { new object[] { latitude, longitude, _map.NearestAddress(latitude, longitude) } });
		}

		public int OptimizeByTime { get; set; }
		public double Width { get; set; }
		public double Height { get; set; }
		public double Weight { get; set; }
		public OleDate StartTime { get; set; }
		public int ReorderPoints { get; set; }
		public int Priority { get; set; }
		public double OptimizePriorityRatio { get; set; }
		public double OptimizeTimeRatio { get; set; }
		public string VehicleType { get; set; }

		public object VehicleTypes
		{
			get { return new GWStringList("Car", "Truck", "Bus"); }
		}
	}
}
