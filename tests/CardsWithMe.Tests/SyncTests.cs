// Issue 5: signing in, registering, backup, restore, the web account and signing out, against the
// server replacement; then the rules these rest on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using PhoneStandIn;
using Xunit;

namespace CardsWithMe.Tests
{
    public class SyncTests : PhoneTest
    {
        /// <summary>
        /// Wraps the cards in one section of a request; Request("new", card) gives
        /// request/new/card.
        /// </summary>
        static XElement Request(string section, params XElement[] cards) => new XElement("request", new XElement(section, cards));

        /// <summary>
        /// A card without remote_id makes the cast throw, so the test fails instead of reading
        /// zero.
        /// </summary>
        static int RemoteId(XElement card) => (int)card.Attribute("remote_id");

        [Fact]
        public void SignInChecksTheFormThenOpensTheWebAccountAndSyncs()
        {
            var user = NewUser();
            Backup(user, Request("new", CardXml("1", 5, "Remote " + G()))); // so that the restore has work
            Phone.Do("appbar Web account");
            At(SignInPage);
            Assert.Contains("task: web browser " + Phone.ServerUrl + "/forgot_password", Phone.Do("tap forgotPasswordButton"));
            Assert.Contains(Error("Email is empty"), Phone.Do("type emailTextBox \ntype passwordBox x\ntap signInButton", "ok"));
            Assert.Contains(Error("Password is empty"), Phone.Do("type emailTextBox " + user.Email + "\ntype passwordBox \ntap signInButton", "ok"));
            // Only output printed after this mark counts, so the empty-field errors above cannot
            // satisfy the check.
            int mark = Mark();
            Phone.Do("type passwordBox wrong\ntap signInButton", "ok");
            Printed(mark, Error("Wrong e-mail or password"));
            Assert.Equal(SignInPage, Phone.PagePath);
            Assert.False(UserModel.Instance.IsSignedIn);
            // An answer written with no whitespace between its elements loses none of them.
            var compact = new MemoryStream(Encoding.UTF8.GetBytes("<response><error>Wrong e-mail</error><error>or password</error></response>"));
            // Each error element becomes one line of the message, kept in order.
            Assert.Equal("Wrong e-mail\nor password", Assert.Throws<WebHandlerException>(() => new SignInHandler(null).Parse(compact)).Message);

            SignIn(user);
            Assert.Equal(user.Email, Element<TextBlock>("signedInAsTextBlock").Text);
            string final = Element<TextBlock>("syncStatusTextBlock").Text;
            // The final status is the backup's; the restore's status must appear earlier and never
            // last.
            Assert.Contains(final, new[] { "Backup completed", "Nothing to sync" });
            Assert.Equal(final, Statuses.Last());
            Assert.InRange(Statuses.IndexOf("Restore completed"), 0, Statuses.Count - 2);
            Phone.Do("back");
            Assert.Equal(ListPage, Phone.PagePath);
        }

        [Fact]
        public void RegisterNeedsThePurchaseThenChecksTheFormAndBacksUp()
        {
            var taken = NewUser();
            var user = new User { Email = "new" + G() + "@example.com", Password = "pw" + G(), Server = Phone.ServerUrl };
            string name = "Registered " + G();
            AddCard(name);
            Phone.Do("appbar Web account\ntap registerButton");
            At("/Pages/BillingPage.xaml");
            Assert.Contains("task: marketplace detail", Phone.Do("tap proceedButton"));
            Phone.Do("back");
            Assert.Equal(ListPage, Phone.PagePath);

            // Clearing the trial lets Register reach the form; finally restores trial mode for the
            // other tests.
            LicenseInformation.Trial = false;
            try
            {
                Phone.Do("appbar Web account\ntap registerButton");
                At("/Pages/RegisterPage.xaml");
                Assert.Contains(Error("Email is empty"), Phone.Do("tap registerButton", "ok"));
                Assert.Contains(Error("Password is empty"), Phone.Do("type emailTextBox " + taken.Email + "\ntap registerButton", "ok"));
                Assert.Contains(Error("Passwords do not match"), Phone.Do("type passwordBox a1\ntype confirmPasswordBox b2\ntap registerButton", "ok"));
                // Cancelling the agreement stops the registration, and the button is enabled again
                // once the phone is idle.
                var log = Phone.Do("type confirmPasswordBox a1\ntap registerButton", "cancel");
                Assert.Contains(Message("Agreement", Helper.LoadResourceTextFile("eula")), log);
                Phone.Idle();
                Assert.True(Element<Button>("registerButton").IsEnabled);
                int mark = Mark();
                // The first ok accepts the agreement and the second dismisses the server's error.
                Phone.Do("tap registerButton", "ok", "ok");
                Printed(mark, Error("This e-mail is already registered"));
                Assert.False(UserModel.Instance.IsSignedIn);

                Phone.Do("type emailTextBox " + user.Email + "\ntype passwordBox " + user.Password + "\ntype confirmPasswordBox " + user.Password + "\ntap registerButton", "ok");
                At(WebAccountPage);
            }
            finally { LicenseInformation.Trial = true; }
            SyncIdle();
            Assert.Equal(user.Email, Element<TextBlock>("signedInAsTextBlock").Text);
            Assert.Contains(ServerCards(user), c => Text(c, "name") == name);
            Phone.Do("back");
            Assert.Equal(ListPage, Phone.PagePath);
        }

        [Fact]
        public void BackupSendsNewEditedAndDeletedCardsAndTheServerHoldsThePhonesCards()
        {
            var user = NewUser();
            string g = G();
            SignIn(user, true);
            AddCard("Kept " + g, Photo(320, 240, 11));
            AddCard("Edited " + g);
            AddCard("Deleted " + g);
            SyncIdle();
            // The newest card shows first, so index 1 is the Edited card and, after the edit,
            // index 0 is still the Deleted one.
            Phone.Do("hold coverFlow 1 edit\ntap editCardInfoButton\ntype nameTextBox Renamed " + g + "\nappbar Save\nappbar Save\nhold coverFlow 0 delete", "ok");
            Phone.Do("appbar Web account\nappbar Sync");
            SyncIdle();

            var rows = Rows();
            Assert.DoesNotContain(rows, r => r.Name == "Deleted " + g);
            var mine = rows.Where(r => r.UserId == UserModel.Instance.UserId).ToList();
            // The user's sample cards also sit on the server, so only names carrying this test's
            // suffix are compared; a name can be null.
            Assert.Equal(new[] { "Kept " + g, "Renamed " + g }, mine.Select(r => r.Name).Where(n => n != null && n.EndsWith(g)).OrderBy(n => n));
            // After a completed sync no row keeps its modified or deleted mark.
            Assert.All(mine, r => Assert.Equal((0, 0), (r.Modified, r.Deleted)));
            var server = ServerCards(user);
            Assert.Equal(mine.Select(r => r.RemoteId).OrderBy(i => i), server.Select(RemoteId).OrderBy(i => i));
            foreach (var r in mine)
            {
                var c = server.Single(s => RemoteId(s) == r.RemoteId);
                // A card with no name comes back from the server as empty text.
                Assert.Equal(r.Name ?? "", Text(c, "name"));
                Assert.Equal(r.FrontImage?.ToArray(), Image(c, "front_image"));
                Assert.Equal(r.BackImage?.ToArray(), Image(c, "back_image"));
            }
        }

        [Fact]
        public void ASecondPhoneSigningInGetsTheCardsTextsAndImages()
        {
            var user = NewUser();
            string name = "Restored" + G();
            SignIn(user, true);
            var front = AddCard(name, Photo(800, 600, 12)).FrontImage;
            SyncIdle();

            // The second phone's own three sample cards are newer, so the restored card comes after them.
            var output = Phone.Run(NewFile("phone"), SignInLines(user) + Settle + "back\nshow\ntap coverFlow 3\nshow\n");
            // The 800x600 shot is kept at 640x480, and the restored image has the same byte count
            // as the one the first phone stored.
            Assert.Contains("    [3] [jpeg 640x480 " + front.Length + " bytes]", output);
            Assert.Contains("PageTitle TextBlock \"" + name + "\"", output);
            Assert.Contains("frontImage Image [jpeg 640x480 " + front.Length + " bytes]", output);
        }

        [Fact]
        public void SyncOnTheWebAccountRestoresThenBacksUp()
        {
            var user = NewUser();
            SignIn(user);
            Statuses.Clear();
            Synced.Clear();
            Phone.Do("appbar Sync");
            SyncIdle();
            // Restore always runs before backup, and with nothing new on either side each reports
            // it.
            Assert.Equal(new[] { "fast_restore", "fast_backup" }, Synced);
            Assert.Equal(new[] { "Nothing to restore", "Nothing to sync" }, Statuses);
            Assert.Equal("Nothing to sync", Element<TextBlock>("syncStatusTextBlock").Text);
        }

        [Fact]
        public void WithTheServerStoppedSyncFailsAndThePhoneGoesOn()
        {
            // This test gets its own server, so stopping it leaves the shared one running; the
            // home file carries the phone's state across runs.
            var server = StartServer();
            string url = server.Urls.First(), home = NewFile("phone");
            var user = NewUser(url);
            Assert.Contains("page: " + WebAccountPage, Run(url, home, SignInLines(user) + Settle));
            Stop(server);

            var output = Run(url, home, "appbar Add\ntap editCardInfoButton\ntype nameTextBox Offline\nappbar Save\nappbar Save\n" + Settle +
                "appbar Web account\nshow\nappbar Sync\n" + Settle + "show\nback\nshow\n");
            // The sync at start and the one from the Sync button both fail, and the page shows it
            // each time.
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("syncStatusTextBlock TextBlock \"Sync failed\"")));
            // The card added offline is still on the phone as the fourth card.
            Assert.Contains("    [3] ", output);
            Assert.EndsWith("closed", output.Trim());
            Assert.DoesNotContain("unhandled", output);
        }

        [Fact]
        public void SignOutAsksThenReturnsToTheListAndKeepsTheEmail()
        {
            var user = NewUser();
            SignIn(user);
            Assert.Contains(Message(AppResources.SignOutTitle, AppResources.SignOutText), Phone.Do("tap signOutButton", "cancel"));
            Assert.Equal(WebAccountPage, Phone.PagePath);
            Assert.True(UserModel.Instance.IsSignedIn);
            Phone.Do("tap signOutButton", "ok");
            Assert.Equal(ListPage, Phone.PagePath);
            Assert.False(UserModel.Instance.IsSignedIn);
            Phone.Do("appbar Web account");
            Assert.Equal(SignInPage, Phone.PagePath);
            Assert.Equal(user.Email, Element<TextBox>("emailTextBox").Text);
            Assert.Equal("", Element<PasswordBox>("passwordBox").Password);
        }

        [Fact]
        public void StartAndComingBackEachScheduleASync()
        {
            var user = NewUser();
            SignIn(user);
            Synced.Clear();
            // A launch schedules a sync just as reactivating does below.
            PhoneApplicationService.Current.Launch();
            SyncIdle();
            Assert.Equal(new[] { "fast_restore", "fast_backup" }, Synced);
            Synced.Clear();
            Phone.Do("deactivate\nactivate");
            SyncIdle();
            Assert.Equal(new[] { "fast_restore", "fast_backup" }, Synced);
        }

        [Fact]
        public void ABackupStillUnderWayWhenThePhoneClosesIsHandledAtTheNextStart()
        {
            var user = NewUser();
            string home = NewFile("phone");
            using (var relay = new Relay())
            {
                Assert.Contains("page: " + WebAccountPage, Run(relay.Url, home, SignInLines(user) + Settle));
                // From here the relay answers nothing, so the backup sent after adding a card is
                // still open when this run closes.
                relay.Hold = true;
                Run(relay.Url, home, "appbar Add\nappbar Save\n" + Settle);
                // The held request is the backup, and its body starts with the gzip magic.
                Assert.Equal(("/mobile/fast_backup.xml", true), relay.Held());
                relay.Hold = false;
                // Releasing the hold lets the next start reach the server.
                Run(relay.Url, home, Settle);
            }
            // The sample cards and the new one, each once: the held backup's reply was applied at the next
            // start, so that start's own backup found nothing new to send again.
            Assert.Equal(4, ServerCards(user).Count);
        }

        // ---- rules

        [Fact]
        public void BackupOfAnEditedCardSendsOnlyTheChangedGroups()
        {
            var user = NewUser();
            string name = "Groups " + G();
            SignIn(user, true);
            AddCard(name, Photo(320, 240, 21));
            SyncIdle();
            int id = RemoteId(ServerCards(user).Single(c => Text(c, "name") == name));
            // One change addressed to the card by its remote id, as another phone would send it.
            XElement Changed(XElement change) => new XElement("card", new XAttribute("remote_id", id), change);

            // Another phone changes the front; this one then changes the name: the front stays the other's.
            var other = File.ReadAllBytes(Photo(100, 80, 22));
            Backup(user, Request("modified", Changed(new XElement("image", new XAttribute("name", "front_image"), Convert.ToBase64String(other)))));
            Phone.Do("hold coverFlow 0 edit\ntap editCardInfoButton\ntype nameTextBox " + name + "2\nappbar Save\nappbar Save");
            SyncIdle();
            var held = ServerCards(user).Single(c => RemoteId(c) == id);
            Assert.Equal(name + "2", Text(held, "name"));
            Assert.Equal(other, Image(held, "front_image"));

            // Another phone changes the name; this one then shoots the back: the name stays the other's.
            Backup(user, Request("modified", Changed(new XElement("text", new XAttribute("name", "name"), "Elsewhere"))));
            Phone.Do("hold coverFlow 0 edit");
            Shoot("shootBackImageButton", Photo(200, 150, 23));
            // The back image is copied before Save, since the check runs after the edit ends.
            var back = CardsModel.Instance.EditedCard.BackImage.ToArray();
            Phone.Do("appbar Save");
            SyncIdle();
            held = ServerCards(user).Single(c => RemoteId(c) == id);
            Assert.Equal("Elsewhere", Text(held, "name"));
            Assert.Equal(back, Image(held, "back_image"));
        }

        [Fact]
        public void RestoreFetchesOnlyTheCardsNotAlreadyOnThePhone()
        {
            var user = NewUser();
            string g = G();
            SignIn(user, true);
            AddCard("Here " + g);
            SyncIdle();
            int here = RemoteId(ServerCards(user).Single(c => Text(c, "name") == "Here " + g));
            int there = RemoteId(Backup(user, Request("new", CardXml("1", 6, "There " + g))).Element("new").Element("card"));
            // Signing out and in again runs a full restore against rows already present.
            Phone.Do("appbar Web account\ntap signOutButton", "ok");
            SignIn(user);

            var rows = Rows();
            // The card already on the phone is not fetched a second time.
            Assert.Single(rows, r => r.RemoteId == here);
            Assert.Single(rows, r => r.RemoteId == there);
            // The phone ends with exactly the server's cards for this user.
            Assert.Equal(ServerCards(user).Count, rows.Count(r => r.UserId == UserModel.Instance.UserId));
            Assert.Contains(CardsModel.Instance.MyCards, c => c.Name == "There " + g);
        }

        [Fact]
        public void SigningOutDropsTheSyncStillQueued()
        {
            var user = NewUser();
            SignIn(user);
            Synced.Clear();
            var page = Phone.Page;
            // Sync, then sign out at once, before the phone has run what Sync queued.
            Screen.Type("ok");
            // Both clicks are raised in one turn, so no queued sync work can run between them.
            page.ApplicationBar.Buttons.Single(b => b.Text == "Sync").RaiseClick();
            ((Button)page.FindName("signOutButton")).RaiseClick();
            SyncIdle();
            At(ListPage);
            // The restore went out, and the backup queued behind it was dropped by signing out.
            Assert.Equal(new[] { "fast_restore" }, Synced);
        }

        // A loopback relay to the test's server that, when asked, holds every connection instead: the
        // request is read and never answered, so it is still under way when the phone closes.
        sealed class Relay : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port.
            /// </summary>
            readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            readonly Uri _server = new Uri(Phone.ServerUrl);
            readonly List<TcpClient> _held = new List<TcpClient>();
            /// <summary>
            /// Set on the test thread and read on the accept loop.
            /// </summary>
            public volatile bool Hold;

            public Relay()
            {
                _listener.Start();
                Task.Run(async () =>
                {
                    // The loop ends when Dispose stops the listener and the pending accept fails.
                    for (TcpClient client; (client = await _listener.AcceptTcpClientAsync()) != null;)
                        if (Hold) lock (_held) _held.Add(client); else _ = Pipe(client);
                });
            }

            public string Url => "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;

            async Task Pipe(TcpClient client)
            {
                using (client)
                using (var server = new TcpClient())
                {
                    await server.ConnectAsync(_server.Host, _server.Port);
                    // Whichever direction ends first closes both connections when they are
                    // disposed.
                    await Task.WhenAny(client.GetStream().CopyToAsync(server.GetStream()), server.GetStream().CopyToAsync(client.GetStream()));
                }
            }

            // The one held request's path, and whether its body is gzip.
            public (string, bool) Held()
            {
                // Exactly one connection must be held, or Single throws.
                var stream = _held.Single().GetStream();
                var got = new List<byte>();
                int body = -1;
                // Reads the headers up to the blank line, then only two body bytes; headers of 200
                // bytes stop the read at 202.
                for (int b; (body < 0 || got.Count < body + 2) && (b = stream.ReadByte()) >= 0;)
                {
                    got.Add((byte)b);
                    if (body < 0 && Encoding.ASCII.GetString(got.ToArray()).EndsWith("\r\n\r\n")) body = got.Count;
                }
                // From a request line like "POST /mobile/fast_backup.xml?x HTTP/1.1" this keeps
                // the path without the query; body > 0 rules out a connection closed before the
                // headers ended.
                return (Encoding.ASCII.GetString(got.ToArray()).Split(' ')[1].Split('?')[0], body > 0 && got.Count == body + 2 && got[body] == 0x1f && got[body + 1] == 0x8b);
            }

            public void Dispose()
            {
                _listener.Stop();
                // Disposing the held clients closes their connections, which were never answered.
                lock (_held) _held.ForEach(c => c.Dispose());
            }
        }
    }
}
