/*
 * Adapts the AxCityGuideControl map control to IMapHandler: it loads charts, converts between the
 * degrees its callers use and the radians the control takes, passes paint and mouse events to
 * delegates the caller supplies, and exposes routing, address search and traffic-jam display. Each
 * guarded member first copies _cityGuideMap into a local and checks _disposed and, for map
 * operations, _mapAttached, which AddMap, RemoveMap, SetMapName and MapReady recompute from the
 * control's chart count. InitControl must run before the refresh timer, the coordinate converter,
 * the context settings and the route interfaces exist; until then those paths fall back or do
 * nothing. Most failures are logged and turned into ErrorPoint, ErrorGeoPoint, empty values or
 * false rather than thrown. Dispose releases the COM interfaces and the control, after which the
 * guarded members do nothing or return their error values.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MapHandler;
using System.Linq;
using CityGuidePlugInLib;
using NLog;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Core;
using System.Threading;
using GeoDataServerLib;
using Messages;
using MessageCache;
using AxCityGuideControlLib;
using Timer = System.Timers.Timer;

namespace AlvoTra
{
	/// <summary>
	/// Holds one control instance for its whole lifetime. Fields that event handlers and public
	/// members read are swapped with Interlocked, so Dispose can null them while a running call
	/// keeps working on its own local copy.
	/// </summary>
	public sealed class AlvoTra : IMapHandler, IDisposable
	{
		/// <summary>
		/// The control's geographic calls take and return radians. Multiplying 180 degrees by this
		/// factor gives Math.PI.
		/// </summary>
		private const double DegreeToRadianCoeff = Math.PI / 180;
		private const double RadianToDegreeCoeff = 180 / Math.PI;
		/// <summary>
		/// int.MinValue in both coordinates marks a failed conversion. The same value is preloaded
		/// into out parameters so that a result the control never wrote can be detected.
		/// </summary>
		private static readonly Point ErrorPointConst = new Point(int.MinValue, int.MinValue);
		private static readonly GeoPoint ErrorGeoPointConst = new GeoPoint { Latitude=int.MinValue, Longitude = int.MinValue };

		private Action<IMapHandler, Graphics, Rectangle> _selfDrawHandler;
		private Func<IMapHandler, MouseActions, Point, bool> _mouseActionHandler;
		private AxCityGuideControl _cityGuideMap;
		/// <summary>
		/// Holds 0 or 1. CompareExchange flips it once, so SelfDraw is subscribed only for the
		/// first non-null handler; later calls just swap the delegate.
		/// </summary>
		private int _selfDrawActivated;
		/// <summary>
		/// Works the same way as _selfDrawActivated, but guards the five mouse event subscriptions.
		/// </summary>
		private int _mouseHandlerActivated;
		/// <summary>
		/// Holds 1 when the control reports at least one chart. It is refreshed after every chart
		/// change and by MapReady; most map operations are skipped while it is 0.
		/// </summary>
		private int _mapAttached;
		private bool _disposed;
		/// <summary>
		/// The route from the most recent MakeRoute call, whether or not a map is attached;
		/// LastRoute exposes it only while a map is attached.
		/// </summary>
		private CityGuideRouteHandler _lastRoute;
		/// <summary>
		/// Chart descriptions rebuilt by UpdateMapInfos; null when no chart could be described.
		/// </summary>
		private MapInfo[] _mapInfos;
		/// <summary>
		/// The position from the last down, up or move event. The double-click event carries no
		/// coordinates, so its handler reads this value instead.
		/// </summary>
		private Point _lastMouseCoords;
		private MouseButtons _lastButton;
		/// <summary>
		/// Set from 0 to 1 when the mouse delegate returns true for a left or right button down,
		/// and reset from 1 to 0 by the click event.
		/// </summary>
		private int _mouseDownHandled;
		/// <summary>
		/// Created once in InitControl. Each self-draw stops it and starts it again afterwards, so
		/// it fires AutoRefreshInterval milliseconds after the last repaint finished.
		/// </summary>
		private Timer _autoRefreshTimer;
		/// <summary>
		/// The interval in milliseconds, so 5000 means a refresh about five seconds after a quiet
		/// repaint.
		/// </summary>
		private const int AutoRefreshInterval = 5000;
		/// <summary>
		/// A COM reference to the last chart in the control's list. It is released when replaced or
		/// disposed, together with _activeChartAddressInfo, which LookForAddress searches.
		/// </summary>
		private IChart _activeChart;
		private IAddressInfo _activeChartAddressInfo;
		private IContextSettings _iContextSettings;
		private IJams _iJams;
		/// <summary>
		/// Obtained in InitControl and released in Dispose; it is internal so that code outside
		/// this class in the assembly can reach the control's route interface.
		/// </summary>
		internal CityGuidePlugInLib.IRoute Route;
		/// <summary>
		/// Converts whole coordinate arrays in one call. When it is null, the array methods convert
		/// point by point instead.
		/// </summary>
		private ICoordinateConverter _iCoordinateConverter;
		/// <summary>
		/// The centre of the last self-drawn area, used as the pivot for CurScale and as the sample
		/// point for GeoCenter. It stays at (0,0) until the first self-draw.
		/// </summary>
		private Point _lastWindowCenter;
		private static Logger _logger;

		/// <summary>
		/// Returns the cached logger when one is set; otherwise it asks NLoggerWrapper, passing the
		/// static field by ref.
		/// </summary>
		private static Logger Logger
		{
			get { return _logger ?? NLoggerWrapper.GetLogger<AlvoTra>(ref _logger); }
		}

		/// <summary>
		/// Only creates the control. If creation throws, the field is left null, and every guarded
		/// member then behaves as if no control exists.
		/// </summary>
		public AlvoTra()
		{
			try
			{
				Interlocked.Exchange(ref _cityGuideMap, new AxCityGuideControl());

				_lastMouseCoords = new Point();
				_lastWindowCenter = new Point();
			}
			catch (Exception exception)
			{
				Logger.ErrorException("Ошибка инициализации карты", exception);
				Interlocked.Exchange(ref _cityGuideMap, null);
			}
		}

		/// <summary>
		/// Returns the current control, or null after Dispose or a failed construction.
		/// </summary>
		internal AxCityGuideControl CityGuideMap
		{
			get
			{
				AxCityGuideControl obj = null;
				Interlocked.Exchange(ref obj, _cityGuideMap);
				return obj;
			}
		}

		/// <summary>
		/// Runs on each control repaint. The refresh timer is stopped while the caller draws, so an
		/// auto-refresh cannot start in the middle of a paint, and is started again afterwards.
		/// </summary>
		private void CityGuideMapSelfDraw(object sender, _DCityGuideControlEvents_SelfDrawEvent e)
		{
			Action<IMapHandler, Graphics, Rectangle> selfDrawHandler = null;
			Interlocked.Exchange(ref selfDrawHandler, _selfDrawHandler);
			try
			{
				Timer autoRefreshTimer = null;
				Interlocked.Exchange(ref autoRefreshTimer, _autoRefreshTimer);
				if (!_disposed && autoRefreshTimer != null)
				{
					autoRefreshTimer.Stop();
				}
				if (!_disposed && selfDrawHandler != null)
				{
					try
					{
						// The control supplies its device context as a number, so it is cast to
						// IntPtr; the Graphics object is disposed before the timer restarts.
						using (Graphics graph = Graphics.FromHdc((IntPtr) e.hDc))
						{
							// The control's edges are inclusive, so a left of 0 and a right of 799
							// give a width of 800.
							var selfDrawArea = new Rectangle(e.left, e.top, e.right - e.left + 1, e.bottom - e.top + 1);
							// With a rectangle at (0,0) sized 800×600, the centre becomes
							// (400,300).
							_lastWindowCenter = selfDrawArea.Location;
							_lastWindowCenter.Offset((selfDrawArea.Width) / 2, (selfDrawArea.Height) / 2);
							selfDrawHandler.Invoke(this, graph, selfDrawArea);
						}
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка вызова обработчика рисования карты", exception);
					}
				}
				// Reads the field again so the restart uses its current value, which Dispose may
				// have set to null while drawing was running.
				Interlocked.Exchange(ref autoRefreshTimer, _autoRefreshTimer);
				if (!_disposed && autoRefreshTimer != null)
				{
					autoRefreshTimer.Start();
				}
			}
			catch (Exception exception)
			{
				Logger.ErrorException("Ошибка вызова обработчика рисования карты", exception);
			}
		}

		/// <summary>
		/// Records the position and the button for a later double-click, then forwards only left
		/// and right presses to the mouse delegate.
		/// </summary>
		private void CityGuideMapOnMouseDown(object sender, _DCityGuideControlEvents_MouseDownEvent e)
		{
			Func<IMapHandler, MouseActions, Point, bool> mouseActionHandler = null;
			Interlocked.Exchange(ref mouseActionHandler, _mouseActionHandler);
			_lastMouseCoords.X = e.x;
			_lastMouseCoords.Y = e.y;
			if (!_disposed && mouseActionHandler != null)
			{
				try
				{
					// The control reports 1 for left, 2 for right and 4 for middle; any other
					// value leaves _lastButton unchanged.
					switch (e.button)
					{
						case 1:
							_lastButton = MouseButtons.Left;
						    break;
                        case 2:
                            _lastButton = MouseButtons.Right;
						    break;
                        case 4:
                            _lastButton = MouseButtons.Middle;
						    break;
					}
                    // A middle press is recorded in _lastButton but never forwarded.
                    if ((e.button == 1 || e.button == 2) && mouseActionHandler.Invoke(this, e.button == 1 ? MouseActions.LeftButtonDown : MouseActions.RightButtonDown,
						new Point(e.x, e.y)))
					{
						Interlocked.CompareExchange(ref _mouseDownHandled, 1, 0);
					}
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка вызова обработчика событий от мыши", exception);
				}
			}
		}

		/// <summary>
		/// Forwards left and right releases; releases of other buttons only update the stored
		/// position.
		/// </summary>
		private void CityGuideMapOnMouseUp(object sender, _DCityGuideControlEvents_MouseUpEvent e)
		{
			Func<IMapHandler, MouseActions, Point, bool> mouseActionHandler = null;
			Interlocked.Exchange(ref mouseActionHandler, _mouseActionHandler);
			_lastMouseCoords.X = e.x;
			_lastMouseCoords.Y = e.y;
			if (!_disposed && mouseActionHandler != null)
			{
				try
				{
					if (e.button == 1 || e.button == 2)
						mouseActionHandler.Invoke(this, e.button == 1 ? MouseActions.LeftButtonUp : MouseActions.RightButtonUp,
							new Point(e.x, e.y));
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка вызова обработчика событий от мыши", exception);
				}
			}
		}

		/// <summary>
		/// Every move is forwarded, whatever buttons are held.
		/// </summary>
		private void CityGuideMapOnMouseMove(object sender, _DCityGuideControlEvents_MouseMoveEvent e)
		{
			Func<IMapHandler, MouseActions, Point, bool> mouseActionHandler = null;
			Interlocked.Exchange(ref mouseActionHandler, _mouseActionHandler);
			_lastMouseCoords.X = e.x;
			_lastMouseCoords.Y = e.y;
			if (!_disposed && mouseActionHandler != null)
			{
				try
				{
					mouseActionHandler.Invoke(this, MouseActions.MouseMove, new Point(e.x, e.y));
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка вызова обработчика событий от мыши", exception);
				}
			}
		}

		/// <summary>
		/// Uses the button and position stored by the earlier events. If the last recorded button
		/// was the middle one, nothing is sent.
		/// </summary>
		private void CityGuideMapOnMouseDblClick(object sender, EventArgs e)
		{
			Func<IMapHandler, MouseActions, Point, bool> mouseActionHandler = null;
			Interlocked.Exchange(ref mouseActionHandler, _mouseActionHandler);
			if (!_disposed && mouseActionHandler != null)
			{
				try
				{
					if (_lastButton == MouseButtons.Left || _lastButton == MouseButtons.Right)
					{
						mouseActionHandler.Invoke(
							this,
                            _lastButton == MouseButtons.Left ? MouseActions.LeftButtonDoubleClick : MouseActions.RightButtonDoubleClick,
                            new Point(_lastMouseCoords.X, _lastMouseCoords.Y));
					}
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка вызова обработчика событий от мыши", exception);
				}
			}
		}

		/// <summary>
		/// Sends nothing to the delegate; it only clears the flag that a handled button-down set.
		/// </summary>
		private void CityGuideMapOnMouseClick(object sender, EventArgs e)
		{
			Func<IMapHandler, MouseActions, Point, bool> mouseActionHandler = null;
			Interlocked.Exchange(ref mouseActionHandler, _mouseActionHandler);
			if (!_disposed && mouseActionHandler != null)
			{
				try
				{
					Interlocked.CompareExchange(ref _mouseDownHandled, 0, 1);
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка вызова обработчика событий от мыши", exception);
				}
			}
		}

		/// <summary>
		/// Stores the delegate on every call. Passing null stops the caller's drawing, because the
		/// SelfDraw subscription stays in place and the event handler skips a null delegate.
		/// </summary>
		public void SetSelfDrawHandler(Action<IMapHandler, Graphics, Rectangle> handler)
		{
			Interlocked.Exchange(ref _selfDrawHandler, handler);
			if (!_disposed && handler != null && Interlocked.CompareExchange(ref _selfDrawActivated, 1, 0) == 0)
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				if (cityGuideMap != null)
				{
					try
					{
						cityGuideMap.SelfDraw += CityGuideMapSelfDraw;
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка установки обработчика рисования карты", exception);
					}
				}
			}
		}

		/// <summary>
		/// Stores the delegate on every call; the control events are subscribed once, on the first
		/// non-null delegate, and a later null silences all forwarding.
		/// </summary>
		public void SetMouseActionHandler(Func<IMapHandler, MouseActions, Point, bool> handler)
		{
			Interlocked.Exchange(ref _mouseActionHandler, handler);
			if (!_disposed && handler != null && Interlocked.CompareExchange(ref _mouseHandlerActivated, 1, 0) == 0)
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				if (cityGuideMap != null)
				{
					try
					{
						cityGuideMap.MouseDownEvent += CityGuideMapOnMouseDown;
						cityGuideMap.MouseUpEvent += CityGuideMapOnMouseUp;
						cityGuideMap.MouseMoveEvent += CityGuideMapOnMouseMove;
						cityGuideMap.DblClick += CityGuideMapOnMouseDblClick;
						cityGuideMap.ClickEvent += CityGuideMapOnMouseClick;
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка установки обработчика мыши", exception);
					}
				}
			}
		}

		/// <summary>
		/// These are fixed capability flags: one online map, routing supported, extended routing
		/// not supported.
		/// </summary>
		public MapType MapType { get { return MapType.OnLine; } }
		public bool SupportMultipleMaps { get { return false; } }
		public bool SupportRouting { get { return true; } }
		public bool SupportExtendedRouting { get { return false; } }

		/// <summary>
		/// Reads the cached flag without asking the control; MapReady is the member that queries
		/// the control again.
		/// </summary>
		public bool MapAttached { get { return !_disposed && _mapAttached == 1; } }
		public string DefaultMapPath
		{
			get
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				// Returns the MAPS folder under the application base directory, or an empty string
				// when the object is disposed or has no control.
				return !_disposed && cityGuideMap != null ? Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "MAPS") : string.Empty;
			}
		}

		/// <summary>
		/// Returns 0 when no map is attached or the control throws.
		/// </summary>
		public double CurScale
		{
			get
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				if (!_disposed && cityGuideMap != null && _mapAttached == 1)
				{
					try
					{
						return cityGuideMap.GetScale();
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка получения текущего масштаба", exception);
					}
				}
				return default(double);
			}
			set
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				if (!_disposed && cityGuideMap != null && _mapAttached == 1)
				{
					try
					{
						// Zooms around the centre of the last drawn area.
						cityGuideMap.SetScale(value, _lastWindowCenter.X, _lastWindowCenter.Y);
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка установки текущего масштаба", exception);
					}
				}
			}
		}

		/// <summary>
		/// Returns null when no map is attached, even if MakeRoute has stored a route.
		/// </summary>
		public MapHandler.IRoute LastRoute
		{
			get
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				if (!_disposed && cityGuideMap != null && _mapAttached == 1)
				{
					CityGuideRouteHandler lastRoute = null;
					Interlocked.Exchange(ref lastRoute, _lastRoute);
					return lastRoute;
				}
				return null;
			}
		}

		/// <summary>
		/// The geographic position under the centre of the last drawn area, returned in degrees.
		/// </summary>
		public GeoPoint GeoCenter
		{
			get
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				if (!_disposed && cityGuideMap != null && _mapAttached == 1)
				{
					try
					{
						// As in Dev2Geo, an untouched latitude or longitude yields ErrorGeoPoint.
						double lat = int.MinValue;
						double lon = int.MinValue;
						cityGuideMap.ScreenToGeo(_lastWindowCenter.X, _lastWindowCenter.Y, ref lat, ref lon);
						return lat == int.MinValue || lon == int.MinValue ? ErrorGeoPoint : new GeoPoint
						{
							Latitude = ConvertToDegree(lat),
							Longitude = ConvertToDegree(lon),
						};
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка получения текущего гео-центра", exception);
					}
				}
				return ErrorGeoPoint;
			}
			set
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				if (!_disposed && cityGuideMap != null && _mapAttached == 1)
				{
					try
					{
						// Takes degrees and converts them to radians for the control.
						cityGuideMap.CenterGeoPoint(ConvertToRad(value.Latitude), ConvertToRad(value.Longitude));
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка установки текущего гео-центра", exception);
					}
				}
			}
		}

		/// <summary>
		/// Returns null once the object is disposed; otherwise it returns the control itself, or
		/// null if construction failed.
		/// </summary>
		public Control MapControl
		{
			get
			{
				if (_disposed) return null;
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				return cityGuideMap;
			}
		}

		public Point ErrorPoint { get { return ErrorPointConst; } }
		public GeoPoint ErrorGeoPoint { get { return ErrorGeoPointConst; } }

		/// <summary>
		/// Queries the chart count and updates _mapAttached as a side effect, so calling it also
		/// changes what MapAttached and the other guarded members see.
		/// </summary>
		public bool MapReady
		{
			get
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);

				if (_disposed || cityGuideMap == null)
				{
					return false;
				}
				var nch = cityGuideMap.GetNumberOfCharts();
				Interlocked.Exchange(ref _mapAttached, nch > 0 ? 1 : 0);
				return !_disposed && _mapAttached == 1;
			}
		}

		public bool ControlReady
		{
			get
			{
				AxCityGuideControl cityGuideMap = null;
				Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
				return !_disposed && cityGuideMap != null;
			}
		}

		public bool SupportJams { get { return true; } }

		/// <summary>
		/// Succeeds only if InsertChart reports success and at least one chart is loaded
		/// afterwards. The active chart and the chart descriptions are refreshed either way, so the
		/// new chart becomes the active one.
		/// </summary>
		public bool AddMap(string path)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null)
			{
				try
				{
					var bResult = cityGuideMap.InsertChart(path);
					var nch = cityGuideMap.GetNumberOfCharts();
					Interlocked.Exchange(ref _mapAttached, nch > 0 ? 1 : 0);
					UpdateActiveChart();
					UpdateMapInfos();
					return bResult && _mapAttached == 1;
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка добавления новой карты", exception);
				}
			}
			return false;
		}

		/// <summary>
		/// After removal the active chart becomes whichever chart is now last, or none when the
		/// list is empty.
		/// </summary>
		public void RemoveMap(string mapName)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null)
			{
				try
				{
					cityGuideMap.RemoveChart(mapName);
					var nch = cityGuideMap.GetNumberOfCharts();
					Interlocked.Exchange(ref _mapAttached, nch > 0 ? 1 : 0);
					UpdateActiveChart();
					UpdateMapInfos();
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка выгрузки карты", exception);
				}
			}
		}

		/// <summary>
		/// Makes the last chart the active one; with three charts loaded it picks index 2. Each
		/// replaced COM reference is released, so the control's objects are not held longer than
		/// needed.
		/// </summary>
		private void UpdateActiveChart()
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null)
			{
				try
				{
					var nch = cityGuideMap.GetNumberOfCharts();
					if (nch > 0)
					{
						// Exchange returns the previous chart, and that old reference is the one
						// released here.
						var chart = Interlocked.Exchange(ref _activeChart, (IChart) cityGuideMap.GetChartInfo(nch - 1));
						if (chart != null)
						{
							Marshal.ReleaseComObject(chart);
						}
						// Reads the newly stored chart back, because the local variable now holds
						// the released old one.
						Interlocked.Exchange(ref chart, _activeChart);
						if (chart != null)
						{
							// Fetches the address interface of the new chart and releases the
							// previous one.
							var oldAdrInfo = Interlocked.Exchange(ref _activeChartAddressInfo, (IAddressInfo) chart.AddressInfo());
							if (oldAdrInfo != null)
							{
								Marshal.ReleaseComObject(oldAdrInfo);
							}
						}
						else
						{
							var oldAdrInfo = Interlocked.Exchange(ref _activeChartAddressInfo, null);
							if (oldAdrInfo != null)
							{
								Marshal.ReleaseComObject(oldAdrInfo);
							}
						}
					}
					else
					{
						// With no charts left, both references are cleared and released.
						var chart = Interlocked.Exchange(ref _activeChart, null);
						if (chart != null)
						{
							Marshal.ReleaseComObject(chart);
						}
						var oldAdrInfo = Interlocked.Exchange(ref _activeChartAddressInfo, null);
						if (oldAdrInfo != null)
						{
							Marshal.ReleaseComObject(oldAdrInfo);
						}
					}
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка установки активной карты", exception);
				}
			}
		}

		/// <summary>
		/// Rebuilds the chart list from the control. Charts for which GetChartInfo returns null are
		/// skipped.
		/// </summary>
		private void UpdateMapInfos()
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				var chList = new List<MapInfo>();
				try
				{
					var nch = cityGuideMap.GetNumberOfCharts();
					for (uint i = 0; i < nch; i++)
					{
						var ch = (IChart) cityGuideMap.GetChartInfo(i);
						if (ch != null)
						{
							// GetGeoArea fills these through ref parameters; a chart that writes
							// nothing keeps 0 on every side.
							double north = 0, west = 0, south = 0, east = 0;
							ch.GetGeoArea(ref north, ref west, ref south, ref east);
							var mapInfo = new MapInfo
							{
								Title = ch.Title,
								Description = ch.LocalTitle,
								ExtendedDescription = string.Format("Версия: {0}.{1}; последняя корректура: {2}", ch.Version, ch.SubVersion, ch.Update),
								Scale = ch.Scale,
								GeoArea = new GeoArea
								{
									N = north,
									S = south,
									W = west,
									E = east
								}
							};
							// If the control throws partway through, the charts already added are
							// kept and still published below.
							chList.Add(mapInfo);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка обновления информации о загруженных картах UpdateMapInfos()", ex);
				}
				// An empty list is stored as null, and GetMapInfos turns that into an empty array.
				if (chList.Count > 0)
				{
					Interlocked.Exchange(ref _mapInfos, chList.ToArray());
				}
				else
				{
					Interlocked.Exchange(ref _mapInfos, null);
				}
			}
			else
			{
				Interlocked.Exchange(ref _mapInfos, null);
			}
		}

		/// <summary>
		/// Never returns null; it returns an empty array when disposed, detached or not yet
		/// described.
		/// </summary>
		public MapInfo[] GetMapInfos()
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			MapInfo[] mapInfos = null;
			Interlocked.Exchange(ref mapInfos, _mapInfos);
			return !_disposed && cityGuideMap != null && _mapAttached == 1 && mapInfos != null ? mapInfos : new MapInfo[] {};
		}

		/// <summary>
		/// One name is loaded directly. With several names separated by semicolons, the first is a
		/// directory and the rest are files inside it: "dir;a;b" loads dir\a and dir\b.
		/// </summary>
		public void SetMapName(string mapName)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && !string.IsNullOrEmpty(mapName))
			{
				try
				{
					var mapNames = mapName.Split(";".ToCharArray());
					// Split always returns at least one element, so this branch covers a string
					// with no semicolons.
					if (mapNames.Length <= 1)
					{
						AddMap(mapName.Trim());
					}
					else
					{
						// The condition always holds in this branch. The first entry serves only
						// as the directory; a leading empty entry, as in ";x", makes Path.Combine
						// return x unchanged.
						var dir = mapNames.Length > 1 ? mapNames[0].Trim() : string.Empty;
						for (var i = 1; i < mapNames.Length; i++)
						{
							AddMap(Path.Combine(dir, mapNames[i].Trim()));
						}
					}
					// AddMap has already refreshed this state after each file; it is repeated once
					// for the whole list.
					var nch = cityGuideMap.GetNumberOfCharts();
					Interlocked.Exchange(ref _mapAttached, nch > 0 ? 1 : 0);
					UpdateMapInfos();
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка установки карт SetMapName()", exception);
				}
			}
		}

		/// <summary>
		/// Configures the control and obtains its COM interfaces. It returns true even when the
		/// button mapping or the jams interface failed, because those steps have their own try
		/// blocks.
		/// </summary>
		public bool InitControl()
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null)
			{
				try
				{
					cityGuideMap.EnableMouseWheel(true);
					cityGuideMap.EnableLazyRedraw(false);
					cityGuideMap.EnableDoubleBufferRedraw(true);
					try
					{
						cityGuideMap.SetMouseButtonAction(1, 1);
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка настройка действия кнопки мыши", ex);
					}
					// These interface references are kept until Dispose releases them.
					var contextSettings = (IContextSettings) cityGuideMap.GetContextSettings();
					Interlocked.Exchange(ref _iContextSettings, contextSettings);
					var route = (CityGuidePlugInLib.IRoute) cityGuideMap.GetIRoute();
					Interlocked.Exchange(ref Route, route);
					try
					{
						var jams = (IJams) cityGuideMap.GetIJams();
						Interlocked.Exchange(ref _iJams, jams);
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка инициализации интерфейса пробок", ex);
					}
					var converter = (ICoordinateConverter) cityGuideMap.GetCoordinateConverter();
					Interlocked.Exchange(ref _iCoordinateConverter, converter);
					// Default display settings: jams shown in the Down mode and one-way streets
					// hidden.
					if (contextSettings != null)
					{
						contextSettings.ShowJamsMode = (int) JamsDrawMode.Down;
						contextSettings.ShowOneWay = 0;
					}
					// CompareExchange creates a timer only when none exists yet.
					Interlocked.CompareExchange(ref _autoRefreshTimer, new Timer(), null);
					var autoRefreshTimer = default(Timer);
					Interlocked.Exchange(ref autoRefreshTimer, _autoRefreshTimer);
					if (autoRefreshTimer != null)
					{
					    // With the control as its SynchronizingObject, the Elapsed handler runs on
					    // the control's UI thread rather than on a thread-pool thread.
					    autoRefreshTimer.SynchronizingObject =cityGuideMap;
                        // Acts as a one-shot: it stops the timer before refreshing, and only the
                        // next self-draw starts it again.
                        autoRefreshTimer.Elapsed +=(object sender, System.Timers.ElapsedEventArgs args)  => 
						{
							if(_disposed) return;
							var autoRefreshTimerLast = default(Timer);
							Interlocked.Exchange(ref autoRefreshTimerLast, _autoRefreshTimer);
							if (autoRefreshTimerLast != null)
							{
								autoRefreshTimerLast.Stop();
							}
                            Refresh();
                        };
						autoRefreshTimer.Interval = AutoRefreshInterval;
					}
					return true;
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка инициализации контрола InitControl()", exception);
				}
			}
			return false;
		}

		/// <summary>
		/// Returns ErrorPoint when no map is attached, when the control throws, or when it leaves
		/// either output at its preloaded int.MinValue. The (int) cast truncates, so 12.9 becomes
		/// 12.
		/// </summary>
		public Point Geo2Dev(GeoPoint geo)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					double scrX = int.MinValue;
					double scrY = int.MinValue;
					cityGuideMap.GeoToScreen(ConvertToRad(geo.Latitude), ConvertToRad(geo.Longitude), ref scrX, ref scrY);
					return scrX == int.MinValue || scrY == int.MinValue ? ErrorPoint : new Point((int) scrX, (int) scrY);
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка преобразования географических координат в экранные", exception);
				}
			}
			return ErrorPoint;
		}

		/// <summary>
		/// Reads the coordinates by casting the PreCalcGeoPoint to MapLibrary.GeoPoint, then uses
		/// the same sentinel check as the other overloads.
		/// </summary>
		public Point Geo2Dev(MapLibrary.PreCalcGeoPoint geo)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					double scrX = int.MinValue;
					double scrY = int.MinValue;
					cityGuideMap.GeoToScreen(((MapLibrary.GeoPoint) geo).Latitude, ((MapLibrary.GeoPoint) geo).Longitude, ref scrX, ref scrY);
					return scrX == int.MinValue || scrY == int.MinValue ? ErrorPoint : new Point((int) scrX, (int) scrY);
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка преобразования географических координат в экранные", exception);
				}
			}
			return ErrorPoint;
		}

		public Point Geo2Dev(double latitude, double longitude)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					double scrX = int.MinValue;
					double scrY = int.MinValue;
					cityGuideMap.GeoToScreen(ConvertToRad(latitude), ConvertToRad(longitude), ref scrX, ref scrY);
					return scrX == int.MinValue || scrY == int.MinValue ? ErrorPoint : new Point((int) scrX, (int) scrY);
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка преобразования географических координат в экранные", exception);
				}
			}
			return ErrorPoint;
		}

		/// <summary>
		/// Converts the control's radian output to degrees. An output still at int.MinValue yields
		/// ErrorGeoPoint.
		/// </summary>
		public GeoPoint Dev2Geo(int x, int y)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					double lat = int.MinValue;
					double lon = int.MinValue;
					cityGuideMap.ScreenToGeo(x, y, ref lat, ref lon);
					return lat == int.MinValue || lon == int.MinValue ? ErrorGeoPoint : new GeoPoint
					{
						Latitude = ConvertToDegree(lat),
						Longitude = ConvertToDegree(lon),
					};
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка преобразования экранных координат в географические", exception);
				}
			}
			return ErrorGeoPoint;
		}

		/// <summary>
		/// This is a lazy iterator: nothing runs, and no control snapshot is taken, until the
		/// caller enumerates it. When disposed, detached or given null, it yields an empty
		/// sequence.
		/// </summary>
		public IEnumerable<Point> Geo2DevArray(IEnumerable<GeoPoint> geoCoords)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1 && geoCoords != null)
			{
				var coordConverter = default(ICoordinateConverter);
				Interlocked.Exchange(ref coordConverter, _iCoordinateConverter);
				if (coordConverter != null)
				{
					Array pointArray;
					try
					{
						// The input is enumerated twice, once to count and once to fill, so it
						// must give the same items both times.
						var count = geoCoords.Count();
						// The control takes one flat array of interleaved pairs in radians: two
						// points become [lat0, lon0, lat1, lon1].
						var coords = new double[2 * count];
						var index = 0;
						foreach (var geo in geoCoords)
						{
							coords.SetValue(ConvertToRad(geo.Latitude), index);
							coords.SetValue(ConvertToRad(geo.Longitude), index + 1);
							index += 2;
						}
						pointArray = (Array)coordConverter.GeoToScreenArray(coords);
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка преобразования массива экранных координат в географические", exception);
						// C# does not allow yield return inside a try block that has a catch
						// clause, so the conversion finishes here and the yielding happens after
						// it. A failure ends the sequence empty.
						yield break;
					}
					// The result is read in pairs as x, y. Convert.ToInt32 rounds to the nearest
					// integer, whereas the single-point fallback truncates, so the two paths can
					// differ by one pixel.
					if (pointArray != null)
						for (var i = 0; i < pointArray.Length; i += 2)
							yield return new Point(Convert.ToInt32(pointArray.GetValue(i)), Convert.ToInt32(pointArray.GetValue(i + 1)));
				}
				else
				{
					// Without a converter, each point goes through Geo2Dev, and failed points come
					// back as ErrorPoint.
					foreach (var geo in geoCoords)
					{
						yield return Geo2Dev(geo);
					}
				}
			}
		}

		/// <summary>
		/// Lazy, like Geo2DevArray. Screen pixels are sent as interleaved x, y doubles and come
		/// back as radian pairs, which are converted to degrees.
		/// </summary>
		public IEnumerable<GeoPoint> Dev2GeoArray(IEnumerable<Point> screenCoords)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1 && screenCoords != null)
			{
				var coordConverter = default(ICoordinateConverter);
				Interlocked.Exchange(ref coordConverter, _iCoordinateConverter);
				if (coordConverter != null)
				{
					Array coordArray;
					try
					{
						var count = screenCoords.Count();
						var coords = new double[2 * count];
						var index = 0;
						foreach (var screen in screenCoords)
						{
							coords.SetValue(screen.X, index);
							coords.SetValue(screen.Y, index + 1);
							index += 2;
						}
						coordArray = (Array) coordConverter.ScreenToGeoArray(coords);
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка преобразования массива географических координат в экранные", exception);
						yield break;
					}
					// The (double) unboxing cast requires every element the converter returns to
					// be a double.
					if (coordArray != null)
						for (var i = 0; i < coordArray.Length; i += 2)
							yield return new GeoPoint
							{
								Latitude = ConvertToDegree((double) coordArray.GetValue(i)),
								Longitude = ConvertToDegree((double) coordArray.GetValue(i + 1)),
							};
				}
				else
				{
					foreach (var screen in screenCoords)
					{
						yield return Dev2Geo(screen);
					}
				}
			}
		}

		/// <summary>
		/// Same flow as the GeoPoint overload; the fallback passes the message coordinates to the
		/// latitude and longitude overload of Geo2Dev.
		/// </summary>
		public IEnumerable<Point> Geo2DevArray(IEnumerable<MessageGeoCoords> geoCoords)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1 && geoCoords != null)
			{
				var coordConverter = default(ICoordinateConverter);
				Interlocked.Exchange(ref coordConverter, _iCoordinateConverter);
				if (coordConverter != null)
				{
					Array pointArray;
					try
					{
						var count = geoCoords.Count();
						var coords = new double[2 * count];
						var index = 0;
						foreach (var geo in geoCoords)
						{
							coords.SetValue(ConvertToRad(geo.Latitude), index);
							coords.SetValue(ConvertToRad(geo.Longitude), index + 1);
							index += 2;
						}
						pointArray = (Array)coordConverter.GeoToScreenArray(coords);
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка преобразования массива экранных координат в географические", exception);
						yield break;
					}
					if (pointArray != null)
						for (var i = 0; i < pointArray.Length; i += 2)
							yield return new Point(Convert.ToInt32(pointArray.GetValue(i)), Convert.ToInt32(pointArray.GetValue(i + 1)));
				}
				else
				{
					foreach (var geo in geoCoords)
					{
						yield return Geo2Dev(geo.Latitude, geo.Longitude);
					}
				}
			}
		}

		/// <summary>
		/// Same flow again, for stored message coordinates.
		/// </summary>
		public IEnumerable<Point> Geo2DevArray(IEnumerable<MessageGeoCoordsStorage> geoCoords)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1 && geoCoords != null)
			{
				var coordConverter = default(ICoordinateConverter);
				Interlocked.Exchange(ref coordConverter, _iCoordinateConverter);
				if (coordConverter != null)
				{
					Array pointArray;
					try
					{
						var count = geoCoords.Count();
						var coords = new double[2 * count];
						var index = 0;
						foreach (var geo in geoCoords)
						{
							coords.SetValue(ConvertToRad(geo.Latitude), index);
							coords.SetValue(ConvertToRad(geo.Longitude), index + 1);
							index += 2;
						}
						pointArray = (Array)coordConverter.GeoToScreenArray(coords);
					}
					catch (Exception exception)
					{
						Logger.ErrorException("Ошибка преобразования массива экранных координат в географические", exception);
						yield break;
					}
					if (pointArray != null)
						for (var i = 0; i < pointArray.Length; i += 2)
							yield return new Point(Convert.ToInt32(pointArray.GetValue(i)), Convert.ToInt32(pointArray.GetValue(i + 1)));
				}
				else
				{
					foreach (var geo in geoCoords)
					{
						yield return Geo2Dev(geo.Latitude, geo.Longitude);
					}
				}
			}
		}

		/// <summary>
		/// Same as Dev2Geo(int, int), taking its coordinates from a Point.
		/// </summary>
		public GeoPoint Dev2Geo(Point point)
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					double lat = int.MinValue;
					double lon = int.MinValue;
					cityGuideMap.ScreenToGeo(point.X, point.Y, ref lat, ref lon);
					return lat == int.MinValue || lon == int.MinValue ? ErrorGeoPoint : new GeoPoint
					{
						Latitude = ConvertToDegree(lat),
						Longitude = ConvertToDegree(lon),
					};
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка преобразования экранных координат в географические", exception);
				}
			}
			return ErrorGeoPoint;
		}

		/// <summary>
		/// Applies the chart's own overview to the active chart only; it does nothing when no chart
		/// is active.
		/// </summary>
		public void Overview()
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				var chart = default(IChart);
				Interlocked.Exchange(ref chart, _activeChart);
				try
				{
					if (chart != null)
					{
						chart.Overview();
					}
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка Overview()", exception);
				}
			}
		}

		/// <summary>
		/// Also called by the auto-refresh timer on the control's thread.
		/// </summary>
		public void Refresh()
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					cityGuideMap.Refresh();
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка Refresh()", exception);
				}
			}
		}

		/// <summary>
		/// Goes through the CurScale getter and setter, so a scale of 10000 becomes 5000, zoomed
		/// around the last drawn centre.
		/// </summary>
		public void ZoomIn()
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					CurScale /= 2;
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка ZoomIn()", exception);
				}
			}
		}

		/// <summary>
		/// Doubles the scale, so 10000 becomes 20000, about the same pivot.
		/// </summary>
		public void ZoomOut()
		{
			AxCityGuideControl cityGuideMap = null;
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					CurScale *= 2;
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка ZoomOut()", exception);
				}
			}
		}

		/// <summary>
		/// Has no effect before InitControl has created the timer; the next self-draw starts the
		/// timer again.
		/// </summary>
		public void SuspendAutoUpdate()
		{
			Timer autoUpdateTimer = null;
			Interlocked.Exchange(ref autoUpdateTimer, _autoRefreshTimer);
			if (!_disposed && autoUpdateTimer != null)
			{
				autoUpdateTimer.Stop();
			}
		}

		/// <summary>
		/// Starting the timer schedules one refresh after AutoRefreshInterval.
		/// </summary>
		public void ResumeAutoUpdate()
		{
			Timer autoUpdateTimer = null;
			Interlocked.Exchange(ref autoUpdateTimer, _autoRefreshTimer);
			if (!_disposed && autoUpdateTimer != null)
			{
				autoUpdateTimer.Start();
			}
		}

		/// <summary>
		/// Builds the route even when no map is attached and replaces any earlier last route.
		/// </summary>
		public MapHandler.IRoute MakeRoute(GeoPoint from,
			GeoPoint to,
			RouteType routeType)
		{
			var route = new CityGuideRouteHandler(this, from, to, routeType);
			Interlocked.Exchange(ref _lastRoute, route);
			return route;
		}

		/// <summary>
		/// Returns null, which matches SupportExtendedRouting being false.
		/// </summary>
		public IExtendedRoute MakeExtendedRoute(GeoPoint from,
			GeoPoint to,
			RouteType routeType)
		{
			return null;
		}

		/// <summary>
		/// Returns the title of the object the control finds at the point, or an empty string when
		/// nothing is found or the call fails.
		/// </summary>
		public string FindNearestAddress(GeoPoint geo)
		{
			var cityGuideMap = default(AxCityGuideControl);
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				try
				{
					var geoQueryInfo = (IGeoQueryInfo) cityGuideMap.GeoQuery(ConvertToRad(geo.Latitude), ConvertToRad(geo.Longitude));
					if (geoQueryInfo != null)
					{
						return geoQueryInfo.GetTitle();
					}
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка FindNearestAddress()", exception);
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Returns ErrorGeoPoint when the address is empty, no chart is active or the address is
		/// not found.
		/// </summary>
		public GeoPoint LookForAddress(string address)
		{
			var cityGuideMap = default(AxCityGuideControl);
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1 &&
				!string.IsNullOrEmpty(address))
			{
				var addressInfo = default(IAddressInfo);
				Interlocked.Exchange(ref addressInfo, _activeChartAddressInfo);
				try
				{
					// The search covers the active chart, the last one loaded.
					double latitude = 0, longitude = 0;
					if (addressInfo != null && addressInfo.FindAddress(address, ref latitude, ref longitude))
					{
						return new GeoPoint { Latitude = latitude, Longitude = longitude };
					}
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка LookForAddress()", exception);
				}
			}
			return ErrorGeoPoint;
		}

		/// <summary>
		/// Ignored until InitControl has obtained the context settings; the enum value is passed to
		/// the control as an int.
		/// </summary>
		public void SetJamsDrawMode(JamsDrawMode jamsDrawMode)
		{
			var cityGuideMap = default(AxCityGuideControl);
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				IContextSettings contextSettings = null;
				Interlocked.Exchange(ref contextSettings, _iContextSettings);
				try
				{
					if (contextSettings != null)
					{
						contextSettings.ShowJamsMode = (int) jamsDrawMode;
					}
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка SetJamsDrawMode()", exception);
				}
			}
		}

		/// <summary>
		/// The control takes 1 or 0 rather than a bool.
		/// </summary>
		public void SetOneWayDrawMode(bool showOneWay)
		{
			var cityGuideMap = default(AxCityGuideControl);
			Interlocked.Exchange(ref cityGuideMap, _cityGuideMap);
			if (!_disposed && cityGuideMap != null && _mapAttached == 1)
			{
				IContextSettings contextSettings = null;
				Interlocked.Exchange(ref contextSettings, _iContextSettings);
				try
				{
					if (contextSettings != null)
					{
						contextSettings.ShowOneWay = showOneWay ? 1 : 0;
					}
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка SetOneWayDrawMode()", exception);
				}
			}
		}

		/// <summary>
		/// Clears everything, then suppresses finalization.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The managed part clears the delegates and the cached data and stops the timer; the COM
		/// interfaces and the control are then released. If anything throws, _disposed stays false,
		/// so a later call retries and skips any field that is already null.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				try
				{
					if (disposing)
					{
						Interlocked.Exchange(ref _selfDrawHandler, null);
						Interlocked.Exchange(ref _mouseActionHandler, null);
						Interlocked.Exchange(ref _selfDrawActivated, 0);
						Interlocked.Exchange(ref _mouseHandlerActivated, 0);
						Interlocked.Exchange(ref _lastRoute, null);
						Interlocked.Exchange(ref _mapInfos, null);
						// Taking the timer out of the field first means self-draw and the timer's
						// own handler see null and leave it alone.
						var autoRefreshTimer = Interlocked.Exchange(ref _autoRefreshTimer, null);
						if (autoRefreshTimer != null)
						{
							autoRefreshTimer.Stop();
							autoRefreshTimer.Dispose();
						}
					}
					// Each COM reference is swapped out before it is released, so no other member
					// can pick up a released object from the field.
					var chart = Interlocked.Exchange(ref _activeChart, null);
					if (chart != null)
					{
						Marshal.ReleaseComObject(chart);
					}
					var adrInfo = Interlocked.Exchange(ref _activeChartAddressInfo, null);
					if (adrInfo != null)
					{
						Marshal.ReleaseComObject(adrInfo);
					}
					var contextSettings = Interlocked.Exchange(ref _iContextSettings, null);
					if (contextSettings != null)
					{
						Marshal.ReleaseComObject(contextSettings);
					}
					var jams = Interlocked.Exchange(ref _iJams, null);
					if (jams != null)
					{
						Marshal.ReleaseComObject(jams);
					}
					var route = Interlocked.Exchange(ref Route, null);
					if (route != null)
					{
						Marshal.ReleaseComObject(route);
					}
					var converter = Interlocked.Exchange(ref _iCoordinateConverter, null);
					if (converter != null)
					{
						Marshal.ReleaseComObject(converter);
					}
					// The control is disposed after the interfaces obtained from it have been
					// released.
					var map = Interlocked.Exchange(ref _cityGuideMap, null);
					if (map != null)
					{
						map.Dispose();
					}
					Interlocked.Exchange(ref _mapAttached, 0);
					// Set last, so that every guarded member treats the object as disposed only
					// after all the releases have succeeded.
					_disposed = true;
				}
				catch (Exception exception)
				{
					Logger.ErrorException("Ошибка завершения работы с контролом", exception);
				}
			}
		}

		/// <summary>
		/// For example, 90 degrees becomes π/2, about 1.5708 radians.
		/// </summary>
		private static double ConvertToRad(double degree)
		{
			return degree*DegreeToRadianCoeff;
		}

		/// <summary>
		/// For example, π radians becomes 180 degrees.
		/// </summary>
		private static double ConvertToDegree(double radian)
		{
			return radian*RadianToDegreeCoeff;
		}
	}
}
