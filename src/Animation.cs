/*
 * Builds and prepares activity.bmp, a strip of 105 frames of 200x200 pixels, in a given folder.
 * CheckAnimPath only counts frame files, while Compile loads them, stacks them top to bottom in
 * path order and saves the result. In both, format -1 means activity.bmp already exists, and
 * Module1.CheckActivityBmp checks it instead. The other methods patch that file's header and pass
 * its path as a native wide string to Module1 helpers for access and for copying another folder's
 * times and security onto it.
 */
using System;
using System.Collections.Generic;

using System.Drawing;
using System.Drawing.Imaging;

using System.IO;

namespace Win7BootUpdater
{
	internal class Animation
	{
		/// <summary>
		/// Fallback file times in DateTime.ToFileTime form, used by CopyTimesSecurity when the
		/// source's times can't be read.
		/// </summary>
		private const long ctime_def = 128891394508825603;
		private const long mtime_def = 128891394511009575;
		private const long atime_def = 128891394508825603;

		/// <summary>
		/// Returns true only for exactly 105 supported files with the format's extension; 104 gives
		/// false, and the 106th match returns false at once.
		/// </summary>
		public static bool CheckAnimPath(string path, int format)
		{
			DirectoryInfo dir = null;
			FileInfo[] fi = null;
			int i;
			int numfiles;
			FileInfo f = null;

			if(format == -1)
			{
				return Module1.CheckActivityBmp(Path.Combine(path, "activity.bmp"));
			}

			try
			{
				dir = new DirectoryInfo(path);
				fi= dir.GetFiles("*" + Module1.GetFileExtension(format));
			}
			catch(System.Exception)
			{
				return false;
			}

			numfiles = 0;
			for(i = 0; i < fi.Length; ++i)
			{
				f= fi[i];
				if(Module1.IsSupportedImageFormatFile(f.FullName))
				{
					numfiles += 1;
					if(numfiles > 105)
					{
						return false;
					}
				}
			}
			return (numfiles == 105);
		}

		public static bool Compile(string path, int format)
		{
			string dest = null;
			DirectoryInfo dir = null;
			List<string> list = null;
			FileInfo[] fi = null;
			int i;
			FileInfo f = null;
			Bitmap b = null;
			Graphics g = null;

			dest = Path.Combine(path, "activity.bmp");

			if(format == -1)
			{
				return Module1.CheckActivityBmp(dest);
			}

			try
			{
				dir = new DirectoryInfo(path);
				fi= dir.GetFiles("*" + Module1.GetFileExtension(format));
			}
			catch(System.Exception)
			{
				return false;
			}

			list = new List<string>();

			for(i = 0; i < fi.Length; ++i)
			{
				f= fi[i];
				// Files that fail to load are skipped rather than failing the build; each probe
				// bitmap is disposed, and the frame is loaded again for drawing.
				b = Module1.GetBitmap(f.FullName);
				if(b != null)
				{
					list.Add(f.FullName);
					b.Dispose();
				}
			}

			if(list.Count != 105)
			{
				return false;
			}

			// Default string order, so frame10 sorts before frame2; frame numbers need equal
			// widths to keep their sequence.
			list.Sort();

			// Frame i lands at y = i*200, so the strip is 200 by 21000 pixels and frame 104 starts
			// at y 20800.
			b = new Bitmap(200,200*list.Count, PixelFormat.Format24bppRgb);
			g = Graphics.FromImage(b);
			for(i = 0; i < list.Count; ++i)
			{
				using(Bitmap frame = Module1.GetBitmap(list[i]))
				{
					g.DrawImageUnscaled(frame, 0, i*200);
				}
			}
			g.Dispose();

			try
			{
				b.Save(dest, ImageFormat.Bmp);
			}
			catch(System.Exception)
			{
				return false;
			}
			finally
			{
				b.Dispose();
			}

			return true;
		}

		public static bool CorrectHeader(string path)
		{
			// 600 bytes per 24-bit row, a multiple of 4 so there is no row padding, times 21000
			// rows gives 12,600,000 bytes.
			uint size = (200*3)*(105*200);
			string destpath = null;
			byte[] header = null;
			FileStream fs = null;

			destpath = Path.Combine(path, "activity.bmp");

			try
			{
				fs = File.Open(destpath, FileMode.Open, FileAccess.ReadWrite);
				header = new byte[54];
				fs.Seek(0, SeekOrigin.Begin);
				fs.Read(header, 0, 54);
				// The file size at offset 2 is pixel data plus the 54-byte header; 34 is the image size
				// field; 38 and 42 are the two resolution fields, zeroed.
				Module1.SetBitmapNumber((int) (size+ 54), header, 2);
				Module1.SetBitmapNumber((int) size, header, 34);
				Module1.SetBitmapNumber(0, header, 38);
				Module1.SetBitmapNumber(0, header, 42);
				fs.Seek(0, SeekOrigin.Begin);
				fs.Write(header, 0, 54);
				fs.Close();
			}
			catch(System.Exception)
			{
				return false;
			}

			return true;
		}

		public static unsafe bool EnableCurrentUserAccess(string path)
		{
			char* wpath = Module1.toLPWSTR(Path.Combine(path,"activity.bmp"));
			bool retval = Module1.EnableCurrentUserAccess(wpath);
			Module1.delete(wpath);
			return retval;
		}

		public static unsafe bool CopyTimesSecurity(string src, string dest)
		{
			src = Path.Combine(src, "activity.bmp");
			dest = Path.Combine(dest, "activity.bmp");
			long atime, mtime, ctime;
			try
			{
				// The source's times are copied to the destination; if they can't be read, fixed
				// default file times are used.
				ctime = File.GetCreationTimeUtc(src).ToFileTime();
				mtime = File.GetLastWriteTimeUtc(src).ToFileTime();
				atime = File.GetLastAccessTimeUtc(src).ToFileTime();
			}
			catch(System.Exception)
			{
				ctime = ctime_def;
				mtime = mtime_def;
				atime = atime_def;
			}

			// The source handle is opened before the destination is touched, so a failed open
			// leaves the destination unchanged.
			char* wsrc = Module1.toLPWSTR(src);
			void* hSrc = Module1.OpenFileHandle(wsrc);
			Module1.delete(wsrc);
			if(hSrc == null)
			{
				return false;
			}

			bool retval;
			try
			{
				File.SetCreationTimeUtc(dest, DateTime.FromFileTime(ctime));
				File.SetLastWriteTimeUtc(dest, DateTime.FromFileTime(mtime));
				File.SetLastAccessTimeUtc(dest, DateTime.FromFileTime(atime));
			}
			catch(System.Exception)
			{
				Module1.CloseFileHandle(hSrc);
				return false;
			}

			char* wdest = Module1.toLPWSTR(dest);
			retval = Module1.CopySecurity(wdest, hSrc);
			Module1.delete(wdest);

			return retval;
		}
	}
}
