// Stand-in: the map file that the GWX and CityGuide stand-ins read, in place of the vendors' map
// formats. Plain text, one "key value" a line; stubs/MAPS/sample.map is an example.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace StandIns
{
	/// <summary>
	/// One map: title, description, scale, version (major.minor), bounds (north west south east)
	/// and address lines (latitude longitude name), coordinates in degrees.
	/// </summary>
	public sealed class MapFile
	{
		public string Path { get; private set; }
		public string Title { get; private set; }
		public string Description { get; private set; }
		public int Scale { get; private set; }
		public int Version { get; private set; }
		public int SubVersion { get; private set; }
		public double North { get; private set; }
		public double West { get; private set; }
		public double South { get; private set; }
		public double East { get; private set; }
		public List<Address> Addresses { get; } = new List<Address>();

		/// <summary>
		/// Null when the file is missing or names no bounds; throws on a malformed line.
		/// </summary>
		public static MapFile Load(string path)
		{
			if (!File.Exists(path))
			{
				return null;
			}
			var map = new MapFile { Path = System.IO.Path.GetFullPath(path), Title = string.Empty, Description = string.Empty };
			var hasBounds = false;
			foreach (var line in File.ReadAllLines(path))
			{
				var parts = line.Trim().Split(new[] { ' ' }, 2);
				var value = parts.Length > 1 ? parts[1].Trim() : string.Empty;
				switch (parts[0])
				{
					case "title":
						map.Title = value;
						break;
					case "description":
						map.Description = value;
						break;
					case "scale":
						map.Scale = int.Parse(value, CultureInfo.InvariantCulture);
						break;
					case "version":
						var version = value.Split('.');
						map.Version = int.Parse(version[0], CultureInfo.InvariantCulture);
						map.SubVersion = version.Length > 1 ? int.Parse(version[1], CultureInfo.InvariantCulture) : 0;
						break;
					case "bounds":
						var bounds = value.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
						map.North = Number(bounds[0]);
						map.West = Number(bounds[1]);
						map.South = Number(bounds[2]);
						map.East = Number(bounds[3]);
						hasBounds = true;
						break;
					case "address":
						var address = value.Split(new[] { ' ' }, 3, System.StringSplitOptions.RemoveEmptyEntries);
						map.Addresses.Add(new Address { Latitude = Number(address[0]), Longitude = Number(address[1]), Name = address[2].Trim() });
						break;
				}
			}
			return hasBounds ? map : null;
		}

		private static double Number(string text)
		{
			return double.Parse(text, CultureInfo.InvariantCulture);
		}
	}

	public sealed class Address
	{
		public string Name { get; set; }
		public double Latitude { get; set; }
		public double Longitude { get; set; }
	}
}
