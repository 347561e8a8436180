// Stand-in for the script host: scripts with their tick, frame drawing and INI settings, and a
// renderer that prints each sprite drawn instead of drawing it.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace GTA
{
	public abstract class Script
	{
		protected Script()
		{
			Settings = new SettingsFile(Path.Combine(Game.InstallFolder, "scripts", GetType().Name + ".ini"));
		}

		public event EventHandler Tick;
		public event EventHandler<GraphicsEventArgs> PerFrameDrawing;

		/// <summary>
		/// How many milliseconds the host leaves between ticks.
		/// </summary>
		public int Interval { get; set; }
		public SettingsFile Settings { get; private set; }

		protected static bool Exists(Ped ped)
		{
			return ped != null && World.Peds.Contains(ped);
		}

		/// <summary>
		/// The host's part: one tick of the script.
		/// </summary>
		public void RaiseTick()
		{
			if (Tick != null)
				Tick(this, EventArgs.Empty);
		}

		/// <summary>
		/// The host's part: one rendered frame.
		/// </summary>
		public void RaiseFrame()
		{
			if (PerFrameDrawing != null)
				PerFrameDrawing(this, new GraphicsEventArgs(new Graphics()));
		}
	}

	public class SettingsFile
	{
		private readonly string FilePath;

		internal SettingsFile(string filePath)
		{
			FilePath = filePath;
		}

		public bool GetValueBool(string key, string section, bool defaultValue)
		{
			bool value;
			return bool.TryParse(GetValue(key, section), out value) ? value : defaultValue;
		}

		private string GetValue(string key, string section)
		{
			if (!File.Exists(FilePath))
				return null;
			string current = null;
			foreach (string raw in File.ReadAllLines(FilePath))
			{
				string line = raw.Trim();
				int equals = line.IndexOf('=');
				if (line.StartsWith("[") && line.EndsWith("]"))
					current = line.Substring(1, line.Length - 2).Trim();
				else if (equals > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
					return line.Substring(equals + 1).Trim();
			}
			return null;
		}
	}

	public struct Vector2
	{
		public float X;
		public float Y;

		public Vector2(float x, float y)
		{
			X = x;
			Y = y;
		}
	}

	public class Texture
	{
		internal static int Loaded;
		internal readonly int Number;

		public Texture(byte[] image)
		{
			// Ignores the image bytes: a texture only gets the next number from 1 in load order,
			// and Game.Start resets that count.
			Number = ++Loaded;
		}

		public void Dispose()
		{
			// Prints a line where the real texture would be freed, so a test can read each release
			// from standard output.
			Console.WriteLine("texture {0} released", Number);
		}
	}

	public class GraphicsEventArgs : EventArgs
	{
		public GraphicsEventArgs(Graphics graphics)
		{
			Graphics = graphics;
		}

		public Graphics Graphics { get; private set; }
	}

	public class Graphics
	{
		/// <summary>
		/// Unlike the real renderer, rotation is ignored and nothing is drawn; only the texture
		/// number, position and size are printed.
		/// </summary>
		public void DrawSprite(Texture texture, float x, float y, float width, float height, float rotation)
		{
			Print(texture, x, y, width, height, "");
		}

		public void DrawSprite(Texture texture, float x, float y, float width, float height, float rotation, Color color)
		{
			Print(texture, x, y, width, height, " " + color.Name);
		}

		private static void Print(Texture texture, float x, float y, float width, float height, string color)
		{
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "sprite {0} at {1:0.#},{2:0.#} size {3:0.#}x{4:0.#}{5}", texture.Number, x, y, width, height, color));
		}
	}
}
