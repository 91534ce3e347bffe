// What the sync and barcode tests share: each test starts on the list page and ends signed out with
// the settings it found; accounts and cards read and written through the server replacement's HTTP
// API; signing in and adding cards through the screen; pictures made with SkiaSharp and ZXing.Net.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Phone.Marketplace;
using PhoneStandIn;
using SkiaSharp;
using Xunit;

namespace CardsWithMe.Tests
{
    public abstract class PhoneTest : IDisposable
    {
        protected const string ListPage = "/Pages/MyCardsPage.xaml", SignInPage = "/Pages/SignInPage.xaml",
            WebAccountPage = "/Pages/WebAccountPage.xaml", EditPage = "/Pages/EditCardPage.xaml",
            CardPage = "/Pages/ShowCardPage.xaml", ScanPage = "/Pages/ScanBarCodePage.xaml", ImportPage = "/Pages/ImportCardPage.xaml";
        static readonly HttpClient Http = new HttpClient();
        static readonly string Pictures = Path.Combine(Phone.DataHome, "pictures");

        readonly Dictionary<string, object> _settings;
        // Sync status texts as the page is told of them, and the names of the finished sync actions.
        protected readonly List<string> Statuses = new List<string>(), Synced = new List<string>();
        // The addresses the frame navigated to, query included.
        protected readonly List<string> Visited = new List<string>();

        protected PhoneTest()
        {
            Drain();
            Phone.Home();
            lock (Settings) _settings = Settings.ToDictionary(p => p.Key, p => Copy(p.Value));
            SyncModel.Instance.PropertyChanged += OnStatus;
            SyncModel.Instance.WebActionEvent += OnSynced;
            Phone.Frame.Navigated += OnNavigated;
        }

        public void Dispose()
        {
            LicenseInformation.Trial = true;
            Drain();
            Phone.Until(() => Actions.Count == 0, 15000);
            SyncModel.Instance.PropertyChanged -= OnStatus;
            SyncModel.Instance.WebActionEvent -= OnSynced;
            Phone.Frame.Navigated -= OnNavigated;
            if (UserModel.Instance.IsSignedIn) UserModel.Instance.SignOut();
            Phone.Idle();
            lock (Settings) { Settings.Clear(); foreach (var p in _settings) Settings[p.Key] = Copy(p.Value); }
            IsolatedStorageSettings.ApplicationSettings.Save();
            Phone.Home();
            CardsModel.Instance.LoadMyCards();
            Phone.Idle();
        }

        void OnStatus(object sender, System.ComponentModel.PropertyChangedEventArgs e) { Statuses.Add(SyncModel.Instance.Status); }
        void OnSynced(WebAction sender, WebActionEventArgs e) { Synced.Add(sender.Name); }
        void OnNavigated(object sender, System.Windows.Navigation.NavigationEventArgs e) { Visited.Add(e.Uri.OriginalString); }

        static object Copy(object value) => value is List<int> list ? new List<int>(list) : value;

        static Dictionary<string, object> Settings => (Dictionary<string, object>)typeof(IsolatedStorageSettings)
            .GetField("_values", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(IsolatedStorageSettings.ApplicationSettings);

        // Answers a failed test left unread would answer the next test's prompts.
        static void Drain()
        {
            var input = (BlockingCollection<string>)typeof(Screen).GetField("_input", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            while (input.TryTake(out _)) { }
        }

        static List<WebAction> Actions => (List<WebAction>)typeof(SyncModel).GetField("_actions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SyncModel.Instance);

        // Until the sync model's queue is empty: every restore and backup scheduled so far has finished.
        protected static void SyncIdle() { Assert.True(Phone.Until(() => Actions.Count == 0, 15000), "sync still busy"); }

        protected static void At(string page) { Assert.True(Phone.Until(() => Phone.PagePath == page), "not on " + page + " but " + Phone.PagePath); }

        protected static string G() => Guid.NewGuid().ToString("N").Substring(0, 8);

        protected static string Message(string title, string text) => "message: " + title + ": " + text;
        protected static string Error(string text) => Message("Error", text);

        // What the screen has printed since a mark.
        protected static int Mark() => Screen.Log.Count;
        protected static List<string> Since(int mark) => Screen.Log.Skip(mark).ToList();
        protected static void Printed(int mark, string line) { Assert.True(Phone.Until(() => Since(mark).Contains(line)), "not printed: " + line); }

        // The phone's cards as its database holds them now.
        protected static List<Card> Rows() => new CardsDataContext(CardsDataContext.ConnectionString).Cards.ToList();

        protected static T Element<T>(string name) where T : class { return Phone.Page.FindName(name) as T; }

        // Signs in (from the list page, else on the sign-in page) and waits for the web-account page and
        // the sync that follows; then goes back to the list if asked.
        protected static void SignIn(User user, bool back = false)
        {
            if (Phone.PagePath == ListPage) Phone.Do("appbar Web account");
            Phone.Do("type emailTextBox " + user.Email + "\ntype passwordBox " + user.Password + "\ntap signInButton");
            At(WebAccountPage);
            SyncIdle();
            if (back) Phone.Do("back");
        }

        // Time enough for a phone started with Phone.Run to finish its sync over loopback.
        protected const string Settle = "wait 2500\n";

        // What a person types to sign in from the list page of a phone started with Phone.Run.
        protected static string SignInLines(User user)
        {
            return "appbar Web account\ntype emailTextBox " + user.Email + "\ntype passwordBox " + user.Password + "\ntap signInButton\n";
        }

        // Phone.Run with the phone's server at another address.
        protected static string Run(string serverUrl, string dataHome, string input)
        {
            string url = Phone.ServerUrl;
            Phone.ServerUrl = serverUrl;
            try { return Phone.Run(dataHome, input); }
            finally { Phone.ServerUrl = url; }
        }

        // Adds a card through the edit pages, with a photo as its front if one is given.
        protected static Card AddCard(string name, string photo = null)
        {
            Phone.Do("appbar Add");
            if (photo != null) Shoot("shootFrontImageButton", photo);
            Phone.Do("tap editCardInfoButton\ntype nameTextBox " + name + "\nappbar Save\nappbar Save");
            At(ListPage);
            Assert.Equal(name, CardsModel.Instance.MyCards[0].Name);
            return CardsModel.Instance.MyCards[0];
        }

        // Taps a shoot button on the edit page and gives the camera that photo ("" cancels); the tips
        // shown before the first photo of an install are answered too.
        protected static void Shoot(string button, string photo)
        {
            bool tips = !IsolatedStorageSettings.ApplicationSettings.ValueOrDefault("shoot_advice_shown", false);
            Phone.Do("tap " + button, tips ? new[] { "ok", photo } : new[] { photo });
        }

        // ---- the server replacement's HTTP API

        public class User { public string Email, Password, Server; }

        static string Query(User user) => "?email=" + Uri.EscapeDataString(user.Email) + "&password=" + Uri.EscapeDataString(user.Password);

        protected static XElement Get(User user, string action) => XElement.Parse(Http.GetStringAsync(user.Server + "/mobile/" + action + ".xml" + Query(user)).Result);

        // A new account on the server (the test's own unless another is named), with an address no other test uses.
        protected static User NewUser(string serverUrl = null)
        {
            var user = new User { Email = "u" + G() + G() + "@example.com", Password = "pw" + G(), Server = serverUrl ?? Phone.ServerUrl };
            Assert.NotNull(Get(user, "register").Element("user"));
            return user;
        }

        // Backs up cards to the server as another phone would (plain XML body); returns its answer.
        protected static XElement Backup(User user, XElement request)
        {
            var answer = Http.PostAsync(user.Server + "/mobile/fast_backup.xml" + Query(user), new StringContent(request.ToString())).Result;
            return XElement.Parse(answer.Content.ReadAsStringAsync().Result);
        }

        // Everything the server holds of the user's cards.
        protected static List<XElement> ServerCards(User user)
        {
            var ids = Get(user, "sign_in").Elements("card").Select(c => new XElement("card", c.Attribute("remote_id")));
            var body = new XElement("request", new XElement("cards", ids));
            var answer = Http.PostAsync(user.Server + "/mobile/fast_restore.xml" + Query(user), new StringContent(body.ToString())).Result;
            using (var zip = new GZipStream(answer.Content.ReadAsStream(), CompressionMode.Decompress))
                return XElement.Load(zip).Elements("card").ToList();
        }

        protected static string Text(XElement card, string name) => card.Elements("text").Where(t => (string)t.Attribute("name") == name).Select(t => t.Value).FirstOrDefault();

        protected static byte[] Image(XElement card, string name) => card.Elements("image").Where(t => (string)t.Attribute("name") == name).Select(t => Convert.FromBase64String(t.Value)).FirstOrDefault();

        protected static XElement CardXml(string id, long shareKey, string name, byte[] front = null)
        {
            return new XElement("card", new XAttribute("id", id), new XAttribute("created", 1000), new XAttribute("share_key", shareKey),
                new XElement("text", new XAttribute("name", "name"), name), new XElement("text", new XAttribute("name", "number"), "N-" + name),
                front == null ? null : new XElement("image", new XAttribute("name", "front_image"), Convert.ToBase64String(front)));
        }

        // A server replacement of the test's own, which it may stop.
        protected static Microsoft.AspNetCore.Builder.WebApplication StartServer()
        {
            var server = WalletServer.WalletServerApp.Create(new[] { "--urls", "http://127.0.0.1:0" });
            server.StartAsync().Wait();
            return server;
        }

        protected static void Stop(Microsoft.AspNetCore.Builder.WebApplication server)
        {
            server.StopAsync().Wait();
            ((IDisposable)server).Dispose();
        }

        // ---- pictures

        protected static string NewFile(string name)
        {
            Directory.CreateDirectory(Pictures);
            return Path.Combine(Pictures, G() + "-" + name);
        }

        // A photo of w x h: coloured noise in 2x2 blocks, which JPEG cannot squeeze much.
        protected static string Photo(int w, int h, int seed)
        {
            var random = new Random(seed);
            var pixels = new int[w * h];
            for (int y = 0; y < h; y += 2)
                for (int x = 0; x < w; x += 2)
                {
                    int c = random.Next(0x1000000) | unchecked((int)0xFF000000);
                    for (int i = y; i < y + 2 && i < h; i++)
                        for (int j = x; j < x + 2 && j < w; j++) pixels[i * w + j] = c;
                }
            using (var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque)))
            {
                System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
                return Save(bitmap, "photo.jpg", SKEncodedImageFormat.Jpeg);
            }
        }

        // A 640x480 white picture, as the scanner's camera sees it, with each code drawn at its place
        // (left, top, width, height) inside the central 240x240 that the scanner reads.
        protected static string CodePicture(params (string Text, ZXing.BarcodeFormat Format, SKRectI Box)[] codes)
        {
            using (var bitmap = new SKBitmap(640, 480))
            {
                bitmap.Erase(SKColors.White);
                foreach (var code in codes)
                {
                    var hints = new Dictionary<ZXing.EncodeHintType, object> { { ZXing.EncodeHintType.MARGIN, 0 } };
                    var matrix = new ZXing.MultiFormatWriter().encode(code.Text, code.Format, code.Box.Width, code.Box.Height, hints);
                    for (int y = 0; y < matrix.Height; y++)
                        for (int x = 0; x < matrix.Width; x++)
                            if (matrix[x, y]) bitmap.SetPixel(code.Box.Left + x, code.Box.Top + y, SKColors.Black);
                }
                return Save(bitmap, "code.png", SKEncodedImageFormat.Png);
            }
        }

        static string Save(SKBitmap bitmap, string name, SKEncodedImageFormat format)
        {
            var file = NewFile(name);
            using (var data = bitmap.Encode(format, 90))
            using (var stream = File.Create(file)) data.SaveTo(stream);
            return file;
        }

        // Reads the code in a picture (a snap of the app's barcode control), on a white margin.
        protected static (string, ZXing.BarcodeFormat) Decode(string file)
        {
            using (var picture = SKBitmap.Decode(file))
            {
                int w = picture.Width + 40, h = picture.Height + 40;
                var gray = Enumerable.Repeat((byte)255, w * h).ToArray();
                for (int y = 0; y < picture.Height; y++)
                    for (int x = 0; x < picture.Width; x++) gray[(y + 20) * w + x + 20] = picture.GetPixel(x, y).Red;
                var source = new ZXing.RGBLuminanceSource(gray, w, h, ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
                var hints = new Dictionary<ZXing.DecodeHintType, object> { { ZXing.DecodeHintType.TRY_HARDER, true } };
                var result = new ZXing.MultiFormatReader().decode(new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(source)), hints);
                return (result?.Text, result?.BarcodeFormat ?? 0);
            }
        }
    }
}
