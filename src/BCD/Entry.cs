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
			throw new NotImplementedException();
		}

		public override string ToString()
		{
			return Description + " " + Identifier;
		}

		public string Identifier;
		public string Description;
		public bool TestSigning;
	}
}
