/*
 * Wraps one COM route object from the GWX mapping library behind the program's IExtendedRoute
 * contract. The route is created through the owning IngitMapHandler's map. The constructor builds
 * the route and adds a start and a finish point; callers then adjust parameters and points, call
 * CalculateRoute, and read Distance, Duration and GetRoute only after a successful calculation.
 * The int _routeCalculated acts as a 0/1 flag for that state: adding or deleting points and every
 * parameter setter clear it, and only a positive result from the COM calculation sets it. Members
 * that touch the route work on a snapshot of _route and skip the COM call once disposed or when no
 * route exists. They log and swallow COM exceptions, returning a neutral default instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading;
using GWXLib;
using MapHandler;
using NLog;

namespace IngitMapHandler
{
    /// <summary>
    /// Owns the COM route object for its lifetime and releases it in Dispose; the map handler is
    /// only referenced, never released here.
    /// </summary>
    internal sealed class IngitRouteHandler : IDisposable, IExtendedRoute, IRoute
    {
        private static Logger _logger;

        /// <summary>
        /// Owning map handler, which supplies GwxMap and MapReady and is returned through
        /// MapInterface; an explicit Dispose sets it to null.
        /// </summary>
        private IngitMapHandler _handler;

        /// <summary>
        /// Set at the end of Dispose, after _route has already been swapped out; members check it
        /// together with their null check on the _route snapshot.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Created in the constructor. It stays null if the map was not ready or creation failed,
        /// and then every route member falls back to its default. Dispose swaps it to null so the
        /// COM release happens at most once.
        /// </summary>
        private IGWRoute _route;

        /// <summary> Прокладка выполнена </summary>
        private int _routeCalculated;


        /// <summary>
        /// The handler is required. The start and finish points are added in that order before the
        /// route type is applied.
        /// </summary>
        public IngitRouteHandler(IngitMapHandler handler, GeoPoint from, GeoPoint to, RouteType routeType)
        {
            if (handler == null) throw new ArgumentNullException("handler");
            Interlocked.Exchange(ref _handler, handler);
            // When the map is not ready the object is still built, but without a route, so
            // RouteInited reports false and every call does nothing.
            if (handler.MapReady)
            {
                try
                {
                    var gwxMap = handler.GwxMap;
                    IGWRoute route;
                    // The as cast means a creation result that is null or not an IGWRoute leaves
                    // _route null without throwing.
                    if (gwxMap != null && (route = gwxMap.CreateGWRoute(String.Empty) as IGWRoute) != null)
                    {
                        // _route must be stored before the AddPoint calls, because AddPoint reads
                        // the route only through its own snapshot of this field.
                        Interlocked.Exchange(ref _route, route);
                        AddPoint(from, RoutePointType.Start);
                        AddPoint(to, RoutePointType.Finish);
                        // Applied last. The setter clears the calculated flag again, which the two
                        // AddPoint calls already left at 0.
                        RouteType = routeType;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are only logged. A failure after _route was stored leaves a route
                    // holding whichever points were already added.
                    Logger.ErrorException("Ошибка при инициализации нового компонента прокладки маршрутов", ex);
                }
            }
        }


        #region IExtendedRoute

        /// <summary>
        /// Returns null once disposed, even when Dispose(false) left the handler field set.
        /// </summary>
        public IMapHandler MapInterface
        {
            get
            {
                IMapHandler result = null;
                // Interlocked.Exchange only copies the field into the local here; the field itself
                // is not changed.
                Interlocked.Exchange(ref result, _handler);
                return _disposed ? null : result;
            }
        }

        /// <summary>
        /// Maps the program's point type onto the GWX type and appends the point. Values missing
        /// from the switch, such as Road, are ignored and leave the calculated flag untouched.
        /// </summary>
        public void AddPoint(GeoPoint point, RoutePointType pointType)
        {
            IGWRoute route = null;
            // The null check and the COM call use this one copied reference, even if Dispose swaps
            // the field meanwhile.
            Interlocked.Exchange(ref route, _route);
            if (!_disposed && route != null)
            {
                try
                {
                    switch (pointType)
                    {
                        case RoutePointType.Start:
                            route.AddPoint(point.Latitude, point.Longitude, GWX_RoutePointType.GWX_RPType_Start, String.Empty, 0);
                            Interlocked.Exchange(ref _routeCalculated, 0);
                            break;
                        case RoutePointType.Finish:
                            route.AddPoint(point.Latitude, point.Longitude, GWX_RoutePointType.GWX_RPType_Finish, String.Empty, 0);
                            Interlocked.Exchange(ref _routeCalculated, 0);
                            break;
                        case RoutePointType.Clicked:
                            route.AddPoint(point.Latitude, point.Longitude, GWX_RoutePointType.GWX_RPType_Clicked, String.Empty, 0);
                            Interlocked.Exchange(ref _routeCalculated, 0);
                            break;
                        // ThroughPoint is sent as GWX_RPType_NotActive, and GetRoute maps
                        // NotActive back to ThroughPoint, so both directions agree.
                        case RoutePointType.ThroughPoint:
                            route.AddPoint(point.Latitude, point.Longitude, GWX_RoutePointType.GWX_RPType_NotActive, String.Empty, 0);
                            Interlocked.Exchange(ref _routeCalculated, 0);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("Ошибка при добавлении новой точки маршрута", ex);
                }
            }
        }

        /// <summary>
        /// Clears the flag before the COM call, so the route counts as not calculated even if
        /// DeletePoints throws.
        /// </summary>
        public void DeletePoints()
        {
            IGWRoute route = null;
            Interlocked.Exchange(ref route, _route);
            if (!_disposed && route != null)
            {
                try
                {
                    Interlocked.Exchange(ref _routeCalculated, 0);
                    route.DeletePoints();
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("Ошибка при удалении всех точек маршрута", ex);
                }
            }
        }

        /// <summary>
        /// Returns the flag rather than the COM result. A result of zero or less, or an exception,
        /// leaves the flag as it was, so true means the last successful calculation still matches
        /// the current points and settings.
        /// </summary>
        public bool CalculateRoute()
        {
            IGWRoute route = null;
            Interlocked.Exchange(ref route, _route);
            if (!_disposed && route != null)
            {
                try
                {
                    if (route.CalculateRoute() > 0)
                        Interlocked.Exchange(ref _routeCalculated, 1);
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("Ошибка при прокладке маршрута", ex);
                }
            }
            return _routeCalculated == 1;
        }

        /// <summary>
        /// Reads RouteLength only after a successful CalculateRoute. Returns 0 when the route is
        /// not calculated, disposed or missing, or on error.
        /// </summary>
        public double Distance
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null && _routeCalculated == 1)
                {
                    try
                    {
                        return route.RouteLength;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка при получении длины проложенного маршрута", ex);
                    }
                }
                return 0;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null && _routeCalculated == 1)
                {
                    try
                    {
                        // RouteDuration is taken as seconds, e.g. 5400 becomes 1 h 30 min.
                        return TimeSpan.FromSeconds(route.RouteDuration);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка при получении длительности проложенного маршрута", ex);
                    }
                }
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Flattens the calculated route table into an array: each waypoint row becomes a
        /// RoutePoint, followed by the road points of its nested island table. The result is empty
        /// when the route is not calculated or disposed, or when the result is not an IGWTable.
        /// After an exception it holds whatever was collected before the failure.
        /// </summary>
        public RoutePoint[] GetRoute()
        {
            IGWRoute route = null;
            Interlocked.Exchange(ref route, _route);
            var routePoints = new List<RoutePoint>();
            if (!_disposed && route != null && _routeCalculated == 1)
            {
                try
                {
                    var table = route.GetRoute() as IGWTable;
                    if (table != null)
                    {
                        var lastIslandDuration = new TimeSpan();
                        table.MoveFirst();
                        var runningDistance = 0.0;
                        var runningDuration = new TimeSpan();
                        // Waypoint loop: MoveFirst positions the table before the first read, and
                        // the loop ends when MoveNext returns -1.
                        do
                        {
                            // Key: 0=Type, 1=Lat, 2=Lon, 3=ID, 4=String 5=LnDistance, 6=Duration, 7=Island
                            var type = (GWX_RoutePointType) table.getValue(0);
                            RoutePointType mapHandlerType;
                            switch (type)
                            {
                                case GWX_RoutePointType.GWX_RPType_NotActive:
                                    mapHandlerType = RoutePointType.ThroughPoint;
                                    break;
                                case GWX_RoutePointType.GWX_RPType_Start:
                                    mapHandlerType = RoutePointType.Start;
                                    break;
                                case GWX_RoutePointType.GWX_RPType_Clicked:
                                    mapHandlerType = RoutePointType.Clicked;
                                    break;
                                case GWX_RoutePointType.GWX_RPType_Finish:
                                    mapHandlerType = RoutePointType.Finish;
                                    break;
                                default:
                                    // continue inside a do-while jumps to the while condition, so
                                    // a row of unknown type is skipped and the table still
                                    // advances. Such rows update neither the running distance nor
                                    // the duration.
                                    continue;
                            }
                            // Each waypoint takes the distance and duration read from the previous
                            // mapped row, not its own. E.g. for rows Start (col 5 = 0), Clicked
                            // (col 5 = 12.5) and Finish, both Start and Clicked get 0 and Finish
                            // gets 12.5.
                            routePoints.Add(new RoutePoint
                                                {
                                                    PointType = mapHandlerType,
                                                    Latitude = (double) table.getValue(1),
                                                    Longitude = (double) table.getValue(2),
                                                    Name = (string) table.getValue(4),
                                                    Distance = runningDistance,
                                                    Duration = runningDuration
                                                });
                            // Assigned, not summed: the table's own column value is carried
                            // forward as the next waypoint's distance.
                            runningDistance = (double) table.getValue(5);
                            runningDuration = TimeSpan.FromSeconds((double) table.getValue(6));
                            // Column 7 may hold a nested table of intermediate road coordinates;
                            // any other value yields null and is skipped.
                            var island = table.getValue(7) as IGWTable;
                            if (island != null)
                            {
                                island.MoveFirst();
                                do
                                {
                                    // Road points follow their waypoint directly with Distance
                                    // fixed at 0. Their columns are 0 latitude, 1 longitude and 2
                                    // name.
                                    routePoints.Add(new RoutePoint
                                                        {
                                                            PointType = RoutePointType.Road,
                                                            Distance = 0,
                                                            Duration = lastIslandDuration,
                                                            Latitude = (double) island.getValue(0),
                                                            Longitude = (double) island.getValue(1),
                                                            Name = (string) island.getValue(2)
                                                        });

                                } while (island.MoveNext() != -1); 
                            }
                        } while (table.MoveNext() != -1);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorException("Ошибка при получении сформированного маршрута", ex);
                }
            }
            return routePoints.ToArray();
        }

        /// <summary>
        /// True only when the object is not disposed, a route object exists, and the handler is
        /// still set and reports its map ready. It makes no COM call on the route.
        /// </summary>
        public bool RouteInited
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                IngitMapHandler  handler = null;
                Interlocked.Exchange(ref handler, _handler);
                return !_disposed && route != null && handler != null && handler.MapReady; 
            }
        }

        /// <summary>
        /// Backed by the COM OptimizeByTime value: 1 reads as CarTime and any other value as
        /// CarDistance. Setting CarTime writes 1 and any other RouteType writes 0, then clears the
        /// calculated flag.
        /// </summary>
        public RouteType RouteType
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.OptimizeByTime == 1 ? RouteType.CarTime : RouteType.CarDistance;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения RouteType", ex);
                    }
                }
                // Also the result after Dispose, without a route, or on error.
                return RouteType.CarDistance;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.OptimizeByTime = value == RouteType.CarTime ? 1 : 0;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки RouteType", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Width, Height, Weight, StartTime, ReorderPoints, Priority and both ratios follow one
        /// pattern. The getter returns the COM value, or a default when it cannot be read. The
        /// setter writes through and clears the calculated flag, so Distance, Duration and GetRoute
        /// return nothing until CalculateRoute succeeds again.
        /// </summary>
        public double Width
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.Width;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения Width", ex);
                    }
                }
                return 0;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.Width = value;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки Width", ex);
                    }
                }
            }
        }

        public double Height
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.Height;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения Height", ex);
                    }
                }
                return 0;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.Height = value;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки Height", ex);
                    }
                }
            }
        }

        public double Weight
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.Weight;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения Weight", ex);
                    }
                }
                return 0;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.Weight = value;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки Weight", ex);
                    }
                }
            }
        }

        public DateTime StartTime
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.StartTime;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения StartTime", ex);
                    }
                }
                // DateTime.MinValue is returned when no start time could be read.
                return DateTime.MinValue;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.StartTime = value;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки StartTime", ex);
                    }
                }
            }
        }

        public Boolean ReorderPoints
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        // ReorderPoints is an int on the COM side; only 1 reads as true.
                        return route.ReorderPoints == 1;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения ReorderPoints", ex);
                    }
                }
                return false;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.ReorderPoints = value ? 1 : 0;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки ReorderPoints", ex);
                    }
                }
            }
        }

        public int Priority
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.Priority;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения Priority", ex);
                    }
                }
                return 0;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.Priority = value;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки Priority", ex);
                    }
                }
            }
        }

        public double OptimizePriorityRatio
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.OptimizePriorityRatio;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения OptimizePriorityRatio", ex);
                    }
                }
                return 0;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.OptimizePriorityRatio = value;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки OptimizePriorityRatio", ex);
                    }
                }
            }
        }

        public double OptimizeTimeRatio
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.OptimizeTimeRatio;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения OptimizeTimeRatio", ex);
                    }
                }
                return 0;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.OptimizeTimeRatio = value;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки OptimizeTimeRatio", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the COM string list into a new read-only collection, so callers never hold the
        /// COM list. Items are read only when MoveFirst returns 1, and reading stops when MoveNext
        /// returns 0, unlike the -1 end marker used by the route tables.
        /// </summary>
        public ReadOnlyCollection<String> VehicleTypes
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                var result = new List<String>();
                if (!_disposed && route != null)
                {
                    try
                    {
                        var list = route.VehicleTypes as IGWStringList;
                        if (list != null && list.MoveFirst() == 1)
                        {
                            do
                            {
                                result.Add(list.Item);
                            } while (list.MoveNext() != 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения VehicleTypes", ex);
                    }
                }
                // An empty collection, never null, after Dispose, without a route or on error.
                return result.AsReadOnly();
            }
        }

        /// <summary>
        /// The getter returns an empty string when nothing can be read; the setter clears the
        /// calculated flag like the other parameters.
        /// </summary>
        public String VehicleType
        {
            get
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        return route.VehicleType;
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка получения VehicleType", ex);
                    }
                }
                return string.Empty;
            }
            set
            {
                IGWRoute route = null;
                Interlocked.Exchange(ref route, _route);
                if (!_disposed && route != null)
                {
                    try
                    {
                        route.VehicleType = value;
                        Interlocked.Exchange(ref _routeCalculated, 0);
                    }
                    catch (Exception ex)
                    {
                        Logger.ErrorException("Ошибка установки VehicleType", ex);
                    }
                }
            }
        }

        #endregion


        #region IDisposable

        /// <summary>
        /// Runs the full cleanup and suppresses finalization, since nothing is left to release
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true the handler reference is also dropped; in both cases the COM route
        /// is released. A second call finds _disposed set and does nothing.
        /// </summary>
        private void Dispose(Boolean disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Interlocked.Exchange(ref _handler, null);
                }
                // Exchange takes the route out of the field atomically, so of two concurrent
                // Dispose calls only one gets a non-null reference and calls ReleaseComObject.
                var route = Interlocked.Exchange(ref _route, null);
                if (route != null)
                    Marshal.ReleaseComObject(route);
                // Set last, so it becomes true only after the route field has been cleared.
                _disposed = true;
            }
        }

        #endregion

        /// <summary>
        /// Fetched through the wrapper on every access rather than being kept in a field.
        /// </summary>
        private static Logger Logger
        {
            get { return Core.NLoggerWrapper.GetLogger<IngitRouteHandler>(); }
        }
    }
}
