using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

using Win7BootUpdater.BCD;

namespace Win7BootUpdater
{
	internal static class Module1
	{
		// The ids under which winload.exe's message table holds the boot message and the copyright line.
		public const uint BootMessageId = 0x2710;
		public const uint CopyrightId = 0x2711;

		private const int RT_RCDATA = 10;
		private const int RT_MESSAGETABLE = 11;

		// Index is the format number that Animation passes.
		private static readonly string[] extensions = {".png", ".bmp", ".gif", ".tif"};
		private static readonly ImageFormat[] formats = {ImageFormat.Png, ImageFormat.Bmp, ImageFormat.Gif, ImageFormat.Tiff};

		// Negative codes are success with a note, positive codes are failures.
		private static readonly Dictionary<int, string> messages = new Dictionary<int, string>
		{
			{-2, "The folder holds a ready activity.bmp"},
			{-1, "The folder holds 105 frames"},
			{1, "The file does not exist or cannot be read"},
			{2, "The file is not a PE file"},
			{3, "The file has no RCDATA resource 1"},
			{4, "The RCDATA resource 1 is not a WIM image"},
			{5, "The folder does not exist"},
			{6, "The folder holds neither 105 frames of 200x200 nor activity.bmp"},
			{7, "The file has no message table resource 1"},
			{8, "The message table lacks the boot message or the copyright line"},
			{0x51, "bcdedit could not enable test-signing for the entry"},
			{82, "Test-signing needs Windows Vista or newer"},
			{83, "bcdedit listed no boot loader entries"},
		};

		public static string bigstring()
		{
			return "Starting Windows";
		}

		public static bool IsWindowsVistaOrNewer()
		{
			return Environment.OSVersion.Version.Major >= 6;
		}

		public static string GetMessage(int code, string def)
		{
			string text = null;

			if(code == 0)
			{
				return def;
			}
			if(!messages.TryGetValue(code, out text))
			{
				text = "Error " + code;
			}
			return text;
		}

		public static string GetFileExtension(int format)
		{
			return extensions[format];
		}

		// Frames are drawn unscaled into 200px bands, so only a 200x200 image is a frame.
		public static Bitmap GetBitmap(string path)
		{
			Bitmap b = null;

			try
			{
				b = new Bitmap(path);
			}
			catch(Exception)
			{
				return null;
			}
			if(b.Width != 200 || b.Height != 200)
			{
				b.Dispose();
				return null;
			}
			return b;
		}

		public static bool IsSupportedImageFormatFile(string path)
		{
			Bitmap b = null;

			b = GetBitmap(path);
			return b != null && Array.IndexOf(formats, b.RawFormat) >= 0;
		}

		public static bool CheckActivityBmp(string path)
		{
			byte[] h = new byte[54];

			try
			{
				using(FileStream fs = File.OpenRead(path))
				{
					if(fs.Read(h, 0, h.Length) != h.Length)
					{
						return false;
					}
				}
			}
			catch(Exception)
			{
				return false;
			}
			return h[0] == 'B' && h[1] == 'M' && BitConverter.ToInt32(h, 18) == 200 &&
				BitConverter.ToInt32(h, 22) == 200*105 && BitConverter.ToInt16(h, 28) == 24;
		}

		public static int CheckBresPath(string path)
		{
			byte[] pe = null;
			byte[] wim = null;

			return ReadWim(path, out pe, out wim);
		}

		public static int CheckAnimPath(string path)
		{
			int format;

			return CheckAnimPath(path, out format);
		}

		public static int CheckWinloadPath(string path)
		{
			byte[] pe = null;
			SortedDictionary<uint, byte[]> entries = null;

			return ReadMessages(path, out pe, new List<uint[]>(), out entries);
		}

		public static object[] GetEntriesForCombo()
		{
			string listing = null;
			List<object> entries = new List<object>();
			Entry e = null;

			// bcdedit's listing has one block per entry, blocks parted by a blank line.
			if(Run("bcdedit", "/enum osloader", null, out listing) == 0)
			{
				foreach(string block in listing.Replace("\r", "").Split(new string[] {"\n\n"}, StringSplitOptions.RemoveEmptyEntries))
				{
					e = new Entry(block);
					if(e.Identifier != null)
					{
						entries.Add(e);
					}
				}
			}
			// The GUI selects index 0, so the combo needs one item even without entries.
			if(entries.Count == 0)
			{
				entries.Add(GetMessage(83, ""));
			}
			return entries.ToArray();
		}

		public static int CountSteps(bool anim, bool text, bool testsign)
		{
			throw new NotImplementedException();
		}

		public static int StartUpdateBres(string bres, string anim, bool progress)
		{
			throw new NotImplementedException();
		}

		public static int StartUpdateWinload(string winload, string message, string copyright, bool progress)
		{
			throw new NotImplementedException();
		}

		public static void SetBitmapNumber(int number, byte[] data, int offset)
		{
			throw new NotImplementedException();
		}

		public static unsafe char* toLPWSTR(string s)
		{
			throw new NotImplementedException();
		}

		public static unsafe void delete(char* s)
		{
			throw new NotImplementedException();
		}

		public static unsafe bool EnableCurrentUserAccess(char* path)
		{
			throw new NotImplementedException();
		}

		public static unsafe void* OpenFileHandle(char* path)
		{
			throw new NotImplementedException();
		}

		public static unsafe bool CopySecurity(char* dest, void* src)
		{
			throw new NotImplementedException();
		}

		// Runs a command with its output caught; its exit code, or -1 when it cannot be started.
		internal static int Run(string file, string args, string input, out string output)
		{
			ProcessStartInfo si = new ProcessStartInfo(file, args);
			Process p = null;

			output = null;
			si.UseShellExecute = false;
			si.CreateNoWindow = true;
			si.RedirectStandardOutput = true;
			si.RedirectStandardInput = input != null;
			try
			{
				p = Process.Start(si);
			}
			catch(Win32Exception)
			{
				return -1;
			}
			if(input != null)
			{
				p.StandardInput.Write(input);
				p.StandardInput.Close();
			}
			output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return p.ExitCode;
		}

		// Frames are looked for first, because Compile leaves an activity.bmp beside them.
		private static int CheckAnimPath(string path, out int format)
		{
			format = -1;
			if(!Directory.Exists(path))
			{
				return 5;
			}
			for(format = 0; format < extensions.Length; ++format)
			{
				if(Animation.CheckAnimPath(path, format))
				{
					return -1;
				}
			}
			format = -1;
			return Animation.CheckAnimPath(path, format) ? -2 : 6;
		}

		private static int ReadPE(string path, out byte[] pe)
		{
			pe = null;
			try
			{
				pe = File.ReadAllBytes(path);
			}
			catch(Exception)
			{
				return 1;
			}
			return PEHeader(pe) < 0 ? 2 : 0;
		}

		private static int ReadWim(string path, out byte[] pe, out byte[] wim)
		{
			int error;

			wim = null;
			error = ReadPE(path, out pe);
			if(error != 0)
			{
				return error;
			}
			wim = ReadResource(pe, RT_RCDATA);
			if(wim == null)
			{
				return 3;
			}
			// Every WIM image starts with this magic.
			return wim.Length >= 8 && Encoding.ASCII.GetString(wim, 0, 8) == "MSWIM\0\0\0" ? 0 : 4;
		}

		private static int ReadMessages(string path, out byte[] pe, List<uint[]> blocks, out SortedDictionary<uint, byte[]> entries)
		{
			int error;
			byte[] table = null;

			entries = null;
			error = ReadPE(path, out pe);
			if(error != 0)
			{
				return error;
			}
			table = ReadResource(pe, RT_MESSAGETABLE);
			if(table == null)
			{
				return 7;
			}
			try
			{
				entries = ReadMessageTable(table, blocks);
			}
			catch(ArgumentException)
			{
				return 8;
			}
			return entries.ContainsKey(BootMessageId) && entries.ContainsKey(CopyrightId) ? 0 : 8;
		}

		// A message table is a count of blocks, each block its first id, last id and the offset of its
		// entries; an entry is its length, its flags (1: UTF-16) and its text. Each id keeps its entry as it stands.
		internal static SortedDictionary<uint, byte[]> ReadMessageTable(byte[] table, List<uint[]> blocks)
		{
			SortedDictionary<uint, byte[]> entries = new SortedDictionary<uint, byte[]>();
			int i, n, offset, length;
			uint id;
			byte[] entry = null;

			n = BitConverter.ToInt32(table, 0);
			for(i = 0; i < n; ++i)
			{
				blocks.Add(new uint[] {BitConverter.ToUInt32(table, 4 + i*12), BitConverter.ToUInt32(table, 8 + i*12)});
				offset = BitConverter.ToInt32(table, 12 + i*12);
				for(id = blocks[i][0]; id <= blocks[i][1]; ++id)
				{
					length = BitConverter.ToUInt16(table, offset);
					entry = new byte[length];
					Array.Copy(table, offset, entry, 0, length);
					entries[id] = entry;
					offset += length;
				}
			}
			return entries;
		}

		// The file offset of the PE header, or -1 when the data is no PE file.
		private static int PEHeader(byte[] pe)
		{
			int h;

			if(pe.Length < 0x40 || pe[0] != 'M' || pe[1] != 'Z')
			{
				return -1;
			}
			h = BitConverter.ToInt32(pe, 0x3C);
			if(h < 0x40 || h > pe.Length - 24 || BitConverter.ToUInt32(pe, h) != 0x4550)
			{
				return -1;
			}
			return h;
		}

		// The first section header follows the optional header.
		private static int FirstSection(byte[] pe, int h)
		{
			return h + 24 + BitConverter.ToUInt16(pe, h + 20);
		}

		private static int RvaToOffset(byte[] pe, int rva)
		{
			int h, s, i, va;

			h = PEHeader(pe);
			s = FirstSection(pe, h);
			for(i = 0; i < BitConverter.ToUInt16(pe, h + 6); ++i, s += 40)
			{
				va = BitConverter.ToInt32(pe, s + 12);
				if(rva >= va && rva < va + Math.Max(BitConverter.ToInt32(pe, s + 8), BitConverter.ToInt32(pe, s + 16)))
				{
					return rva - va + BitConverter.ToInt32(pe, s + 20);
				}
			}
			return -1;
		}

		// The file offset of the data entry of resource 1 of the type, in its first language, or -1.
		private static int FindResource(byte[] pe, int type)
		{
			int h, root, dir, level, i, n, entry;
			// The resource data directory is the third; PE32+ has a longer optional header before them.
			int[] ids = {type, 1, -1};

			try
			{
				h = PEHeader(pe);
				root = h + 24 + (BitConverter.ToUInt16(pe, h + 24) == 0x20b ? 112 : 96) + 2*8;
				root = RvaToOffset(pe, BitConverter.ToInt32(pe, root));
				dir = root;
				for(level = 0; level < ids.Length; ++level)
				{
					if(dir < 0)
					{
						return -1;
					}
					n = BitConverter.ToUInt16(pe, dir + 12) + BitConverter.ToUInt16(pe, dir + 14);
					entry = -1;
					for(i = 0; i < n && entry < 0; ++i)
					{
						if(ids[level] < 0 || BitConverter.ToInt32(pe, dir + 16 + i*8) == ids[level])
						{
							entry = BitConverter.ToInt32(pe, dir + 20 + i*8);
						}
					}
					// Only the last level points at data; the others point at subdirectories (high bit set).
					if(entry == -1 || (entry < 0) != (level < ids.Length - 1))
					{
						return -1;
					}
					dir = root + (entry & 0x7FFFFFFF);
				}
				return dir;
			}
			catch(ArgumentException)
			{
				return -1;
			}
		}

		// The data of resource 1 of the type, or null.
		internal static byte[] ReadResource(byte[] pe, int type)
		{
			int entry, offset;
			byte[] data = null;

			entry = FindResource(pe, type);
			if(entry < 0)
			{
				return null;
			}
			try
			{
				offset = RvaToOffset(pe, BitConverter.ToInt32(pe, entry));
				data = new byte[BitConverter.ToInt32(pe, entry + 4)];
				Array.Copy(pe, offset, data, 0, data.Length);
			}
			catch(Exception)
			{
				return null;
			}
			return data;
		}
	}
}
