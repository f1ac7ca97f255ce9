/*
 * Checks the codes that the three path checks return. A usable input gives 0. An animation folder
 * that is usable with a note gives a negative code. Each kind of unusable input gives its own
 * positive code.
 */
using System;
using System.IO;
using Xunit;

namespace Win7BootUpdater.Tests
{
	public class CheckTests
	{
		[Fact]
		public void BootresNeedsAWimAsRcdata()
		{
			Assert.Equal(0, Module1.CheckBresPath(Inputs.Copy("bootres.dll")));
			Assert.Equal(3, Module1.CheckBresPath(Inputs.Copy("winload.exe")));
			// make.sh exists and can be read but is no PE file, so it gets 2 and not 1.
			Assert.Equal(2, Module1.CheckBresPath(Path.Combine(Inputs.Root(), "tests", "fixtures", "make.sh")));
		}

		[Fact]
		public void AnimationNeeds105FramesOrAReadyStrip()
		{
			// 104 frames are one short of the 105 needed, and no activity.bmp exists yet, so the
			// result is 6.
			string dir = Inputs.Frames(Inputs.NewFolder(), 104);

			Assert.Equal(6, Module1.CheckAnimPath(dir));
			Inputs.Frames(dir, 105);
			Assert.Equal(-1, Module1.CheckAnimPath(dir));
			Assert.True(Animation.Compile(dir, 0));
			// With a frame gone, only the activity.bmp that Compile left is usable, which gives
			// -2.
			File.Delete(Path.Combine(dir, "frame000.png"));
			Assert.Equal(-2, Module1.CheckAnimPath(dir));
			Assert.Equal(5, Module1.CheckAnimPath(Path.Combine(dir, "missing")));
			Assert.False(Animation.CheckAnimPath(Path.Combine(dir, "missing"), 0));
		}

		[Fact]
		public void WinloadNeedsBothMessages()
		{
			Assert.Equal(0, Module1.CheckWinloadPath(Inputs.Copy("winload.exe")));
			Assert.Equal(7, Module1.CheckWinloadPath(Inputs.Copy("bootres.dll")));
			Assert.Equal(1, Module1.CheckWinloadPath(Path.Combine(Inputs.Root(), "missing.exe")));
		}
	}
}
