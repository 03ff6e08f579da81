/*
 * Wraps the handler's COM route object behind MapHandler.IRoute. Points and the route type are
 * written into the handler's route. CalculateRoute fetches an IRouteInfo and caches it in _route,
 * and Distance, Duration and GetRoute read from that cache only while _routeCalculated is 1. Any
 * change to points or type resets the flag to 0, so results need a fresh CalculateRoute. Errors
 * from the engine are logged and swallowed, and callers get default values instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;
using CityGuidePlugInLib;
using MapHandler;
using GRoute = CityGuidePlugInLib.IRoute;
using MapHType = MapHandler.RouteType;
using System.Collections.Generic;

namespace AlvoTra
{
	/// <summary>
	/// Класс, отвечающий за расчёт маршрута между точками
	/// </summary>
	public sealed class CityGuideRouteHandler : MapHandler.IRoute, IDisposable
	{
		/// <summary>
		/// Substituted for engine point type 2 in GetRoute before the value is cast to
		/// RoutePointType.
		/// </summary>
		const int IntermediatePointType = 17;

		AlvoTra _handler;
		bool _disposed = false;
		IRouteInfo _route;
		/// <summary>
		/// Set to 1 when _route holds info for the current points and type, 0 otherwise; it is an
		/// int so it can be swapped with Interlocked.Exchange.
		/// </summary>
		int _routeCalculated = 0;
		MapHType _routeType;

		static Logger _logger;
		/// <summary>
		/// The logger is created lazily on first use, and GetLogger receives the field by ref.
		/// </summary>
		static Logger Logger { get { return _logger ?? (Core.NLoggerWrapper.GetLogger<CityGuideRouteHandler>(ref _logger)); } }
		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="handler">Обработчик карты</param>
		/// <param name="from">Начальная точка</param>
		/// <param name="to">Конечная точка</param>
		/// <param name="routeType">Тип прокладки маршрута</param>
		public CityGuideRouteHandler(AlvoTra handler, GeoPoint from, GeoPoint to, MapHType routeType)
		{
			if (handler == null) throw new ArgumentNullException("handler");

			Interlocked.Exchange(ref _handler, handler);

			// When the map is not ready, construction ends without points, and _routeType keeps
			// its default value.
			if (!handler.MapReady) return;

			try
			{
				if (handler.CityGuideMap == null) return;

				GRoute route = handler.Route;
				Interlocked.Exchange(ref route, handler.Route);

				if (route == null) return;

				// Start and finish are written into the handler's shared route; points already in
				// it are not dropped here.
				AddPoint(from, RoutePointType.Start);
				AddPoint(to, RoutePointType.Finish);

				// Going through the property sends the type to the engine and clears the
				// calculated flag.
				RouteType = routeType;
			}
			catch (Exception ex) { Logger.ErrorException("Ошибка при инициализации нового компонента прокладки маршрутов", ex); }
		}

		#region Implement IRoute
		/// <summary>
		/// Интерфейс для управления картой
		/// </summary>
		public IMapHandler MapInterface
		{
			get
			{
				IMapHandler handler = null;
				Interlocked.Exchange(ref handler, _handler);
				// After disposal this returns null, even if _handler is still set.
				return _disposed ? null : handler;
			}
		}

		///<summary>
		/// Добавляет точку в маршрут.
		///</summary>
		///<param name = "point">Точка</param>
		///<param name="pointType">Тип точки</param>
		public void AddPoint(GeoPoint point, RoutePointType pointType)
		{
			AlvoTra handler = null;
			Interlocked.Exchange(ref handler, _handler);

			if (handler == null) return;

			GRoute route = null;
			Interlocked.Exchange(ref route, handler.Route);

			if (_disposed || route == null) return;

			try
			{
				// Any other RoutePointType value is ignored without error, and the calculated flag
				// stays as it was.
				switch (pointType)
				{
					case RoutePointType.Start:
						route.SetStart(point.Latitude, point.Longitude);
						Interlocked.Exchange(ref _routeCalculated, 0);
						break;
					case RoutePointType.Finish:
						route.SetFinish(point.Latitude, point.Longitude);
						Interlocked.Exchange(ref _routeCalculated, 0);
						break;
					case RoutePointType.AlongWay:
						route.AddPoint(point.Latitude, point.Longitude);
						Interlocked.Exchange(ref _routeCalculated, 0);
						break;
				}
			}
			catch (Exception ex)
			{
				Logger.ErrorException("Ошибка при добавлении новой точки маршрута", ex);
			}
		}

		///<summary>
		/// Удавляет все точки маршрута.
		///</summary>
		public void DeletePoints()
		{
			AlvoTra handler = null;
			Interlocked.Exchange(ref handler, _handler);

			if (handler == null) return;

			var route = handler.Route;

			if (_disposed || route == null) return;

			try
			{
				Interlocked.Exchange(ref _routeCalculated, 0);
				// The flag is cleared before Drop, so even a failing Drop leaves the route marked
				// as not calculated.
				route.Drop();
			}
			catch (Exception ex)
			{
				Logger.ErrorException("Ошибка при удалении всех точек маршрута", ex);
			}
		}

		///<summary>
		/// Рассчитать маршрут
		///</summary>
		///<returns></returns>
		public bool CalculateRoute()
		{

			AlvoTra handler = null;
			Interlocked.Exchange(ref handler, _handler);

			if (handler == null) return false;

			var route = handler.Route;

			if (_disposed || route == null) return false;

			try
			{
				// The engine is asked for fresh info on every call; the new info replaces the
				// cached one, and the previous object is released.
				var info = Interlocked.Exchange(ref _route, (IRouteInfo)route.GetRouteInfo());
				if (info != null) Marshal.ReleaseComObject(info);

				// The route counts as calculated only when the engine returned route info; when it
				// returned none, the flag is cleared.
				Interlocked.Exchange(ref _routeCalculated, _route != null ? 1 : 0);
			}
			catch (Exception ex)
			{
				Logger.ErrorException("Ошибка при прокладке маршрута", ex);
			}
			// If GetRouteInfo throws, the flag keeps its earlier value; with no point or type
			// change since the last success, this can still return true.
			return _routeCalculated == 1;
		}

		///<summary>
		/// Длина маршрута, метры
		///</summary>
		public double Distance
		{
			get
			{
				var route = _route;
				Interlocked.Exchange(ref route, _route);
				if (!_disposed && route != null && _routeCalculated == 1)
				{
					try
					{
						// Returns 0 below when the route is not calculated, after disposal, or if
						// the call throws.
						return route.GetDistance();
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка при получении длины проложенного маршрута", ex);
					}
				}
				return 0;
			}
		}

		///<summary>
		/// Расчётная длительность маршрута
		///</summary>
		public TimeSpan Duration
		{
			get
			{
				var route = _route;
				Interlocked.Exchange(ref route, _route);
				if (!_disposed && route != null && _routeCalculated == 1)
				{
					try
					{
						// The engine's time is read as seconds, so a value of 90 becomes 1 minute
						// 30 seconds.
						return TimeSpan.FromSeconds(route.GetTime());
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка при получении длительности проложенного маршрута", ex);
					}
				}
				return TimeSpan.Zero;
			}
		}

		///<summary>
		/// Возвращает набор координат проложенного маршрута
		///</summary>
		///<returns></returns>
		public RoutePoint[] GetRoute()
		{
			var route = _route;
			Interlocked.Exchange(ref route, _route);
			var ret = new List<RoutePoint>();
			if (!_disposed && route != null && _routeCalculated == 1)
			{
				try
				{
					// The track is a flat coordinate array with two entries per point: latitude at
					// 2*i and longitude at 2*i+1, so point 3 uses entries 6 and 7.
					var track = (object[])route.GetTrack();

					// The loop relies on the track holding at least 2*num entries.
					int num = route.GetNumberOfPoints();

					for (int i = 0; i < num; i++)
					{
						IRoutePointInfo pt = null;

						try
						{
							// An exception here ends the loop, but the point info is still
							// released in finally, and the outer catch lets the points collected
							// so far be returned.
							pt = (IRoutePointInfo)route.GetPoint(i);
							if (pt != null)
								ret.Add(new RoutePoint
								{
									PointType = (RoutePointType)(pt.GetType() == 2 ? IntermediatePointType : pt.GetType()),
									Latitude = (double)track[2 * i],
									Longitude = (double)track[2 * i + 1],
									Name = pt.GetStreetName(),
									Distance = pt.GetDistance(),
									Duration = TimeSpan.FromSeconds(pt.GetTime())
								});
						}
						finally
						{
							if (pt != null) Marshal.ReleaseComObject(pt);
						}
					}
				}
				catch (Exception ex)
				{
					Logger.ErrorException("Ошибка при получении сформированного маршрута", ex);
				}
			}

			// The result is an empty array when no route is calculated or after disposal.
			return ret.ToArray();
		}

		///<summary>
		/// true, если инициализация успешна
		///</summary>
		public bool RouteInited
		{
			get
			{
				AlvoTra handler = null;
				Interlocked.Exchange(ref handler, _handler);

				if (handler == null) return false;

				GRoute route = null;
				Interlocked.Exchange(ref route, handler.Route);
				// MapReady is checked at call time, so this can change after construction.
				return !_disposed && route != null && handler.MapReady;
			}
		}

		///<summary>
		/// Тип прокладки маршрута
		///</summary>
		public MapHType RouteType
		{
			get
			{
				AlvoTra handler = null;
				Interlocked.Exchange(ref handler, _handler);

				if (handler == null) return _routeType;

				GRoute route = null;
				Interlocked.Exchange(ref route, handler.Route);
				if (!_disposed && route != null)
				{
					try
					{
						// The cached value is returned, not one read from the engine; after
						// disposal or without a route, ShortRoute is returned, and once _handler
						// is null the cached value is returned again.
						return _routeType;
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка получения RouteType", ex);
					}
				}
				return MapHType.ShortRoute;
			}
			set
			{
				AlvoTra handler = null;
				Interlocked.Exchange(ref handler, _handler);

				if (handler == null) return;

				GRoute route = null;
				Interlocked.Exchange(ref route, handler.Route);
				if (!_disposed && route != null)
				{
					try
					{
						route.SetRouteType((int)value);

						// _routeType is updated only after the engine accepts the new type.
						Interlocked.Exchange(ref _routeCalculated, 0);
						_routeType = value;
					}
					catch (Exception ex)
					{
						Logger.ErrorException("Ошибка установки RouteType", ex);
					}
				}
			}
		}

		#region IDisposable implementation and finalizer.
		/// <summary>
		/// Освобождает занятые менеджером ресурсы
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Освобождает занятые менеджером ресурсы
		/// </summary>
		/// <param name="disposing">Явный вызов метода</param>
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// Only the reference is cleared; the handler and its route are not disposed
					// here.
					Interlocked.Exchange(ref _handler, null);
				}

				// The cached route info is released whether or not disposal was explicit.
				var info = Interlocked.Exchange(ref _route, null);
				if (info != null) Marshal.ReleaseComObject(info);
				_disposed = true;
			}
		}
		#endregion
		#endregion
	}
}
