using System;

namespace Win7BootUpdater
{
	// The steps of one Go; the GUI's progress bar follows Changed.
	internal static class Progress
	{
		public delegate void Handler(int cur, int max);

		public static event Handler Changed;

		public static void Init(int max)
		{
			Progress.max = max;
			cur = 0;
			OnChanged();
		}

		public static void Increment()
		{
			cur += 1;
			OnChanged();
		}

		private static void OnChanged()
		{
			Handler h = Changed;

			if(h != null)
			{
				h(cur, max);
			}
		}

		private static int cur, max;
	}
}
