using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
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

		// The steps that one update advances Progress by.
		private const int BresSteps = 4;
		private const int WinloadSteps = 3;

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
			{9, "Could not build activity.bmp from the animation"},
			{10, "wimlib-imagex could not unpack the WIM image"},
			{11, "Could not give activity.bmp the security of the original"},
			{12, "wimlib-imagex could not put activity.bmp into the WIM image"},
			{13, "Could not write the resource back into the file"},
			{0x51, "bcdedit could not enable test-signing for the entry"},
			{82, "Test-signing needs Windows Vista or newer"},
			{83, "bcdedit listed no boot loader entries"},
		};

		public static string DefaultBootMessage()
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
			// Disposed at once, so that checking a folder leaves no frame open.
			using(Bitmap b = GetBitmap(path))
			{
				return b != null && Array.IndexOf(formats, b.RawFormat) >= 0;
			}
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
			return (anim ? BresSteps : 0) + (text ? WinloadSteps : 0) + (testsign ? 1 : 0);
		}

		public static int StartUpdateBres(string bres, string anim, bool progress)
		{
			byte[] pe = null;
			byte[] wim = null;
			int error, format;
			string temp, wimFile, image, output;

			error = ReadWim(bres, out pe, out wim);
			if(error != 0)
			{
				return error;
			}
			error = CheckAnimPath(anim, out format);
			if(error > 0)
			{
				return error;
			}
			if(!Animation.Compile(anim, format) || !Animation.CorrectHeader(anim))
			{
				return 9;
			}
			Step(progress);

			temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			wimFile = Path.Combine(temp, "bootres.wim");
			image = Path.Combine(temp, "image");
			try
			{
				Directory.CreateDirectory(temp);
				File.WriteAllBytes(wimFile, wim);
				if(Run("wimlib-imagex", "apply \"" + wimFile + "\" 1 \"" + image + "\"", null, out output) != 0)
				{
					return 10;
				}
				Step(progress);

				// The new activity.bmp takes the security of the one it replaces.
				if(!Animation.EnableCurrentUserAccess(image) || !Animation.CopyTimesSecurity(image, anim))
				{
					return 11;
				}
				if(Run("wimlib-imagex", "update \"" + wimFile + "\" 1 --rebuild",
					"add \"" + Path.Combine(anim, "activity.bmp") + "\" /activity.bmp\n", out output) != 0)
				{
					return 12;
				}
				Step(progress);

				if(!WriteResource(bres, pe, RT_RCDATA, File.ReadAllBytes(wimFile)))
				{
					return 13;
				}
				Step(progress);
			}
			catch(IOException)
			{
				return 10;
			}
			finally
			{
				try
				{
					Directory.Delete(temp, true);
				}
				catch(Exception)
				{
				}
			}
			return 0;
		}

		public static int StartUpdateWinload(string winload, string message, string copyright, bool progress)
		{
			byte[] pe = null;
			List<uint[]> blocks = new List<uint[]>();
			SortedDictionary<uint, byte[]> entries = null;
			int error;

			error = ReadMessages(winload, out pe, blocks, out entries);
			if(error != 0)
			{
				return error;
			}
			Step(progress);

			entries[BootMessageId] = MessageEntry(message);
			entries[CopyrightId] = MessageEntry(copyright);
			Step(progress);

			if(!WriteResource(winload, pe, RT_MESSAGETABLE, WriteMessageTable(entries, blocks)))
			{
				return 13;
			}
			Step(progress);
			return 0;
		}

		public static void SetBitmapNumber(int number, byte[] data, int offset)
		{
			int i;

			for(i = 0; i < 4; ++i)
			{
				data[offset + i] = (byte) (number >> 8*i);
			}
		}

		public static unsafe char* toLPWSTR(string s)
		{
			return (char*) Marshal.StringToHGlobalUni(s);
		}

		public static unsafe void delete(char* s)
		{
			Marshal.FreeHGlobal((IntPtr) s);
		}

		public static unsafe bool EnableCurrentUserAccess(char* path)
		{
			string file = new string(path);
			FileSecurity security = null;

			try
			{
				security = File.GetAccessControl(file);
				security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,
					FileSystemRights.FullControl, AccessControlType.Allow));
				File.SetAccessControl(file, security);
			}
			catch(PlatformNotSupportedException)
			{
				// No file ACLs here, so there is nothing to grant.
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}

		// The handle is the open file, kept until CopySecurity reads its security from it; CloseFileHandle closes it.
		public static unsafe void* OpenFileHandle(char* path)
		{
			try
			{
				return (void*) GCHandle.ToIntPtr(GCHandle.Alloc(
					new FileStream(new string(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)));
			}
			catch(Exception)
			{
				return null;
			}
		}

		public static unsafe void CloseFileHandle(void* handle)
		{
			GCHandle h = GCHandle.FromIntPtr((IntPtr) handle);

			((FileStream) h.Target).Close();
			h.Free();
		}

		public static unsafe bool CopySecurity(char* dest, void* src)
		{
			FileStream file = (FileStream) GCHandle.FromIntPtr((IntPtr) src).Target;

			try
			{
				File.SetAccessControl(new string(dest), file.GetAccessControl());
			}
			catch(PlatformNotSupportedException)
			{
				// No file ACLs here, so there is nothing to copy.
			}
			catch(Exception)
			{
				return false;
			}
			finally
			{
				CloseFileHandle(src);
			}
			return true;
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

		// Reads the file and its resource 1 of the type; 0, or the code of why it cannot.
		private static int ReadResource(string path, int type, int missing, out byte[] pe, out byte[] data)
		{
			pe = null;
			data = null;
			try
			{
				pe = File.ReadAllBytes(path);
			}
			catch(Exception)
			{
				return 1;
			}
			if(PEHeader(pe) < 0)
			{
				return 2;
			}
			data = ReadResource(pe, type);
			return data == null ? missing : 0;
		}

		private static int ReadWim(string path, out byte[] pe, out byte[] wim)
		{
			int error;

			error = ReadResource(path, RT_RCDATA, 3, out pe, out wim);
			if(error != 0)
			{
				return error;
			}
			// Every WIM image starts with this magic.
			return wim.Length >= 8 && Encoding.ASCII.GetString(wim, 0, 8) == "MSWIM\0\0\0" ? 0 : 4;
		}

		private static int ReadMessages(string path, out byte[] pe, List<uint[]> blocks, out SortedDictionary<uint, byte[]> entries)
		{
			int error;
			byte[] table = null;

			entries = null;
			error = ReadResource(path, RT_MESSAGETABLE, 7, out pe, out table);
			if(error != 0)
			{
				return error;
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

		// The blocks keep their ids; each entry's offset follows from the lengths of the entries before it.
		private static byte[] WriteMessageTable(SortedDictionary<uint, byte[]> entries, List<uint[]> blocks)
		{
			MemoryStream table = new MemoryStream();
			BinaryWriter w = new BinaryWriter(table);
			int offset;
			uint id;

			w.Write(blocks.Count);
			offset = 4 + blocks.Count*12;
			foreach(uint[] block in blocks)
			{
				w.Write(block[0]);
				w.Write(block[1]);
				w.Write(offset);
				for(id = block[0]; id <= block[1]; ++id)
				{
					offset += entries[id].Length;
				}
			}
			foreach(uint[] block in blocks)
			{
				for(id = block[0]; id <= block[1]; ++id)
				{
					w.Write(entries[id]);
				}
			}
			return table.ToArray();
		}

		// A UTF-16 entry, its text ended by a null and padded to four bytes.
		private static byte[] MessageEntry(string text)
		{
			byte[] t = Encoding.Unicode.GetBytes(text + "\0");
			byte[] entry = new byte[4 + Align(t.Length, 4)];

			SetBitmapNumber(entry.Length | 1 << 16, entry, 0);
			Array.Copy(t, 0, entry, 4, t.Length);
			return entry;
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

		// The header of the section that holds the RVA, or -1.
		private static int SectionOf(byte[] pe, int rva)
		{
			int h, s, i, va;

			h = PEHeader(pe);
			s = FirstSection(pe, h);
			for(i = 0; i < BitConverter.ToUInt16(pe, h + 6); ++i, s += 40)
			{
				va = BitConverter.ToInt32(pe, s + 12);
				if(rva >= va && rva < va + Math.Max(BitConverter.ToInt32(pe, s + 8), BitConverter.ToInt32(pe, s + 16)))
				{
					return s;
				}
			}
			return -1;
		}

		private static int RvaToOffset(byte[] pe, int rva)
		{
			int s = SectionOf(pe, rva);

			return s < 0 ? -1 : rva - BitConverter.ToInt32(pe, s + 12) + BitConverter.ToInt32(pe, s + 20);
		}

		// The resource data directory is the third; PE32+ has a longer optional header before them.
		private static int ResourceDirectory(byte[] pe, int h)
		{
			return h + 24 + (BitConverter.ToUInt16(pe, h + 24) == 0x20b ? 112 : 96) + 2*8;
		}

		// The file offset of the data entry of resource 1 of the type, in its first language, or -1.
		private static int FindResource(byte[] pe, int type)
		{
			int h, root, dir, level, i, n, entry;
			int[] ids = {type, 1, -1};

			try
			{
				h = PEHeader(pe);
				root = RvaToOffset(pe, BitConverter.ToInt32(pe, ResourceDirectory(pe, h)));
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

		private static void Step(bool progress)
		{
			if(progress)
			{
				Progress.Increment();
			}
		}

		private static int Align(int n, int alignment)
		{
			return (n + alignment - 1) / alignment * alignment;
		}

		// The data goes to the end of the last section where that holds the resources and ends the file;
		// else into a new section at the end. Data that already ends that section is overwritten in place.
		private static bool WriteResource(string path, byte[] pe, int type, byte[] data)
		{
			int h, opt, n, last, entry, rva, va, offset, raw, fileAlign, sectAlign, i;
			byte[] output = null;
			uint sum;

			h = PEHeader(pe);
			opt = h + 24;
			fileAlign = BitConverter.ToInt32(pe, opt + 36);
			sectAlign = BitConverter.ToInt32(pe, opt + 32);
			n = BitConverter.ToUInt16(pe, h + 6);
			last = FirstSection(pe, h) + (n - 1)*40;
			entry = FindResource(pe, type);
			rva = BitConverter.ToInt32(pe, entry);
			if(SectionOf(pe, rva) != last && SectionOf(pe, BitConverter.ToInt32(pe, ResourceDirectory(pe, h))) != last ||
				BitConverter.ToInt32(pe, last + 20) + BitConverter.ToInt32(pe, last + 16) != pe.Length)
			{
				// The new section header must fit in the headers before the first section's data.
				if(last + 80 > BitConverter.ToInt32(pe, opt + 60))
				{
					return false;
				}
				// The new header starts from zeros, so its sizes count from none.
				Array.Clear(pe, last + 40, 40);
				SetBitmapNumber(Align(BitConverter.ToInt32(pe, last + 12) +
					Math.Max(BitConverter.ToInt32(pe, last + 8), BitConverter.ToInt32(pe, last + 16)), sectAlign), pe, last + 52);
				SetBitmapNumber(Align(pe.Length, fileAlign), pe, last + 60);
				last += 40;
				Encoding.ASCII.GetBytes(".rsrc2\0\0", 0, 8, pe, last);
				// Initialized data, readable
				SetBitmapNumber(0x40000040, pe, last + 36);
				pe[h + 6] = (byte) (n + 1);
				pe[h + 7] = (byte) ((n + 1) >> 8);
			}
			va = BitConverter.ToInt32(pe, last + 12);
			raw = BitConverter.ToInt32(pe, last + 20);
			offset = rva - va;
			if(offset < 0 || rva + BitConverter.ToInt32(pe, entry + 4) != va + BitConverter.ToInt32(pe, last + 8))
			{
				offset = Align(BitConverter.ToInt32(pe, last + 8), 8);
			}
			SetBitmapNumber(va + offset, pe, entry);
			SetBitmapNumber(data.Length, pe, entry + 4);
			SetBitmapNumber(offset + data.Length, pe, last + 8);
			SetBitmapNumber(Align(offset + data.Length, fileAlign), pe, last + 16);
			SetBitmapNumber(Align(va + offset + data.Length, sectAlign), pe, opt + 56);

			output = new byte[raw + Align(offset + data.Length, fileAlign)];
			Array.Copy(pe, output, Math.Min(pe.Length, raw + offset));
			Array.Copy(data, 0, output, raw + offset, data.Length);

			// The PE checksum: the 16-bit one's complement sum of the file, checksum field as 0, plus its length.
			SetBitmapNumber(0, output, opt + 64);
			sum = 0;
			for(i = 0; i < output.Length; i += 2)
			{
				sum += BitConverter.ToUInt16(output, i);
				sum = (sum & 0xFFFF) + (sum >> 16);
			}
			SetBitmapNumber((int) sum + output.Length, output, opt + 64);

			try
			{
				File.WriteAllBytes(path, output);
			}
			catch(Exception)
			{
				return false;
			}
			return true;
		}
	}
}
