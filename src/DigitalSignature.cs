/*
 * Loads named byte-array resources from the embedded Win7BootUpdater.Certs resource set, creating
 * the ResourceManager on the first call.
 */
using System;
using System.Resources;
using System.Reflection;
using Microsoft.Win32;

namespace Win7BootUpdater
{
	internal class DigitalSignature
	{
		public static byte[] GetCertData(string name)
		{
			if(certs == null)
			{
				certs = new System.Resources.ResourceManager("Win7BootUpdater.Certs", Assembly.GetExecutingAssembly());
			}

			try
			{
				// A missing resource or a value that is not a byte array yields null.
				return (byte[]) certs.GetObject(name);
			}
			catch(Exception)
			{
			}

			return null;
		}

		private static bool caInstalled = false;

		private static System.Resources.ResourceManager certs = null;
	}
}
