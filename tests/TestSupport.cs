using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MapHandler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MapHandlers.Tests
{
	/// <summary>
	/// Does the host program's part: creates a handler, sets up its control, loads the maps the
	/// tests write, and puts the control on a form where painting or mouse input is needed.
	/// </summary>
	internal static class Host
	{
		public static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "map-handlers-" + Guid.NewGuid().ToString("N"))).FullName;

		/// <summary>Town A: three addresses along one street.</summary>
		public static readonly string MapA = Write("a.map", "title Town A", "description Town A centre", "scale 10000", "version 2.5",
			"bounds 55.7600 37.6000 55.7400 37.6400", "address 55.7520 37.6150 Mill street 1", "address 55.7480 37.6080 Mill street 5",
			"address 55.7440 37.6320 Mill street 9");

		/// <summary>Town B, away from A.</summary>
		public static readonly string MapB = Write("b.map", "title Town B", "description Town B harbour", "scale 25000",
			"bounds 56.0100 38.0000 55.9900 38.0400", "address 56.0000 38.0200 Harbour 5");

		public static readonly GeoPoint Mill1 = Geo(55.752, 37.615);
		public static readonly GeoPoint Mill5 = Geo(55.748, 37.608);
		public static readonly GeoPoint Mill9 = Geo(55.744, 37.632);

		public static IMapHandler Create(string kind)
		{
			var handler = kind == "ingit" ? new IngitMapHandler.IngitMapHandler() : (IMapHandler)new AlvoTra.AlvoTra();
			Assert.True(handler.InitControl());
			return handler;
		}

		public static IMapHandler WithMap(string kind)
		{
			var handler = Create(kind);
			Assert.True(handler.AddMap(MapA));
			handler.Overview();
			return handler;
		}

		public static Form Show(IMapHandler handler)
		{
			var form = new Form { ClientSize = new Size(400, 300) };
			handler.MapControl.Dock = DockStyle.Fill;
			form.Controls.Add(handler.MapControl);
			form.Show();
			Pump(300);
			return form;
		}

		/// <summary>Runs the form's message loop for a while.</summary>
		public static void Pump(int milliseconds)
		{
			var clock = Stopwatch.StartNew();
			while (clock.ElapsedMilliseconds < milliseconds)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		/// <summary>Feeds the control's own mouse handling, as Windows Forms does.</summary>
		public static void Feed(Control control, string method, EventArgs args)
		{
			typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null).Invoke(control, new object[] { args });
		}

		public static GeoPoint Geo(double latitude, double longitude)
		{
			return new GeoPoint { Latitude = latitude, Longitude = longitude };
		}

		public static void Near(GeoPoint expected, GeoPoint actual, double tolerance = 1e-4)
		{
			Assert.InRange(actual.Latitude, expected.Latitude - tolerance, expected.Latitude + tolerance);
			Assert.InRange(actual.Longitude, expected.Longitude - tolerance, expected.Longitude + tolerance);
		}

		private static string Write(string name, params string[] lines)
		{
			var path = Path.Combine(Folder, name);
			File.WriteAllLines(path, lines);
			return path;
		}
	}
}
