using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Timers;

using AxGWXLib;
using GWXLib;
using MapHandler;
using MapLibrary;
using Messages;
using MessageCache;

using GeoPoint = MapHandler.GeoPoint;
using Timer = System.Timers.Timer;

namespace IngitMapHandler
{
	/// <summary>
	/// Обертка интерфейса IMapHandler для InGit MapControl 2.0.25.
	/// </summary>
	public sealed class IngitMapHandler : IMapHandler
	{
		private Action<IMapHandler, Graphics, Rectangle> _selfDrawHandler;
		private Func<IMapHandler, MouseActions, Point, bool> _mouseActionHandler;

		private AxGWControl _gwxMap;
		private int _selfDrawActivated;
		private int _mouseHandlerActivated;
		private int _mapAttached;
		private int _ingitAddressFail;

		private bool _disposed;
		private IngitRouteHandler _lastRoute;
		private MapInfo[] _mapInfos;
		private Timer _autoRefreshTimer;

		private const int AutoRefreshInterval = 5000;

		/// <summary>
		/// Контрол карты.
		/// </summary>
		internal AxGWControl GwxMap
		{
			get
			{
				var result = default(AxGWControl);
				// Interlocked.Exchange on a local copies the current field value into that local.
				// The field itself is not changed. The result is a single snapshot, so the null
				// check and the later use see the same reference even if Dispose clears the field
				// in between. Every member below follows this pattern.
				Interlocked.Exchange(ref result, _gwxMap);
				return result;
			}
		}

		/// <summary>
		/// Логгер сообщений. Открывается по требованию через Core.NLoggerWrapper.GetLogger().
		/// </summary>
		private static NLog.Logger _logger;

		/// <summary>
		/// Логгер сообщений. Открывается по требованию через Core.NLoggerWrapper.GetLogger().
		/// </summary>
		private static NLog.Logger Logger
		{
			get
			{
				// The logger is created lazily. GetLogger receives the field by ref and fills it
				// in, so later reads take the cached instance.
				return _logger ?? Core.NLoggerWrapper.GetLogger<IngitMapHandler>(ref _logger);
			}
		}

		/// <summary>
		/// Конструктор.
		/// </summary>
		public IngitMapHandler()
		{
			try
			{
				var newGwxMap = new AxGWControl();
				// The constructor never throws. If the control cannot be created, the field stays
				// null and every member then returns its "not ready" value (false, ErrorPoint,
				// ErrorGeoPoint, an empty string or array, or null).
				Interlocked.Exchange(ref _gwxMap, newGwxMap);
			}
			catch (Exception ex)
			{
				Logger.ErrorException("Ошибка инициализации карты", ex);
				Interlocked.Exchange(ref _gwxMap, null);
			}
		}

		#region event (de)serializers

		private void GwxMapSelfDraw(object sender, _IGWControlEvents_SelfDrawEvent e)
		{
			var selfDrawHandler = default(Action<IMapHandler, Graphics, Rectangle>);
			Interlocked.Exchange(ref selfDrawHandler, _selfDrawHandler);

			var autoRefreshTimer = default(Timer);
			Interlocked.Exchange(ref autoRefreshTimer, _autoRefreshTimer);

			// While drawing runs, the auto-refresh timer is held stopped and then restarted
			// afterwards. Because of this, the single automatic Refresh fires AutoRefreshInterval
			// after the latest draw, not in the middle of one.
			try
			{
				// Останавливаем таймер автообновления карты
				if (!_disposed && autoRefreshTimer != null)
				{
					autoRefreshTimer.Stop();
				}

				if (!_disposed && selfDrawHandler != null)
				{
					try
					{
						// The graphics object wraps the device context supplied by the control.
						// Disposing it releases only the wrapper; the context still belongs to the
						// control.
						using (var graphics = Graphics.FromHdc(new IntPtr(e.hDC)))
						{
							// The control's edges are inclusive, which is why 1 is added. For
							// example, left 10 and right 19 give a width of 10.
							selfDrawHandler(this, graphics, new Rectangle(e.left, e.top, e.right - e.left + 1, e.bottom - e.top + 1));
						}
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка вызова обработчика рисования карты", ex);
					}
				}

				// Запускаем таймер автообновления карты
				Interlocked.Exchange(ref autoRefreshTimer, _autoRefreshTimer);
				if (!_disposed && autoRefreshTimer != null)
				{
					autoRefreshTimer.Start();
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorException("Ошибка вызова обработчика рисования карты", ex);
			}
		}

		private void GwxMapOnMouseAction(object sender, _IGWControlEvents_MouseActionEvent e)
		{
			var mouseActionHandler = default(Func<IMapHandler, MouseActions, Point, bool>);
			Interlocked.Exchange(ref mouseActionHandler, _mouseActionHandler);

			if (!_disposed && mouseActionHandler != null)
			{
				try
				{
					bool result = mouseActionHandler(this, e.action, new Point(e.x, e.y));
					// Setting bHandled to 1 tells the control that the action was consumed. If the
					// handler throws, bHandled keeps whatever value the control gave it.
					e.bHandled = result ? 1 : 0;
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка вызова обработчика событий от мыши", ex);
				}
			}
		}

		#endregion

		#region IMapHandler

		/// <summary>
		/// Установить обработчик для обработки событий отрисовки.
		/// </summary>
		/// <param name="handler">
		/// Делегат метода, который будет выполнятьтся при необходимости перерисовки карты.
		/// Принимает параметры: контрол IMapHandler, графический контекст и область перерисовки.
		/// </param>
		public void SetSelfDrawHandler(Action<IMapHandler, Graphics, Rectangle> handler)
		{
			// The handler may be replaced on any call, but the control event is subscribed only on
			// the first non-null handler. Passing null later keeps the subscription; draw events
			// are then skipped because the handler is null.
			Interlocked.Exchange(ref _selfDrawHandler, handler);

			// Активируем селфдроу только один раз
			if (!_disposed && handler != null && Interlocked.CompareExchange(ref _selfDrawActivated, 1, 0) == 0)
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);
				if (gwxMap != null)
				{
					try
					{
						gwxMap.SelfDraw += GwxMapSelfDraw;
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка установки обработчика рисования карты", ex);
					}
				}
			}
		}

		/// <summary>
		/// Установить обработчик событий о действиях пользователя.
		/// </summary>
		/// <param name="handler">Делегат функции, которая будет выполнятьтся при возникновении
		/// какого-либо действия пользователя. Принимает параметры: контрол IMapHandler, тип
		/// действия и координаты. Функция должна возвращать true, если действие было обработано и
		/// дальнейшая обработка не требуется.</param>
		public void SetMouseActionHandler(Func<IMapHandler, MouseActions, Point, bool> handler)
		{
			// This follows the same rule as the draw handler: the handler is replaceable, the
			// subscription happens once, and a null handler turns event handling into a no-op.
			Interlocked.Exchange(ref _mouseActionHandler, handler);

			// Активируем MouseAction только один раз
			if (!_disposed && handler != null && Interlocked.CompareExchange(ref _mouseHandlerActivated, 1, 0) == 0)
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);
				if (gwxMap != null)
				{
					try
					{
						gwxMap.MouseAction += GwxMapOnMouseAction;
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка установки обработчика мыши", ex);
					}
				}
			}
		}

		/// <summary>
		/// Добавление новой карты.
		/// </summary>
		/// <param name="path">Полный путь к файлу карты.</param>
		/// <returns>Результат операции.</returns>
		public bool AddMap(string path)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null)
			{
				try
				{
					// The second argument is passed as an empty string. The return code is
					// converted to true only for ERR_OK.
					var result = gwxMap.AddMap(path, string.Empty);
					// The cached attach flag is refreshed from the control after every map change.
					// Most members only work while it is 1.
					Interlocked.Exchange(ref _mapAttached, gwxMap.MapAttached);
					UpdateMapInfos();
					return result == GWX_Errors.ERR_OK;
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка добавления новой карты", ex);
				}
			}

			return false;
		}

		/// <summary>
		/// Удаление (выгрузка) карты.
		/// </summary>
		/// <param name="mapName">Полное имя выгружаемой карты.</param>
		public void RemoveMap(string mapName)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null)
			{
				try
				{
					gwxMap.RemoveMap(mapName);
					Interlocked.Exchange(ref _mapAttached, gwxMap.MapAttached);
					UpdateMapInfos();
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка выгрузки карты", ex);
				}
			}
		}

		/// <summary>
		/// Обновляет информацию о подгруженных картах.
		/// </summary>
		private void UpdateMapInfos()
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			// The cached list is rebuilt only while a map is attached. Otherwise it is cleared to
			// null.
			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				var newMapInfos = new List<MapInfo>();
				try
				{
					var mapTable = gwxMap.LoadedMaps as IGWTable;
					if (mapTable != null)
					{
						// The loop is do/while, so the first row is read before any end check.
						// MoveNext returns -1 past the last row.
						mapTable.MoveFirst();
						do
						{
							// The getValue column indexes are fixed. Scale comes from column 2,
							// and the N, W, S, E bounds from columns 6 to 9.
							var newMapInfo = new MapInfo
							{
								Title = (string)mapTable.getValue(0),
								Description = (string)mapTable.getValue(1),
								ExtendedDescription = (string)mapTable.getValue(3),
								Scale = (int)mapTable.getValue(2),
								GeoArea = new GeoArea
								{
									N = (double)mapTable.getValue(6),
									S = (double)mapTable.getValue(8),
									W = (double)mapTable.getValue(7),
									E = (double)mapTable.getValue(9)
								}
							};
							newMapInfos.Add(newMapInfo);

						} while (mapTable.MoveNext() != -1);
					}
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка обновления информации о загруженных картах UpdateMapInfos()", ex);
				}

				// If reading fails partway through, the rows collected so far are still published.
				// Only an empty result clears the cache.
				if (newMapInfos.Count > 0)
				{
					Interlocked.Exchange(ref _mapInfos, newMapInfos.ToArray());
					return;
				}
			}

			Interlocked.Exchange(ref _mapInfos, null);
		}

		/// <summary>
		/// Метод возвращает массив описаний карт. Все карты, переданные на отрисовку. Пустой массив,
		/// если на отрисоват нет карт.
		/// </summary>
		/// <returns>Метод возвращает массив описаний карт. Все карты, переданные на отрисовку. Пустой
		/// массив, если на отрисоват нет карт.</returns>
		public MapInfo[] GetMapInfos()
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			var mapInfos = default(MapInfo[]);
			Interlocked.Exchange(ref mapInfos, _mapInfos);

			if (!_disposed && gwxMap != null && _mapAttached == 1 && mapInfos != null)
			{
				// This returns the cached array itself, so every caller shares the same instance.
				return mapInfos;
			}

			// If nothing is loaded or the instance is disposed, the result is a new empty array,
			// never null.
			return new MapInfo[0];
		}

		/// <summary>
		/// Установка карты по названию.
		/// </summary>
		/// <param name="mapName">Устанавливаемая карта.</param>
		public void SetMapName(string mapName)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && !string.IsNullOrEmpty(mapName))
			{
				try
				{
					// The name is trimmed before it is assigned. Null or empty names are ignored
					// without logging.
					gwxMap.MapName = mapName.Trim();
					Interlocked.Exchange(ref _mapAttached, gwxMap.MapAttached);
					UpdateMapInfos();
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка установки карт SetMapName()", ex);
				}
			}
		}

		/// <summary>
		/// Инициализация параметров контрола.
		/// </summary>
		/// <returns>Метод возвращает true, при успешной инициализации.</returns>
		public bool InitControl()
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null)
			{
				try
				{
					gwxMap.ClientEdge = 1;
					gwxMap.CoordGrid = 0;
					gwxMap.CurAngle = 1;
					gwxMap.CurScale = 1;
					gwxMap.InfoTooltip = 1;
					gwxMap.mouseLeftType = GWX_MouseType.MOUSE_MOVE;
					gwxMap.mouseRightType = GWX_MouseType.MOUSE_ZOOM;
					gwxMap.Projection = GWX_ProjectionType.PRJ_MERCATOR;
					gwxMap.QuickRedraw = 1;
					gwxMap.ScrollBars = 1;
					gwxMap.SmoothDrawing = 0;

					// Таймер перерисовки карт  (нужен для того, чтобы отображались маршруты, загруженные
					// в карту спустя секунду или две после загрузки карт)
					Interlocked.CompareExchange(ref _autoRefreshTimer, new Timer(), null);
					var autoRefreshTimer = default(Timer);
					Interlocked.Exchange(ref autoRefreshTimer, _autoRefreshTimer);
					if (autoRefreshTimer != null)
					{
						// SynchronizingObject makes Elapsed run on the control's UI thread, which
						// Refresh on the control needs.
						autoRefreshTimer.SynchronizingObject = gwxMap;
						autoRefreshTimer.Elapsed += delegate
						{
							if (_disposed)
							{
								return;
							}

							// Т.к. нам нужно запустить таймер только один раз, то сначала останавливаем его
							var timer = default(Timer);
							Interlocked.Exchange(ref timer, _autoRefreshTimer);
							if (timer != null)
							{
								timer.Stop();
							}
							Refresh();
						};
						// The timer is not started here. It starts after a draw or on
						// ResumeAutoUpdate.
						autoRefreshTimer.Interval = AutoRefreshInterval;
					}
					// True means the properties and the timer were set up. It does not mean a map
					// is attached.
					return true;
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка инициализации контрола InitControl()", ex);
				}
			}

			return false;
		}


		/// <summary>
		/// Преобразование географических координат в экранные.
		/// </summary>
		/// <param name="geo">Географические координаты.</param>
		/// <returns>Экранные координаты.</returns>
		public Point Geo2Dev(GeoPoint geo)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					int x, y;
					gwxMap.Geo2Dev(geo.Latitude, geo.Longitude, out x, out y);
					return new Point(x, y);
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка преобразования географических координат в экранные", ex);
				}
			}

			// ErrorPoint is returned both when the map is not ready and when conversion fails, so
			// callers must compare the result against it.
			return ErrorPoint;
		}

		/// <summary>
		/// Преобразование географических координат в экранные.
		/// </summary>
		/// <param name="geo">Географические координаты.</param>
		/// <returns>Экранные координаты.</returns>
		public Point Geo2Dev(PreCalcGeoPoint geo)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					int x, y;
					gwxMap.Geo2Dev(geo.LatitudeDegree, geo.LongitudeDegree, out x, out y);
					return new Point(x, y);
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка преобразования географических координат в экранные", ex);
				}
			}

			return ErrorPoint;
		}

		/// <summary>
		/// Преобразование географических координат в экранные.
		/// </summary>
		/// <param name="latitude">Широта.</param>
		/// <param name="longitude">Долгота.</param>
		/// <returns>Экранные координаты.</returns>
		public Point Geo2Dev(double latitude, double longitude)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					int x, y;
					gwxMap.Geo2Dev(latitude, longitude, out x, out y);
					return new Point(x, y);
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка преобразования географических координат в экранные", ex);
				}
			}

			return ErrorPoint;
		}

		/// <summary>
		/// Преобразование экранных координат в географические.
		/// </summary>
		/// <param name="x">Координата X, пиксели.</param>
		/// <param name="y">Координата Y, пиксели.</param>
		/// <returns>Географические координаты.</returns>
		public GeoPoint Dev2Geo(int x, int y)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					double latitude, longitude;
					gwxMap.Dev2Geo(x, y, out latitude, out longitude);
					return new GeoPoint { Latitude = latitude, Longitude = longitude };
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка преобразования экранных координат в географические", ex);
				}
			}

			return ErrorGeoPoint;
		}

		/// <summary>
		/// Преобразование географических координат в экранные.
		/// </summary>
		/// <param name="geoCoords">Географические координаты.</param>
		/// <returns>Экранные координаты.</returns>
		public IEnumerable<Point> Geo2DevArray(IEnumerable<GeoPoint> geoCoords)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			// This is an iterator, so these checks run at the first enumeration, not at the call.
			// When they fail, the sequence is empty rather than null.
			if (!_disposed && gwxMap != null && _mapAttached == 1 && geoCoords != null)
			{
				foreach (var geo in geoCoords)
				{
					// Each point goes through the single-point overload, so a failed point yields
					// ErrorPoint and does not stop the sequence.
					yield return Geo2Dev(geo);
				}
			}
		}

		/// <summary>
		/// Преобразование экранные координаты в географических.
		/// </summary>
		/// <param name="screenCoords">Экранные координаты.</param>
		/// <returns>Географические координаты.</returns>
		public IEnumerable<GeoPoint> Dev2GeoArray(IEnumerable<Point> screenCoords)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1 && screenCoords != null)
			{
				foreach (var screen in screenCoords)
				{
					yield return Dev2Geo(screen);
				}
			}
		}

		/// <summary>
		/// Преобразование географических координат в экранные.
		/// </summary>
		/// <param name="geoCoords">Географические координаты.</param>
		/// <returns>Экранные координаты.</returns>
		public IEnumerable<Point> Geo2DevArray(IEnumerable<MessageGeoCoords> geoCoords)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1 && geoCoords != null)
			{
				foreach (var geo in geoCoords)
				{
					// A failure on one element is logged and yields ErrorPoint for that element.
					// The remaining elements are still converted.
					Point point;
					try
					{
						int x, y;
						gwxMap.Geo2Dev(geo.Latitude, geo.Longitude, out x, out y);
						point = new Point(x, y);

					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка преобразования массива географических координат в экранные", ex);
						point = ErrorPoint;
					}

					yield return point;
				}
			}
		}

		/// <summary>
		/// Преобразование географических координат в экранные.
		/// </summary>
		/// <param name="geoCoords">Географические координаты.</param>
		/// <returns>Экранные координаты.</returns>
		public IEnumerable<Point> Geo2DevArray(IEnumerable<MessageGeoCoordsStorage> geoCoords)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1 && geoCoords != null)
			{
				foreach (var geo in geoCoords)
				{
					Point point;
					try
					{
						int x, y;
						gwxMap.Geo2Dev(geo.Latitude, geo.Longitude, out x, out y);
						point = new Point(x, y);
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка преобразования массива географических координат в экранные", ex);
						point = ErrorPoint;
					}

					yield return point;
				}
			}
		}		

		/// <summary>
		/// Преобразование экранных координат в географические.
		/// </summary>
		/// <param name="point">Экранные координаты.</param>
		/// <returns>Географические координаты.</returns>
		public GeoPoint Dev2Geo(Point point)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					double latitude, longitude;
					gwxMap.Dev2Geo(point.X, point.Y, out latitude, out longitude);
					return new GeoPoint { Latitude = latitude, Longitude = longitude };
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка преобразования экранных координат в географические", ex);
				}
			}

			return ErrorGeoPoint;
		}

		/// <summary>
		/// Отображение карты в полный охват.
		/// </summary>
		public void Overview()
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					gwxMap.Overview();
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка Overview()", ex);
				}
			}
		}

		/// <summary>
		/// Перерисовка карты. Выполняет команду обновления отображения на карте для элементов,
		/// вызвавших инвалидацию области. Инвалидация вызывается автоматически при переходе в полный
		/// охват карты, установке или смене центра карты, масштабирования, вращения карты, а также
		/// при обновлении содержимого маршрута.
		/// </summary>
		public void Refresh()
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					gwxMap.Refresh();
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка Refresh()", ex);
				}
			}
		}

		/// <summary>
		/// Зум +
		/// </summary>
		public void ZoomIn()
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					// CurScale is a scale denominator, so halving it zooms in. For example, 20000
					// becomes 10000. The setter silently ignores the change when no map is
					// attached.
					CurScale /= 2.0;
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка ZoomIn()", ex);
				}
			}
		}


		/// <summary>
		/// Зум -
		/// </summary>
		public void ZoomOut()
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1)
			{
				try
				{
					// Doubling the denominator zooms out. For example, 10000 becomes 20000.
					CurScale *= 2.0;
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка ZoomOut()", ex);
				}
			}
		}

		/// <summary>
		/// Приостановка автообновления.
		/// Означает, что внешний вызов обновления будет игнорироваться, а обновление, вызванное
		/// событиями в карте, будет происходить как обычно.
		/// </summary>
		public void SuspendAutoUpdate()
		{
			var autoRefreshTimer = default(Timer);
			Interlocked.Exchange(ref autoRefreshTimer, _autoRefreshTimer);
			if (!_disposed && autoRefreshTimer != null)
			{
				// Only the timer-driven refresh is stopped. Redraws triggered by the control
				// itself continue.
				autoRefreshTimer.Stop();
			}
		}

		/// <summary>
		/// Возоновление автообновления.
		/// Обновление будет происходить как обычно.
		/// </summary>
		public void ResumeAutoUpdate()
		{
			var autoRefreshTimer = default(Timer);
			Interlocked.Exchange(ref autoRefreshTimer, _autoRefreshTimer);
			if (!_disposed && autoRefreshTimer != null)
			{
				// Starting the timer schedules one Refresh after AutoRefreshInterval.
				autoRefreshTimer.Start();
			}
		}

		/// <summary>
		/// Построение маршрута.
		/// </summary>
		/// <param name="from">Начальная точка маршрута.</param>
		/// <param name="to">Конечная точка маршрута.</param>
		/// <param name="routeType">Тип маршрута.</param>
		/// <returns>Построенный маршрут.</returns>
		public IRoute MakeRoute(GeoPoint from, GeoPoint to, RouteType routeType)
		{
			return MakeExtendedRoute(from, to, routeType);
		}

		/// <summary>
		/// Построение маршрута с использованием расширенного интерфейса.
		/// </summary>
		/// <param name="from">Начальная точка маршрута.</param>
		/// <param name="to">Конечная точка маршрута.</param>
		/// <param name="routeType">Тип маршрута.</param>
		/// <returns>Построенный маршрут.</returns>
		public IExtendedRoute MakeExtendedRoute(GeoPoint from, GeoPoint to, RouteType routeType)
		{
			// A new route is built on every call, and it replaces the one returned by LastRoute.
			var route = new IngitRouteHandler(this, from, to, routeType);
			Interlocked.Exchange(ref _lastRoute, route);
			return route;
		}

		/// <summary>
		/// Поиск адреса по координатам.
		/// </summary>
		/// <param name="geo">Координаты.</param>
		public string FindNearestAddress(GeoPoint geo)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			// After the first exception from an address lookup, both FindNearestAddress and
			// LookForAddress stay disabled for the life of this instance and return their empty
			// results.
			if (!_disposed && gwxMap != null && _mapAttached == 1 && _ingitAddressFail == 0)
			{
				try
				{
					return gwxMap.FindNearestAddress(geo.Latitude, geo.Longitude);
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка FindNearestAddress()", ex);
					Interlocked.Exchange(ref _ingitAddressFail, 1);
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Поиск координат по адресу.
		/// </summary>
		/// <param name="address">Адрес.</param>
		/// <returns>Найденные координаты.</returns>
		public GeoPoint LookForAddress(string address)
		{
			var gwxMap = default(AxGWControl);
			Interlocked.Exchange(ref gwxMap, _gwxMap);

			if (!_disposed && gwxMap != null && _mapAttached == 1 && _ingitAddressFail == 0 && !string.IsNullOrEmpty(address))
			{
				double lat, lon;
				try
				{
					// A nonzero result means the address was found. Zero falls through to
					// ErrorGeoPoint without disabling lookups.
					if (gwxMap.SearchAddress(address, out lat, out lon) != 0)
					{
						return new GeoPoint { Latitude = lat, Longitude = lon };
					}
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка LookForAddress()", ex);
					Interlocked.Exchange(ref _ingitAddressFail, 1);
				}
			}

			return ErrorGeoPoint;
		}

		/// <summary>
		/// Установка режима отображения пробок на карте. Не поддерживается.
		/// </summary>
		/// <param name="jamsDrawMode">Режим отображения пробок.</param>
		public void SetJamsDrawMode(JamsDrawMode jamsDrawMode)
		{
		}

		/// <summary>
		/// Установка отображения односторонних проездов на карте. Не поддерживается.
		/// </summary>
		/// <param name="showOneWay">Отображать ли односторонние проезды.</param>
		public void SetOneWayDrawMode(bool showOneWay)
		{
		}

		/// <summary>
		/// Тип карты.
		/// </summary>
		public MapType MapType
		{
			get { return MapType.Vector; }
		}

		/// <summary>
		/// Возможность использования более одной карты.
		/// </summary>
		public bool SupportMultipleMaps
		{
			get { return true; }
		}

		/// <summary>
		/// Поддержка построения маршрутов стандартным интерфейсом.
		/// </summary>
		public bool SupportRouting
		{
			get { return true; }
		}

		/// <summary>
		/// Поддержка построения маршрутов расширенным интерфейсом.
		/// </summary>
		public bool SupportExtendedRouting
		{
			get { return true; }
		}

		/// <summary>
		/// Карта уже добавлена.
		/// </summary>
		public bool MapAttached
		{
			get { return !_disposed && _mapAttached == 1; }
		}

		/// <summary>
		/// Путь до каталога карт по умолчанию.
		/// </summary>
		public string DefaultMapPath
		{
			get
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);

				if (!_disposed && gwxMap != null)
				{
					// The result is the control's module path with the "MAPS" subfolder appended.
					return System.IO.Path.Combine(gwxMap.getModulePath(), "MAPS");
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Текущий масштаб.
		/// </summary>
		public double CurScale
		{
			get
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);

				if (!_disposed && gwxMap != null && _mapAttached == 1)
				{
					try
					{
						return gwxMap.CurScale;
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка получения текущего масштаба", ex);
					}
				}
				// 0.0 means no scale is available. ZoomIn and ZoomOut never reach the setter in
				// that state.
				return 0.0;
			}
			set
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);

				if (!_disposed && gwxMap != null && _mapAttached == 1)
				{
					try
					{
						gwxMap.CurScale = value;
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка установки текущего масштаба", ex);
					}
				}
			}
		}

		/// <summary>
		/// Последний построенный маршрут или null, если маршрут не строился.
		/// </summary>
		public IRoute LastRoute
		{
			get
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);

				// The route is hidden while no map is attached, but the reference is kept and
				// reappears once a map is attached again.
				if (!_disposed && gwxMap != null && _mapAttached == 1)
				{
					var lastRoute = default(IExtendedRoute);
					Interlocked.Exchange(ref lastRoute, _lastRoute);
					return lastRoute;
				}

				return null;
			}
		}

		/// <summary>
		/// Текущий центр карты.
		/// </summary>
		public GeoPoint GeoCenter
		{
			get
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);

				if (!_disposed && gwxMap != null && _mapAttached == 1)
				{
					try
					{
						double latitude, longitude;
						gwxMap.GetGeoCenter(out latitude, out longitude);
						return new GeoPoint { Latitude = latitude, Longitude = longitude };
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка получения текущего гео-центра", ex);
					}
				}

				return ErrorGeoPoint;
			}
			set
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);

				if (!_disposed && gwxMap != null && _mapAttached == 1)
				{
					try
					{
						gwxMap.SetGeoCenter(value.Latitude, value.Longitude);
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка установки текущего гео-центра", ex);
					}
				}
			}
		}

		/// <summary>
		/// Возвращает контрол на котором выполняется построение.
		/// </summary>
		public System.Windows.Forms.Control MapControl
		{
			get
			{
				// After disposal this returns null even though the field may still hold the
				// control.
				if (_disposed)
				{
					return null;
				}

				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);
				return gwxMap;
			}
		}

		/// <summary>
		/// Константа: координаты точки, которые будут возвращаться, если были ошибки.
		/// </summary>
		private static readonly Point ErrorPointConst = new Point(int.MinValue, int.MinValue);

		/// <summary>
		/// Особые координаты, которые возаращаетфя, если была ошибка.
		/// </summary>
		public Point ErrorPoint
		{
			get
			{
				return ErrorPointConst;
			}
		}

		/// <summary>
		/// Константа: координаты точки, которые будут возвращаться, если были ошибки.
		/// </summary>
		private static readonly GeoPoint ErrorGeoPointConst = new GeoPoint { Latitude = int.MinValue, Longitude = int.MinValue };

		/// <summary>
		/// Особые координаты, которые возаращаетфя, если была ошибка.
		/// </summary>
		public GeoPoint ErrorGeoPoint
		{
			get
			{
				return ErrorGeoPointConst;
			}
		}

		/// <summary>
		/// Метод позволяет узнать, готовность карты к работе. Для проверки небходимо использовать
		/// это свойство.
		/// </summary>
		/// <returns>True, если карта загружена и работа с картой возможна.</returns>
		public bool MapReady
		{
			get
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);

				if (_disposed || gwxMap == null)
				{
					return false;
				}
				// Unlike the other members, this one re-reads the attach state from the control
				// and updates the cached flag that the rest of the class relies on.
				Interlocked.Exchange(ref _mapAttached, gwxMap.MapAttached);
				return !_disposed && _mapAttached == 1;
			}
		}

		/// <summary>
		/// Метод позволяет узнать, готовность контрола к работе. Для проверки небходимо использовать
		/// это свойство.
		/// </summary>
		/// <returns>True, если контрола загружен и работа с ним возможна.</returns>
		public bool ControlReady
		{
			get
			{
				var gwxMap = default(AxGWControl);
				Interlocked.Exchange(ref gwxMap, _gwxMap);

				return !_disposed && gwxMap != null;
			}
		}

		/// <summary>
		/// Определяет поддерживает ли карта вывод информации о пробках.
		/// </summary>
		public bool SupportJams
		{
			get
			{
				return false;
			}
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Освобождение ресурсов.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Managed fields are cleared only when disposing is true. The control is disposed in either
		/// case.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				try
				{
					if (disposing)
					{
						// managed objects deallocation
						Interlocked.Exchange(ref _selfDrawHandler, null);
						Interlocked.Exchange(ref _mouseActionHandler, null);
						// The activation flags are reset so that the set-handler methods would
						// subscribe again. They still refuse to do so once the instance is
						// disposed.
						Interlocked.Exchange(ref _selfDrawActivated, 0);
						Interlocked.Exchange(ref _mouseHandlerActivated, 0);
						Interlocked.Exchange(ref _lastRoute, null);
						Interlocked.Exchange(ref _mapInfos, null);

						// The timer is taken out of the field before it is stopped. From then on,
						// a draw or an Elapsed event that reads the field finds null and does not
						// restart it.
						var autoRefreshTimer = Interlocked.Exchange(ref _autoRefreshTimer, null);
						if (autoRefreshTimer != null)
						{
							autoRefreshTimer.Stop();
							autoRefreshTimer.Dispose();
						}
					}

					// unmanaged objects deallocation
					var gwxMap = Interlocked.Exchange(ref _gwxMap, null);
					if (gwxMap != null)
					{
						// The control wrapper is not a COM object: disposing it releases the
						// control.
						gwxMap.Dispose();
					}

					Interlocked.Exchange(ref _mapAttached, 0);

					// The disposed flag is set last. If any step above throws, the flag stays
					// false, so a later Dispose call runs the remaining steps again. Steps that
					// already ran find null fields and skip themselves.
					_disposed = true;
				}
				catch (Exception ex)
				{
					// The exception is logged at Info level and not rethrown, so Dispose never
					// throws.
					Logger.InfoException("Ошибка завершения работы с контролом", ex);
				}
			}
		}

		#endregion
	}
}
