/*
 * Picks a map handler by the first argument, docks its control in a form, loads the given map
 * files or the handler's sample map, and runs the form until it closes, when the handler is
 * disposed. A left press puts the point's coordinates and nearest address in the title.
 * Double-clicks alternate between storing a start in routeStart and building a car-distance route
 * from it, which DrawLastRoute paints in red on each self-draw.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MapHandler;

namespace MapHost
{
	/// <summary>
	/// Does the host program's part for one map handler: shows its map, the last route over it,
	/// the clicked point's address, and builds a route between two double-clicked points.
	/// </summary>
	internal static class Program
	{
		[STAThread]
		private static int Main(string[] args)
		{
			IMapHandler handler;
			// With no argument the default case exits with 1, so args[0] below always exists.
			switch (args.Length > 0 ? args[0] : string.Empty)
			{
				case "ingit":
					handler = new IngitMapHandler.IngitMapHandler();
					break;
				case "alvotra":
					handler = new AlvoTra.AlvoTra();
					break;
				default:
					Console.WriteLine("Usage: mono MapHost.exe ingit|alvotra [map file ...]");
					Console.WriteLine("With no map file, the sample map in the handler's DefaultMapPath is loaded.");
					return 1;
			}

			var form = new Form { Text = "MapHost: " + args[0], ClientSize = new Size(800, 600) };
			// The control is set up before MapControl is docked and maps are added; on failure the
			// program exits with 1.
			if (!handler.InitControl())
			{
				Console.WriteLine("The map control could not be set up.");
				return 1;
			}
			handler.MapControl.Dock = DockStyle.Fill;
			form.Controls.Add(handler.MapControl);
			var maps = args.Length > 1 ? args.Skip(1) : new[] { Path.Combine(handler.DefaultMapPath, "sample.map") };
			// AddMap runs for each file as the Where is enumerated; only the files it refuses are
			// printed.
			foreach (var map in maps.Where(map => !handler.AddMap(map)))
			{
				Console.WriteLine("Map not loaded: " + map);
			}
			// Overview runs once the form is shown, after the docked control has taken the form's
			// size.
			form.Shown += delegate { handler.Overview(); };

			handler.SetSelfDrawHandler(DrawLastRoute);
			// Captured by the mouse handler, it holds the first double-clicked point until the
			// second; null means the next double-click starts a route.
			GeoPoint? routeStart = null;
			handler.SetMouseActionHandler((map, action, point) =>
			{
				var geo = map.Dev2Geo(point);
				if (action == MouseActions.LeftButtonDown)
				{
					form.Text = string.Format(CultureInfo.InvariantCulture, "{0:F5}, {1:F5}: {2}", geo.Latitude, geo.Longitude, map.FindNearestAddress(geo));
					return false;
				}
				if (action != MouseActions.LeftButtonDoubleClick)
				{
					return false;
				}
				if (routeStart == null)
				{
					routeStart = geo;
					form.Text = "Route from " + map.FindNearestAddress(geo) + ": double-click its end";
					return true;
				}
				// The previous route is disposed before a new one is made.
				var lastRoute = map.LastRoute;
				if (lastRoute != null)
				{
					lastRoute.Dispose();
				}
				var route = map.MakeRoute(routeStart.Value, geo, RouteType.CarDistance);
				// Cleared before calculating, so the next double-click starts a new route even
				// when this one fails.
				routeStart = null;
				form.Text = route.CalculateRoute()
					? string.Format(CultureInfo.InvariantCulture, "Route: {0:F0} m, {1}", route.Distance, route.Duration)
					: "The route could not be calculated";
				// Redraws the map so the self-draw handler can paint the new route.
				map.Refresh();
				return true;
			});

			form.FormClosed += delegate { handler.Dispose(); };
			Application.Run(form);
			return 0;
		}

		/// <summary>
		/// Converts the route's points from degrees to control pixels in one call and draws them
		/// with a 3-pixel red pen.
		/// </summary>
		private static void DrawLastRoute(IMapHandler map, Graphics graphics, Rectangle area)
		{
			var route = map.LastRoute;
			if (route == null)
			{
				return;
			}
			var points = map.Geo2DevArray(route.GetRoute().Select(p => new GeoPoint { Latitude = p.Latitude, Longitude = p.Longitude })).ToArray();
			using (var pen = new Pen(Color.Red, 3))
			{
				// DrawLines needs at least two points, so a one-point route gets only its circle.
				if (points.Length > 1)
				{
					graphics.DrawLines(pen, points);
				}
				foreach (var point in points)
				{
					// The 8-pixel circle is centred on the point: (100, 50) gives a box from (96,
					// 46) to (104, 54).
					graphics.DrawEllipse(pen, point.X - 4, point.Y - 4, 8, 8);
				}
			}
		}
	}
}
