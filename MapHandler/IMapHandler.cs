/*
 * Wraps one map control for the host: the host sets it up with InitControl, places MapControl in
 * its window, adds maps, and gets the control's drawing and mouse actions through the two handlers
 * it sets. Points pass between geographic degrees and control pixels through Geo2Dev, Dev2Geo and
 * their array forms, and routes, address search and display modes come from the same object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using MessageCache;
using Messages;

namespace MapHandler
{
	/// <summary>
	/// Обертка карты, которую создает и которой управляет основная программа.
	/// </summary>
	public interface IMapHandler : IDisposable
	{
		/// <summary>
		/// The handler gets the map's Graphics and a Rectangle; the example host draws LastRoute
		/// there.
		/// </summary>
		void SetSelfDrawHandler(Action<IMapHandler, Graphics, Rectangle> handler);
		/// <summary>
		/// The handler's result tells whether the host took the action; the example host returns
		/// true only for the double-clicks it uses for routing.
		/// </summary>
		void SetMouseActionHandler(Func<IMapHandler, MouseActions, Point, bool> handler);

		bool AddMap(string path);
		void RemoveMap(string mapName);
		MapInfo[] GetMapInfos();
		void SetMapName(string mapName);
		bool InitControl();

		Point Geo2Dev(GeoPoint geo);
		Point Geo2Dev(MapLibrary.PreCalcGeoPoint geo);
		Point Geo2Dev(double latitude, double longitude);
		GeoPoint Dev2Geo(int x, int y);
		GeoPoint Dev2Geo(Point point);
		IEnumerable<Point> Geo2DevArray(IEnumerable<GeoPoint> geoCoords);
		IEnumerable<Point> Geo2DevArray(IEnumerable<MessageGeoCoords> geoCoords);
		IEnumerable<Point> Geo2DevArray(IEnumerable<MessageGeoCoordsStorage> geoCoords);
		IEnumerable<GeoPoint> Dev2GeoArray(IEnumerable<Point> screenCoords);

		void Overview();
		void Refresh();
		void ZoomIn();
		void ZoomOut();
		void SuspendAutoUpdate();
		void ResumeAutoUpdate();

		IRoute MakeRoute(GeoPoint from, GeoPoint to, RouteType routeType);
		IExtendedRoute MakeExtendedRoute(GeoPoint from, GeoPoint to, RouteType routeType);
		string FindNearestAddress(GeoPoint geo);
		GeoPoint LookForAddress(string address);
		void SetJamsDrawMode(JamsDrawMode jamsDrawMode);
		void SetOneWayDrawMode(bool showOneWay);

		MapType MapType { get; }
		bool SupportMultipleMaps { get; }
		bool SupportRouting { get; }
		bool SupportExtendedRouting { get; }
		bool SupportJams { get; }
		bool MapAttached { get; }
		string DefaultMapPath { get; }
		double CurScale { get; set; }
		/// <summary>
		/// The example host checks this for null, disposes it before making the next route and
		/// draws it on each self-draw.
		/// </summary>
		IRoute LastRoute { get; }
		GeoPoint GeoCenter { get; set; }
		System.Windows.Forms.Control MapControl { get; }
		Point ErrorPoint { get; }
		GeoPoint ErrorGeoPoint { get; }
		bool MapReady { get; }
		bool ControlReady { get; }
	}
}
