/*
 * Runs each job as a test on both handler kinds, ingit and alvotra, given as theory data, with a
 * few facts that cover one kind alone. Handlers come from the Host helpers Create and WithMap, and
 * each test ends its handler with a using block or an explicit Dispose, so no control or map
 * outlives a test. Tests that paint wrap the handler in Show, and tests that wait use Pump. Mouse
 * tests push event arguments through Feed. Most results are checked against the handler's own
 * conversions rather than fixed pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AxCityGuideControlLib;
using CityGuidePlugInLib;
using MapHandler;
using MessageCache;
using Messages;
using Xunit;
using static MapHandlers.Tests.Host;

namespace MapHandlers.Tests
{
	/// <summary>
	/// One test a job of shared/JOBS.md, for each handler that offers it.
	/// </summary>
	public class JobTests
	{
		/// <summary>
		/// A fresh handler has its control but no map. The last three flags differ by kind: ingit
		/// is a vector map with several maps and extended routing, and alvotra is an online map
		/// with jams.
		/// </summary>
		[Theory]
		[InlineData("ingit", MapType.Vector, true, true, false)]
		[InlineData("alvotra", MapType.OnLine, false, false, true)]
		public void Start_ReportsReadinessAndCapabilities(string kind, MapType mapType, bool multipleMaps, bool extendedRouting, bool jams)
		{
			using (var handler = Create(kind))
			{
				Assert.True(handler.ControlReady);
				Assert.NotNull(handler.MapControl);
				Assert.False(handler.MapReady);
				Assert.Equal(mapType, handler.MapType);
				Assert.Equal(multipleMaps, handler.SupportMultipleMaps);
				Assert.True(handler.SupportRouting);
				Assert.Equal(extendedRouting, handler.SupportExtendedRouting);
				Assert.Equal(jams, handler.SupportJams);
				// The error values are fixed sentinels with int.MinValue in both coordinates;
				// later tests compare answers with them rather than with null.
				Assert.Equal(new Point(int.MinValue, int.MinValue), handler.ErrorPoint);
				Assert.Equal(Geo(int.MinValue, int.MinValue), handler.ErrorGeoPoint);
			}
		}

		[Theory]
		[InlineData("ingit")]
		[InlineData("alvotra")]
		public void Maps_LoadListAndUnload(string kind)
		{
			using (var handler = Create(kind))
			{
				// The default map folder must already hold sample.map before any map is added.
				Assert.True(File.Exists(Path.Combine(handler.DefaultMapPath, "sample.map")));
				// Adding one map both attaches it and makes the handler ready. Its info gives back
				// the title, description, scale and bounds, with the bounds in north, west, south,
				// east order.
				Assert.True(handler.AddMap(MapA));
				Assert.True(handler.MapAttached);
				Assert.True(handler.MapReady);
				var info = Assert.Single(handler.GetMapInfos());
				Assert.Equal("Town A", info.Title);
				Assert.Equal("Town A centre", info.Description);
				Assert.Equal(10000, info.Scale);
				Assert.Equal(new[] { 55.76, 37.60, 55.74, 37.64 }, new[] { info.GeoArea.N, info.GeoArea.W, info.GeoArea.S, info.GeoArea.E });

				// Removing the only map detaches the handler. A later SetMapName loads MapB in its
				// place, so the list holds Town B alone.
				handler.RemoveMap(MapA);
				Assert.False(handler.MapAttached);
				Assert.Empty(handler.GetMapInfos());

				handler.SetMapName(MapB);
				Assert.Equal("Town B", Assert.Single(handler.GetMapInfos()).Title);
			}
		}

		[Theory]
		[InlineData("ingit")]
		[InlineData("alvotra")]
		public void Coordinates_ConvertBothWaysAndInArrays(string kind)
		{
			using (var handler = WithMap(kind))
			{
				// A point converted to screen and back must land near where it started. Every
				// overload (a point, two numbers or a PreCalcGeoPoint) must give the same pixel.
				var point = handler.Geo2Dev(Mill1);
				Assert.NotEqual(handler.ErrorPoint, point);
				Near(Mill1, handler.Dev2Geo(point));
				Near(Mill1, handler.Dev2Geo(point.X, point.Y));
				Assert.Equal(point, handler.Geo2Dev(Mill1.Latitude, Mill1.Longitude));
				Assert.Equal(point, handler.Geo2Dev(new MapLibrary.PreCalcGeoPoint(Mill1.Latitude, Mill1.Longitude)));

				var geo = new[] { Mill1, Mill9 };
				// The single-point conversions are the reference. Each array overload, whether fed
				// plain points, message coordinates or stored coordinates, may differ from it by
				// at most one pixel on each axis.
				var expected = geo.Select(handler.Geo2Dev).ToList();
				var arrays = new[]
				{
					handler.Geo2DevArray(geo),
					handler.Geo2DevArray(geo.Select(g => new MessageGeoCoords { Latitude = g.Latitude, Longitude = g.Longitude })),
					handler.Geo2DevArray(geo.Select(g => new MessageGeoCoordsStorage { Latitude = g.Latitude, Longitude = g.Longitude }))
				};
				foreach (var array in arrays.Select(a => a.ToList()))
				{
					Assert.Equal(2, array.Count);
					for (var i = 0; i < 2; i++)
					{
						Assert.InRange(array[i].X - expected[i].X, -1, 1);
						Assert.InRange(array[i].Y - expected[i].Y, -1, 1);
					}
				}
				// Converting the reference pixels back must keep the input order.
				var back = handler.Dev2GeoArray(expected).ToList();
				Near(Mill1, back[0]);
				Near(Mill9, back[1]);
			}
		}

		[Theory]
		[InlineData("ingit")]
		[InlineData("alvotra")]
		public void View_MovesAndZooms(string kind)
		{
			using (var handler = WithMap(kind))
			using (Show(handler))
			{
				// With an empty self-draw handler set, the refresh paints once. The expected
				// centre 55.75, 37.62 is the midpoint of Town A's bounds: (55.76 + 55.74) / 2 and
				// (37.60 + 37.64) / 2.
				handler.SetSelfDrawHandler((map, graphics, area) => { });
				handler.Refresh();
				Near(Geo(55.75, 37.62), handler.GeoCenter);

				handler.GeoCenter = Mill5;
				Near(Mill5, handler.GeoCenter);

				var scale = handler.CurScale;
				Assert.True(scale > 0);
				// ZoomIn halves the scale denominator and ZoomOut doubles it back, compared to six
				// places; for example, 10000 becomes 5000 and then 10000 again.
				handler.ZoomIn();
				Assert.Equal(scale / 2, handler.CurScale, 6);
				handler.ZoomOut();
				Assert.Equal(scale, handler.CurScale, 6);

				// Overview must bring the bounds' midpoint to the exact middle pixel of the client
				// area.
				handler.Overview();
				Assert.Equal(handler.Geo2Dev(55.75, 37.62), new Point(handler.MapControl.ClientSize.Width / 2, handler.MapControl.ClientSize.Height / 2));
			}
		}

		/// <summary>
		/// Self-draw on every paint; each paint brings one automatic refresh 5 s later, unless
		/// automatic update is suspended.
		/// </summary>
		[Theory]
		[InlineData("ingit")]
		[InlineData("alvotra")]
		public void SelfDraw_OnEveryPaintAndOneRefreshAfterIt(string kind)
		{
			using (var handler = WithMap(kind))
			using (Show(handler))
			{
				// Each paint passes the handler itself, a graphics object and the whole client
				// rectangle.
				var draws = new List<Rectangle>();
				handler.SetSelfDrawHandler((map, graphics, area) =>
				{
					Assert.Same(handler, map);
					Assert.NotNull(graphics);
					draws.Add(area);
				});
				handler.Refresh();
				Assert.Equal(handler.MapControl.ClientRectangle, Assert.Single(draws));

				// 5.5 s is past the 5 s delay, so the count goes from 1 to 2. While suspended it
				// stays at 2, and after resuming the next 5.5 s brings it to 3.
				Pump(5500);
				Assert.Equal(2, draws.Count);

				handler.SuspendAutoUpdate();
				Pump(5500);
				Assert.Equal(2, draws.Count);

				handler.ResumeAutoUpdate();
				Pump(5500);
				Assert.Equal(3, draws.Count);
			}
		}

		[Theory]
		[InlineData("ingit")]
		[InlineData("alvotra")]
		public void Mouse_ActionsReachTheHost(string kind)
		{
			using (var handler = WithMap(kind))
			{
				// The handler records each action with its point and returns false, so no action
				// counts as handled.
				var actions = new List<Tuple<MouseActions, Point>>();
				handler.SetMouseActionHandler((map, action, point) =>
				{
					actions.Add(Tuple.Create(action, point));
					return false;
				});
				var control = handler.MapControl;
				Feed(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 20, 0));
				Feed(control, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 30, 40, 0));
				Feed(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 30, 40, 0));
				// Six events go in but five actions are expected. The plain double-click and the
				// mouse double-click together yield a single LeftButtonDoubleClick, at the mouse
				// event's point (30, 40).
				Feed(control, "OnDoubleClick", EventArgs.Empty);
				Feed(control, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 30, 40, 0));
				Feed(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Right, 1, 50, 60, 0));

				Assert.Equal(new[]
				{
					Tuple.Create(MouseActions.LeftButtonDown, new Point(10, 20)),
					Tuple.Create(MouseActions.MouseMove, new Point(30, 40)),
					Tuple.Create(MouseActions.LeftButtonUp, new Point(30, 40)),
					Tuple.Create(MouseActions.LeftButtonDoubleClick, new Point(30, 40)),
					Tuple.Create(MouseActions.RightButtonDown, new Point(50, 60))
				}, actions);
			}
		}

		[Theory]
		[InlineData("ingit", RoutePointType.ThroughPoint)]
		[InlineData("alvotra", RoutePointType.AlongWay)]
		public void Route_BuildAndRead(string kind, RoutePointType alongType)
		{
			using (var handler = WithMap(kind))
			{
				// MakeRoute records the route as LastRoute and ties it to the handler. The
				// along-way point type differs by kind.
				var route = handler.MakeRoute(Mill1, Mill9, RouteType.CarDistance);
				Assert.Same(route, handler.LastRoute);
				Assert.Same(handler, route.MapInterface);
				Assert.True(route.RouteInited);
				Assert.Equal(RouteType.CarDistance, route.RouteType);
				route.AddPoint(Mill5, alongType);
				Assert.True(route.CalculateRoute());

				// Dropping road points leaves the start, the added point and the finish in route
				// order, each named after its nearest address.
				var keys = route.GetRoute().Where(p => p.PointType != RoutePointType.Road).ToList();
				Assert.Equal(new[] { RoutePointType.Start, alongType, RoutePointType.Finish }, keys.Select(p => p.PointType).ToArray());
				Assert.Equal(new[] { "Mill street 1", "Mill street 5", "Mill street 9" }, keys.Select(p => p.Name));
				Near(Mill5, Geo(keys[1].Latitude, keys[1].Longitude), 1e-9);
				// Distances run from the start: 0 at the start, growing at the added point, and
				// equal to the route's distance at the finish to six places. The finish's duration
				// matches the route's duration to two places.
				Assert.Equal(0, keys[0].Distance);
				Assert.True(keys[1].Distance > 0 && keys[1].Distance < keys[2].Distance);
				Assert.Equal(route.Distance, keys[2].Distance, 6);
				Assert.True(route.Duration > TimeSpan.Zero);
				Assert.Equal(route.Duration.TotalSeconds, keys[2].Duration.TotalSeconds, 2);

				// With its points deleted the route no longer calculates and its distance is back
				// to 0. Disposing it unlinks it from the handler.
				route.DeletePoints();
				Assert.False(route.CalculateRoute());
				Assert.Equal(0, route.Distance);
				route.Dispose();
				Assert.Null(route.MapInterface);
			}
		}

		[Fact]
		public void ExtendedRoute_KeepsVehicleParameters()
		{
			using (var alvotra = WithMap("alvotra"))
			{
				// alvotra reports no extended routing, so it returns no extended route at all.
				Assert.Null(alvotra.MakeExtendedRoute(Mill1, Mill9, RouteType.CarDistance));
			}
			using (var handler = WithMap("ingit"))
			using (var route = handler.MakeExtendedRoute(Mill1, Mill9, RouteType.CarTime))
			{
				Assert.Equal(RouteType.CarTime, route.RouteType);
				Assert.Equal(new[] { "Car", "Truck", "Bus" }, route.VehicleTypes);
				// Every vehicle parameter reads back as set. VehicleType takes the second entry of
				// VehicleTypes, Truck.
				var start = new DateTime(2026, 12, 14, 8, 30, 0);
				route.Width = 2.5;
				route.Height = 3.8;
				route.Weight = 12;
				route.StartTime = start;
				route.ReorderPoints = true;
				route.Priority = 3;
				route.OptimizePriorityRatio = 0.25;
				route.OptimizeTimeRatio = 0.75;
				route.VehicleType = route.VehicleTypes[1];
				Assert.Equal(new object[] { 2.5, 3.8, 12.0, start, true, 3, 0.25, 0.75, "Truck" },
					new object[] { route.Width, route.Height, route.Weight, route.StartTime, route.ReorderPoints, route.Priority, route.OptimizePriorityRatio, route.OptimizeTimeRatio, route.VehicleType });

				Assert.True(route.CalculateRoute());
				// Changing a parameter after a calculation drops the result, so Distance reads 0
				// until CalculateRoute runs again.
				route.Weight = 20;
				Assert.Equal(0, route.Distance);
				Assert.True(route.CalculateRoute());
				Assert.True(route.Distance > 0);
			}
		}

		[Theory]
		[InlineData("ingit")]
		[InlineData("alvotra")]
		public void Addresses_FindNearestAndLookFor(string kind)
		{
			using (var handler = WithMap(kind))
			{
				// The lookup ignores case, so "mill street 9" finds Mill street 9. An unknown name
				// gives ErrorGeoPoint.
				Assert.Equal("Mill street 5", handler.FindNearestAddress(Geo(55.7482, 37.6085)));
				Assert.Equal("Mill street 9", handler.FindNearestAddress(Geo(55.7442, 37.6318)));
				Near(Mill9, handler.LookForAddress("mill street 9"), 1e-9);
				Assert.Equal(handler.ErrorGeoPoint, handler.LookForAddress("Nowhere lane 1"));
			}
		}

		[Fact]
		public void AlvoTra_JamsAndOneWayModesReachTheControl()
		{
			using (var handler = WithMap("alvotra"))
			{
				// The settings are read straight from the control, so the test sees what the
				// handler writes there.
				var settings = (IContextSettings)((AxCityGuideControl)handler.MapControl).GetContextSettings();
				Assert.Equal((int)JamsDrawMode.Down, settings.ShowJamsMode);
				// The value is first put out of step by hand, so the next call must write Down
				// even though Down was already the mode.
				settings.ShowJamsMode = 5;
				handler.SetJamsDrawMode(JamsDrawMode.Down);
				Assert.Equal((int)JamsDrawMode.Down, settings.ShowJamsMode);

				// The one-way flag reaches the control as 1 for true and 0 for false.
				handler.SetOneWayDrawMode(true);
				Assert.Equal(1, settings.ShowOneWay);
				handler.SetOneWayDrawMode(false);
				Assert.Equal(0, settings.ShowOneWay);
			}
		}

		[Theory]
		[InlineData("ingit")]
		[InlineData("alvotra")]
		public void Dispose_ReleasesEverything(string kind)
		{
			// No using block here, since the test disposes by hand and then checks what is left.
			// The control is captured first because MapControl reads null afterwards.
			var handler = WithMap(kind);
			var control = handler.MapControl;
			var route = handler.MakeRoute(Mill1, Mill9, RouteType.CarDistance);
			Assert.True(route.CalculateRoute());
			handler.SetSelfDrawHandler((map, graphics, area) => { });

			// Dispose detaches the map, clears both ready flags, and drops and disposes the
			// control. The earlier route can still be disposed afterwards and then has no handler.
			handler.Dispose();
			Assert.False(handler.MapAttached);
			Assert.False(handler.ControlReady);
			Assert.False(handler.MapReady);
			Assert.Null(handler.MapControl);
			Assert.True(control.IsDisposed);
			route.Dispose();
			Assert.Null(route.MapInterface);
		}
	}
}
