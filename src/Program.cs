namespace MELDEVIK.TorreTo
{
	static class Program
	{
		internal static readonly string ApiBaseUrl = Properties.Settings.Default.ApiBaseUrl;
		internal const string JsonMediaType = "application/json";

		static void Main(string[] args)
		{
			// Only an exact, case-sensitive first argument selects console mode.
			if (args.Length > 0 && args[0] == "-runasapp")
			{
				// We're running as a console application in the context of the logged-in user account that is running the desktop.
				// We will only run for a few minutes.
				TorreTo.SetUpShop();
				// Runs for 300000 ms, which is five minutes.
				System.Threading.Thread.Sleep(300000);
				TorreTo.CloseUpShop(true);
			}
			else
			{
				// Run as a service.
				System.ServiceProcess.ServiceBase.Run(new TorreTo());
			}
		}
	}
}
