using System;

namespace Win7BootUpdater.BCD
{
	// One boot loader entry of the BCD store, read from its block in the listing of bcdedit /enum osloader.
	internal class Entry
	{
		public Entry(string block)
		{
			string[] field = null;

			foreach(string line in block.Split('\n'))
			{
				field = line.Trim().Split(new char[] {' ', '\t'}, 2, StringSplitOptions.RemoveEmptyEntries);
				if(field.Length < 2)
				{
					continue;
				}
				if(field[0] == "identifier")
				{
					Identifier = field[1].Trim();
				}
				else if(field[0] == "description")
				{
					Description = field[1].Trim();
				}
				else if(field[0] == "testsigning")
				{
					TestSigning = field[1].Trim() == "Yes";
				}
			}
		}

		public bool EnableTestSigning()
		{
			string output = null;

			return Module1.Run("bcdedit", "/set " + Identifier + " testsigning on", null, out output) == 0;
		}

		public override string ToString()
		{
			// The state goes before the long identifier, so that the combo's width shows it.
			return Description + (TestSigning ? " (test-signing on) " : " ") + Identifier;
		}

		public string Identifier;
		public string Description;
		public bool TestSigning;
	}
}
