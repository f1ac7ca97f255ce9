/*
 * Checks the BCD entry listing and test-signing against a bcdedit stub. BCDEDIT_STORE names a copy
 * of the example store, and the stubs folder goes first on PATH so that Run's "bcdedit" resolves
 * there.
 */
using System;
using System.IO;
using Win7BootUpdater.BCD;
using Xunit;

namespace Win7BootUpdater.Tests
{
	public class BcdTests
	{
		[Fact]
		public void TestSigningIsEnabledForTheChosenEntryOnly()
		{
			string store = Path.Combine(Inputs.NewFolder(), "bcd");
			object[] entries = null;

			File.Copy(Path.Combine(Inputs.Root(), "stubs", "bcd-store.example"), store);
			Environment.SetEnvironmentVariable("BCDEDIT_STORE", store);
			Environment.SetEnvironmentVariable("PATH", Path.Combine(Inputs.Root(), "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

			entries = Module1.GetEntriesForCombo();
			Assert.Equal(2, entries.Length);
			Assert.True(((Entry) entries[1]).EnableTestSigning());
			// An identifier that names no listed entry must make EnableTestSigning return false.
			Assert.False(new Entry("identifier {00000000-0000-0000-0000-000000000000}").EnableTestSigning());

			// Listing again shows the change was stored: only the second entry now carries the
			// test-signing note.
			entries = Module1.GetEntriesForCombo();
			Assert.Equal("Windows 7 {current}", entries[0].ToString());
			Assert.Equal("Windows 7 (second copy) (test-signing on) {5189b25c-5558-4bf2-bca4-289b11bd29e2}", entries[1].ToString());
		}
	}
}
