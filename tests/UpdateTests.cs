/*
 * Runs both update paths on copies of the fixtures and reads the results back on their own.
 * StripInWim extracts activity.bmp from the rewritten WIM with wimlib-imagex, and Messages decodes
 * the rewritten message table. Steps hooks Progress.Changed around one update, and the tests
 * compare its count with CountSteps. The successful cases update the same copy twice, so that
 * rewriting an already rewritten file is covered too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Win7BootUpdater.Tests
{
	public class UpdateTests
	{
		// The activity.bmp of the WIM image in bootres.dll.
		private static byte[] StripInWim(string bres)
		{
			string dir = Inputs.NewFolder();
			string output = null;

			// Type 10 is RT_RCDATA, so this is the WIM image that StartUpdateBres wrote back into
			// the file.
			File.WriteAllBytes(Path.Combine(dir, "boot.wim"), Module1.ReadResource(File.ReadAllBytes(bres), 10));
			Assert.Equal(0, Module1.Run("wimlib-imagex", "extract " + dir + "/boot.wim 1 /activity.bmp --dest-dir=" + dir, null, out output));
			return File.ReadAllBytes(Path.Combine(dir, "activity.bmp"));
		}

		// Runs a successful update with Progress on; the steps it advanced, which the bar's maximum must match.
		private static int Steps(Func<int> update)
		{
			int steps = 0;
			// Each Changed call carries the current count, so steps ends as the last value
			// reached.
			Progress.Handler count = delegate(int cur, int max) { steps = cur; };

			Progress.Changed += count;
			// Resets the count to 0 before the update starts incrementing it.
			Progress.Init(0);
			Assert.Equal(0, update());
			// Unhooked because Changed is static and would keep calling this closure in later
			// updates.
			Progress.Changed -= count;
			return steps;
		}

		[Fact]
		public void AnimationReplacesTheStripInBootres()
		{
			string bres = Inputs.Copy("bootres.dll");
			string anim = Inputs.Frames(Inputs.NewFolder(), 105);
			string strip = Path.Combine(anim, "activity.bmp");
			byte[] bmp = null;
			DateTime start = DateTime.UtcNow;

			Assert.Equal(Module1.CountSteps(true, false, false), Steps(() => Module1.StartUpdateBres(bres, anim, true)));
			// A strip of 105 frames of 200 rows is 21000 rows; each row is 200 pixels at 24 bits,
			// so 600 bytes with no padding. With the 54-byte header that comes to 12,600,054
			// bytes.
			Assert.Equal(200*3*21000 + 54, new FileInfo(strip).Length);
			// The new strip takes the times of the one it replaces, which the fixture made earlier.
			Assert.True(File.GetLastWriteTimeUtc(strip) < start);
			Assert.Equal(File.ReadAllBytes(strip), StripInWim(bres));

			// A second update, from a ready activity.bmp, rewrites the resource again.
			File.Delete(Path.Combine(anim, "frame000.png"));
			// One byte past the 54-byte header is flipped, so the second WIM must hold this
			// changed strip and not the first one.
			bmp = File.ReadAllBytes(strip);
			bmp[1000] ^= 0xFF;
			File.WriteAllBytes(strip, bmp);
			Assert.Equal(0, Module1.StartUpdateBres(bres, anim, false));
			Assert.Equal(bmp, StripInWim(bres));
			// The rewritten file still passes the check, WIM magic included.
			Assert.Equal(0, Module1.CheckBresPath(bres));
		}

		[Fact]
		public void AnimationFailsOnAFolderWithoutOne()
		{
			string bres = Inputs.Copy("bootres.dll");
			byte[] before = File.ReadAllBytes(bres);

			// Three frames are neither 105 frames nor a ready strip, so the result is 6.
			Assert.Equal(6, Module1.StartUpdateBres(bres, Inputs.Frames(Inputs.NewFolder(), 3), false));
			// The folder check fails before anything is written, so the file stays byte for byte
			// the same.
			Assert.Equal(before, File.ReadAllBytes(bres));
		}

		// The texts of the message table in winload.exe, by id.
		private static SortedDictionary<uint, string> Messages(string winload)
		{
			SortedDictionary<uint, string> texts = new SortedDictionary<uint, string>();
			byte[] table = Module1.ReadResource(File.ReadAllBytes(winload), 11);

			foreach(KeyValuePair<uint, byte[]> e in Module1.ReadMessageTable(table, new List<uint[]>()))
			{
				// Byte 2 is the low byte of the flags, where 1 means UTF-16. The text follows the
				// 4-byte length and flags, and the padding nulls are trimmed.
				texts[e.Key] = (e.Value[2] == 1 ? Encoding.Unicode : Encoding.ASCII).GetString(e.Value, 4, e.Value.Length - 4).TrimEnd('\0');
			}
			return texts;
		}

		[Fact]
		public void TextReplacesBothLinesInWinload()
		{
			string winload = Inputs.Copy("winload.exe");
			SortedDictionary<uint, string> before = Messages(winload);
			SortedDictionary<uint, string> after = null;

			// A second update, with a longer text, rewrites the table again.
			foreach(string text in new string[] {"Booting", "Booting a much longer message than the one before"})
			{
				// The longer second text makes both entries grow, which moves the offsets of the
				// entries after them.
				Assert.Equal(Module1.CountSteps(false, true, false), Steps(() => Module1.StartUpdateWinload(winload, text, "(c) " + text, true)));
			}
			after = Messages(winload);
			Assert.Equal("Booting a much longer message than the one before", after[Module1.BootMessageId]);
			Assert.Equal("(c) Booting a much longer message than the one before", after[Module1.CopyrightId]);
			after.Remove(Module1.BootMessageId);
			after.Remove(Module1.CopyrightId);
			before.Remove(Module1.BootMessageId);
			before.Remove(Module1.CopyrightId);
			// The fixture's table holds two other messages, and both must survive the two updates
			// unchanged.
			Assert.Equal(2, before.Count);
			Assert.Equal(before, after);
		}

		[Fact]
		public void TextFailsOnAFileWithoutAMessageTable()
		{
			Assert.Equal(7, Module1.StartUpdateWinload(Inputs.Copy("bootres.dll"), "a", "b", false));
		}
	}
}
