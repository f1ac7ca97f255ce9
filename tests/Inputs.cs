using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Win7BootUpdater.Tests
{
	// Copies of the fixtures and animation folders, each in a new temporary folder.
	internal static class Inputs
	{
		public static string Root()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;

			while(!File.Exists(Path.Combine(dir, "Win7BootUpdater.csproj")))
			{
				dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
			}
			return dir;
		}

		public static string NewFolder()
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

			Directory.CreateDirectory(dir);
			return dir;
		}

		public static string Copy(string fixture)
		{
			string path = Path.Combine(NewFolder(), fixture);

			File.Copy(Path.Combine(Root(), "tests", "fixtures", fixture), path);
			return path;
		}

		// Frames of 200x200 PNG, each of its own shade, so that their order shows in the strip.
		public static string Frames(string dir, int count)
		{
			int i;

			for(i = 0; i < count; ++i)
			{
				using(Bitmap b = new Bitmap(200, 200))
				using(Graphics g = Graphics.FromImage(b))
				{
					g.Clear(Color.FromArgb(i, 255 - i, i*2));
					b.Save(Path.Combine(dir, "frame" + i.ToString("000") + ".png"), ImageFormat.Png);
				}
			}
			return dir;
		}
	}
}
