// Small working replacement of the app's web service: the command-line start.
// dotnet run --project stubs/WalletServer -- --urls http://127.0.0.1:5080
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;

namespace WalletServer
{
	internal static class Program
	{
		public static void Main(string[] args)
		{
			WebApplication app = WalletServerApp.Create(args);
			app.Start();
			Console.WriteLine("WalletServer listening on " + String.Join(", ", app.Urls));
			app.WaitForShutdown();
		}
	}
}
