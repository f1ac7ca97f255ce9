using System;
using System.IO;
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

			File.WriteAllBytes(Path.Combine(dir, "boot.wim"), Module1.ReadResource(File.ReadAllBytes(bres), 10));
			Assert.Equal(0, Module1.Run("wimlib-imagex", "extract " + dir + "/boot.wim 1 /activity.bmp --dest-dir=" + dir, null, out output));
			return File.ReadAllBytes(Path.Combine(dir, "activity.bmp"));
		}

		[Fact]
		public void AnimationReplacesTheStripInBootres()
		{
			string bres = Inputs.Copy("bootres.dll");
			string anim = Inputs.Frames(Inputs.NewFolder(), 105);
			string strip = Path.Combine(anim, "activity.bmp");
			byte[] bmp = null;

			Assert.Equal(0, Module1.StartUpdateBres(bres, anim, false));
			Assert.Equal(200*3*21000 + 54, new FileInfo(strip).Length);
			Assert.Equal(File.ReadAllBytes(strip), StripInWim(bres));

			// A second update, from a ready activity.bmp, rewrites the resource again.
			File.Delete(Path.Combine(anim, "frame000.png"));
			bmp = File.ReadAllBytes(strip);
			bmp[1000] ^= 0xFF;
			File.WriteAllBytes(strip, bmp);
			Assert.Equal(0, Module1.StartUpdateBres(bres, anim, false));
			Assert.Equal(bmp, StripInWim(bres));
			Assert.Equal(0, Module1.CheckBresPath(bres));
		}

		[Fact]
		public void AnimationFailsOnAFolderWithoutOne()
		{
			string bres = Inputs.Copy("bootres.dll");
			byte[] before = File.ReadAllBytes(bres);

			Assert.Equal(6, Module1.StartUpdateBres(bres, Inputs.Frames(Inputs.NewFolder(), 3), false));
			Assert.Equal(before, File.ReadAllBytes(bres));
		}
	}
}
