/*
 * Checks edge cases, mostly as theories over both handler kinds. Each test builds its own handler
 * and ends it with a using block or an explicit Dispose. The two private helpers at the end assert
 * an empty route and feed a left-button drag to a control.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MapHandler;
using Xunit;
using static MapHandlers.Tests.Host;

namespace MapHandlers.Tests
{
	/// <summary>
	/// The rules the jobs rest on: not-ready answers, failed loads, stale routes, the GWX route
	/// table, the GWX control's own mouse actions and AlvoTra's list of map files.
	/// </summary>
	public class RuleTests
	{
		[Theory]
		[InlineData("ingit", false)]
		[InlineData("ingit", true)]
		[InlineData("alvotra", false)]
		[InlineData("alvotra", true)]
		public void NotReady_AnswersWithNoMapAndAfterDispose(string kind, bool disposed)
		{
			// Runs once with no map ever loaded and once loaded then disposed. Both must give the
			// same error answers, and a route that neither initialises nor becomes LastRoute.
			var handler = Create(kind);
			if (disposed)
			{
				Assert.True(handler.AddMap(MapA));
				handler.Dispose();
			}
			Assert.False(handler.MapAttached);
			Assert.Equal(handler.ErrorPoint, handler.Geo2Dev(Mill1));
			Assert.Equal(handler.ErrorGeoPoint, handler.Dev2Geo(10, 10));
			Assert.Empty(handler.Geo2DevArray(new[] { Mill1 }));
			Assert.Empty(handler.GetMapInfos());
			Assert.Equal(0, handler.CurScale);
			Assert.Equal(handler.ErrorGeoPoint, handler.GeoCenter);
			Assert.Equal(string.Empty, handler.FindNearestAddress(Mill1));
			Assert.Equal(handler.ErrorGeoPoint, handler.LookForAddress("Mill street 1"));
			var route = handler.MakeRoute(Mill1, Mill9, RouteType.CarDistance);
			Assert.False(route.RouteInited);
			Assert.False(route.CalculateRoute());
			Assert.Null(handler.LastRoute);
			// In the disposed case this is a second Dispose, which must not throw.
			handler.Dispose();
		}

		[Theory]
		[InlineData("ingit")]
		[InlineData("alvotra")]
		public void AddMap_OfAMissingFileFails(string kind)
		{
			using (var handler = Create(kind))
			{
				var missing = Path.Combine(Folder, "missing.map");
				// A missing file fails without detaching a map already loaded, and the list still
				// holds one entry.
				Assert.False(handler.AddMap(missing));
				Assert.False(handler.MapAttached);
				Assert.True(handler.AddMap(MapA));
				Assert.False(handler.AddMap(missing));
				Assert.True(handler.MapAttached);
				Assert.Single(handler.GetMapInfos());
			}
		}

		[Theory]
		[InlineData("ingit", RoutePointType.ThroughPoint)]
		[InlineData("alvotra", RoutePointType.AlongWay)]
		public void Route_NotCalculatedOrChangedSinceGivesNothing(string kind, RoutePointType alongType)
		{
			using (var handler = WithMap(kind))
			using (var route = handler.MakeRoute(Mill1, Mill5, RouteType.CarDistance))
			{
				// The route is empty before any calculation and again right after a point is
				// added. A detour through Mill9 must then come out longer than the direct
				// distance.
				AssertEmpty(route);
				Assert.True(route.CalculateRoute());
				var direct = route.Distance;

				route.AddPoint(Mill9, alongType);
				AssertEmpty(route);
				Assert.True(route.CalculateRoute());
				Assert.True(route.Distance > direct);
				Assert.Equal(3, route.GetRoute().Count(p => p.PointType != RoutePointType.Road));
			}
		}

		[Fact]
		public void IngitRoute_TableGivesRunningDistancesAndRoadPoints()
		{
			using (var handler = WithMap("ingit"))
			using (var firstLeg = handler.MakeRoute(Mill1, Mill5, RouteType.CarDistance))
			using (var route = handler.MakeRoute(Mill1, Mill9, RouteType.CarDistance))
			{
				// firstLeg, Mill1 to Mill5, gives the running distance and duration that the
				// longer route must show at its clicked point.
				route.AddPoint(Mill5, RoutePointType.Clicked);
				Assert.True(firstLeg.CalculateRoute());
				Assert.True(route.CalculateRoute());

				var points = route.GetRoute();
				Assert.Equal(new[] { RoutePointType.Start, RoutePointType.Road, RoutePointType.Clicked, RoutePointType.Road, RoutePointType.Finish },
					points.Select(p => p.PointType).ToArray());
				Assert.Equal(firstLeg.Distance, points[2].Distance, 6);
				Assert.Equal(firstLeg.Duration.TotalSeconds, points[2].Duration.TotalSeconds, 2);
				Assert.Equal(route.Distance, points[4].Distance, 6);
				// A road point lies between its neighbours: the first by latitude between Mill5
				// and Mill1, the second by longitude between Mill5 and Mill9.
				Assert.InRange(points[1].Latitude, Mill5.Latitude, Mill1.Latitude);
				Assert.InRange(points[3].Longitude, Mill5.Longitude, Mill9.Longitude);
			}
		}

		[Fact]
		public void IngitMouse_HandledActionStopsTheControlsOwn()
		{
			using (var handler = WithMap("ingit"))
			{
				// A handler returning true swallows the drag, so the centre stays put. Returning
				// false lets the control pan, and dragging 50 pixels right moves the centre west.
				var handled = true;
				handler.SetMouseActionHandler((map, action, point) => handled);
				var center = handler.GeoCenter;
				Drag(handler.MapControl);
				Assert.Equal(center, handler.GeoCenter);

				handled = false;
				Drag(handler.MapControl);
				Assert.True(handler.GeoCenter.Longitude < center.Longitude);
			}
		}

		[Fact]
		public void AlvoTra_SetMapNameLoadsEachFileOfADirectory()
		{
			using (var handler = Create("alvotra"))
			{
				// A folder followed by file names, split by semicolons with spaces around them,
				// loads each file from that folder in order.
				handler.SetMapName(Folder + "; a.map ;b.map");
				var infos = handler.GetMapInfos();
				Assert.Equal(new[] { "Town A", "Town B" }, infos.Select(i => i.Title).ToArray());
				// The first map's extended description opens with its version, here 2.5.
				Assert.StartsWith("Версия: 2.5;", infos[0].ExtendedDescription);
				Assert.True(handler.MapAttached);
				Near(Geo(56.0, 38.02), handler.LookForAddress("Harbour 5"), 1e-9);
			}
		}

		private static void AssertEmpty(IRoute route)
		{
			Assert.Equal(0, route.Distance);
			Assert.Equal(TimeSpan.Zero, route.Duration);
			Assert.Empty(route.GetRoute());
		}

		private static void Drag(Control control)
		{
			// A left-button drag from (100, 100) to (150, 100), 50 pixels to the right.
			Feed(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0));
			Feed(control, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 150, 100, 0));
			Feed(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 150, 100, 0));
		}
	}
}
