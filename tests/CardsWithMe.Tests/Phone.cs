// The test's phone: one App for the whole run, on its own XDG_DATA_HOME, talking to the server
// replacement started in-process on loopback; commands go through the screen as a person types them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using CardsWithMe;
using Microsoft.AspNetCore.Builder;
using Microsoft.Phone.Controls;
using PhoneStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CardsWithMe.Tests
{
    public static class Phone
    {
        public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "cwm-tests-" + Guid.NewGuid().ToString("N"));
        public static WebApplication Server;
        public static string ServerUrl;
        public static App App;

        [ModuleInitializer]
        internal static void Start()
        {
            Screen.AskTimeout = 10000;
            Directory.CreateDirectory(DataHome);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(DataHome, true);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Server = WalletServer.WalletServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
            Server.StartAsync().Wait();
            ServerUrl = Server.Urls.First();
            Environment.SetEnvironmentVariable("CWM_SERVER_URL", ServerUrl);
            App = new App();
            Microsoft.Phone.Shell.PhoneApplicationService.Current.Launch();
            App.RootFrame.Navigate(new Uri("/Pages/MyCardsPage.xaml", UriKind.Relative));
            Idle();
        }

        public static PhoneApplicationFrame Frame { get { return App.RootFrame; } }
        public static PhoneApplicationPage Page { get { return Frame.CurrentPage; } }
        public static string PagePath { get { return Frame.CurrentSource.OriginalString.Split('?')[0]; } }

        public static void Idle() { Dispatcher.Current.RunUntilIdle(); }

        public static bool Until(Func<bool> condition, int milliseconds = 10000) { return Dispatcher.Current.RunUntil(condition, milliseconds); }

        // Runs screen commands; answers are the lines that prompts (message boxes, camera) read.
        // Answers no prompt read are dropped.
        public static List<string> Do(string commands, params string[] answers)
        {
            Screen.Type(answers);
            int from = Screen.Log.Count;
            foreach (var line in commands.Split('\n')) Screen.Execute(line);
            var input = (BlockingCollection<string>)typeof(Screen).GetField("_input", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            while (input.TryTake(out _)) { }
            return Screen.Log.Skip(from).ToList();
        }

        // Back to the list page, as a person presses Back until it shows.
        public static void Home()
        {
            while (Frame.BackStack.Count > 0) { Frame.GoBack(); Idle(); }
        }

        // Runs the start (stubs/PhoneHost) as its own process on the given data folder with these lines as its input.
        public static string Run(string dataHome, string input)
        {
            var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PhoneHost.dll"))
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.Environment["XDG_DATA_HOME"] = dataHome;
            info.Environment["CWM_SERVER_URL"] = ServerUrl;
            using (var process = Process.Start(info))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
