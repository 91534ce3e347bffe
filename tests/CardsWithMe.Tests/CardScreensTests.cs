// Issue 4: the card screens driven as a person types at the screen: list, add, open, edit, delete,
// read me, about, rate prompt; and the first start and restarts as separate runs of the start.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PhoneStandIn;
using Xunit;

namespace CardsWithMe.Tests
{
    public class CardScreensTests
    {
        /// <summary>
        /// Paths of the list page and the card page, which the tests compare with Phone.PagePath
        /// after each script of commands.
        /// </summary>
        const string List = "/Pages/MyCardsPage.xaml", Show = "/Pages/ShowCardPage.xaml";
        /// <summary>
        /// The model is one shared instance, so each test deletes or destroys the cards it adds, so
        /// that later tests see the list they expect.
        /// </summary>
        static CardsModel Model { get { return CardsModel.Instance; } }

        /// <summary>
        /// Looks up a named element on whatever page is current; the cast throws if the element has
        /// another type.
        /// </summary>
        static T Named<T>(string name) where T : class { return (T)Phone.Page.FindName(name); }

        /// <summary>
        /// Values of the rows on the card's info list, in shown order; the Cast throws if an item
        /// is not a CardInfoItem.
        /// </summary>
        static string[] InfoValues() { return Named<ListBox>("cardInfoListBox").ItemsSource.Cast<CardInfoItem>().Select(i => i.Value).ToArray(); }

        // The lines printed by the nth "show" of a run's output.
        static List<string> Shown(string output, int nth)
        {
            // Output may have Windows line endings, so each line loses a trailing carriage return
            // before the exact comparisons below.
            var lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            // Index of the nth echoed "> show" line; ElementAt throws if the run printed fewer
            // shows, e.g. nth 1 when only one show was sent.
            int at = lines.Select((l, i) => l == "> show" ? i : -1).Where(i => i >= 0).ElementAt(nth);
            // Keeps the lines after that echo up to the next echoed command (the next line
            // beginning with "> "), so one show's dump is isolated.
            return lines.Skip(at + 1).TakeWhile(l => !l.StartsWith("> ")).ToList();
        }

        /// <summary>
        /// The indexed entries of a dump, indented four spaces, such as the cards of the list or
        /// the rows of the info list.
        /// </summary>
        static List<string> Items(List<string> shown) { return shown.Where(l => l.StartsWith("    [")).ToList(); }

        // A fresh phone (an empty data folder) for the runs of one test, removed afterwards.
        static void OnFreshPhone(Action<string> test)
        {
            // A Guid in "N" form gives a new folder name per call, so runs of different tests
            // never share stored cards or settings.
            var dir = Path.Combine(Path.GetTempPath(), "cwm-run-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The folder is deleted recursively even when the test throws, so a failed test leaves
            // no data for the next one.
            try { test(dir); }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void FirstStartShowsTheThreeSampleCardsAndTheBarsAndBackCloses()
        {
            string output = null;
            // Phone.Run starts the app in that folder and feeds it the script; the text it prints
            // comes back and is kept for the asserts.
            OnFreshPhone(home => output = Phone.Run(home, "show\nback\nshow\n"));
            var shown = Shown(output, 0);
            Assert.Equal("page: " + List, shown[0]);
            var items = Items(shown);
            Assert.Equal(3, items.Count);
            // Each of the three sample cards is shown in the list with a jpeg image.
            Assert.All(items, i => Assert.Contains("[jpeg ", i));
            Assert.Contains("  app bar: Add | Web account", shown);
            Assert.Contains("  menu: Scan QR code | How to use | Info", shown);
            // The second show comes after the back that closes the app, and the run's output ends
            // at "closed", so that show is never echoed.
            Assert.EndsWith("> back\nclosed", output.Replace("\r", "").TrimEnd());
        }

        [Fact]
        public void CardsEditsDeletionsAndSettingsSurviveRestarts()
        {
            OnFreshPhone(home =>
            {
                // First run: add a card, answer the shooting advice, fill in its info and save
                // twice, once leaving the info page and once saving the card on the edit page.
                var first = Phone.Run(home,
                    "appbar Add\ntap shootFrontImageButton\nok\n\ntap editCardInfoButton\ntype nameTextBox Restart Club\n" +
                    "type numberTextBox 12345\ntype noteTextBox keep me\nappbar Save\nappbar Save\n");
                Assert.Contains("message: Tips: ", first);
                // Second run of the same folder: opens the card added before, edits it again, goes
                // back and deletes the list's second card after confirming.
                var second = Phone.Run(home,
                    "show\ntap coverFlow 0\ntap cardInfoButton\nshow\nappbar Edit\ntap shootBackImageButton\n\n" +
                    "tap editCardInfoButton\ntype nameTextBox Renamed Club\nappbar Save\nappbar Save\nback\nhold coverFlow 1 delete\nok\n");
                var items = Items(Shown(second, 0));
                // Three samples plus the card added in the first run, which is listed first.
                Assert.Equal(4, items.Count);
                Assert.Contains("no_front_image", items[0]);
                Assert.Equal(new[] { "    [0] \"Restart Club\"", "    [1] \"12345\"", "    [2] \"keep me\"" }, Items(Shown(second, 1)));
                Assert.DoesNotContain("message: Tips", second); // the advice was shown once, in the first run
                // Third run: the rename and the deletion made in the second run must both be read
                // back from the folder.
                var third = Phone.Run(home, "show\ntap coverFlow 0\ntap cardInfoButton\nshow\n");
                items = Items(Shown(third, 0));
                Assert.Equal(3, items.Count);
                // Only the two samples left show a jpeg in the list; the added card does not.
                Assert.Equal(2, items.Count(i => i.Contains("[jpeg ")));
                Assert.Equal(new[] { "    [0] \"Renamed Club\"", "    [1] \"12345\"", "    [2] \"keep me\"" }, Items(Shown(third, 1)));
            });
        }

        [Fact]
        public void AddACardThroughTheEditPages()
        {
            // Tests that share the running app start from Phone.Home rather than a fresh folder.
            Phone.Home();
            int n = Model.MyCards.Count;
            // A random suffix keeps the name unique, so the stored read-back cannot match a card
            // left by another test.
            var name = "Coffee " + Guid.NewGuid().ToString("N").Substring(0, 8);
            Phone.Do("appbar Add\ntap editCardInfoButton\ntype nameTextBox " + name + "\ntype numberTextBox 4711\n" +
                "type holderTextBox Ann Smith\ntype phoneTextBox 555-0100\ntype webSiteTextBox coffee.example\n" +
                "type addressTextBox 1 Main St\ntype noteTextBox gold\nappbar Save\nappbar Save");
            Assert.Equal(List, Phone.PagePath);
            Assert.Equal(n + 1, Model.MyCards.Count);
            // A card just added is first in MyCards.
            var c = Model.MyCards[0];
            // The cover flow's first item is bound to that same object, so the list follows the
            // model without being rebuilt.
            Assert.Same(c, CardKit.Flow.Containers[0].DataContext);
            Assert.Equal(new[] { name, "4711", "Ann Smith", "555-0100", "coffee.example", "1 Main St", "gold" },
                new[] { c.Name, c.Number, c.Holder, c.Phone, c.WebSite, c.Address, c.Note });
            // CardKit.Other reads on a new thread whose context reads the database afresh, so this
            // checks what was stored, not the object in memory.
            Assert.Equal(name, CardKit.Other(() => Model.CardById(c.Id)).Name);
            Model.DeleteCard(c);
        }

        [Fact]
        public void CancelOnTheInfoAndEditPagesLeavesTheCardAsItWas()
        {
            Phone.Home();
            int n = Model.MyCards.Count;
            // Cancel on the info page returns to the edit page and drops the typed name.
            Phone.Do("appbar Add\ntap editCardInfoButton\ntype nameTextBox Never Saved\nappbar Cancel");
            Assert.Equal("/Pages/EditCardPage.xaml", Phone.PagePath);
            // The edited card is a new one, so its name stays null when nothing was saved into it.
            Assert.Null(Model.EditedCard.Name);
            Phone.Do("appbar Cancel");
            Assert.Equal(List, Phone.PagePath);
            Assert.Equal(n, Model.MyCards.Count);

            // A card added through CardKit becomes the first item of the list, so "coverFlow 0"
            // below targets it.
            var c = CardKit.Add("cancel me");
            // Save on the info page only changes the edit page's copy, and Cancel there discards
            // it.
            Phone.Do("hold coverFlow 0 edit\ntap editCardInfoButton\ntype nameTextBox Changed\nappbar Save\nappbar Cancel");
            Assert.Equal(List, Phone.PagePath);
            Assert.Equal("cancel me", c.Name);
            Assert.Equal("cancel me", CardKit.Other(() => Model.CardById(c.Id)).Name);
            Model.DeleteCard(c);
        }

        [Fact]
        public void OpenACardByTapOrHoldShowsItsFacesInfoAndCodeAndMovesItUp()
        {
            Phone.Home();
            // The empty card is added last, so it is item 0 and "open a" is item 1.
            var a = CardKit.Add("open a", number: "77", front: true);
            var empty = CardKit.Add(null);
            Phone.Do("tap coverFlow 1");
            Assert.Equal(Show, Phone.PagePath);
            Assert.Same(a, Model.CurrentCard);
            Image front = Named<Image>("frontImage"), back = Named<Image>("backImage");
            Assert.Contains("frontImage Image [jpeg ", string.Join("\n", Phone.Do("show")));
            // A new card page shows the front face; each tap on the visible face swaps the two
            // opacities.
            Assert.Equal(new[] { 1.0, 0.0 }, new[] { front.Opacity, back.Opacity });
            Phone.Do("tap frontImage");
            Assert.Equal(new[] { 0.0, 1.0 }, new[] { front.Opacity, back.Opacity });
            Phone.Do("tap backImage");
            Assert.Equal(new[] { 1.0, 0.0 }, new[] { front.Opacity, back.Opacity });
            Phone.Do("tap cardInfoButton");
            // Only filled fields are listed: the name and the number.
            Assert.Equal(new[] { "open a", "77" }, InfoValues());
            Phone.Do("tap barCodeButton");
            // The card has no bar code, so the text block telling so is shown and the code panel
            // is hidden.
            Assert.Equal(1.0, Named<TextBlock>("noBarCodePanel").Opacity);
            Assert.Equal(AppResources.NoBarCodeText, Named<TextBlock>("noBarCodePanel").Text);
            Assert.Equal(0.0, Named<FrameworkElement>("barCodePanel").Opacity);

            // Holding an item and choosing "open" opens the card like a tap does.
            Phone.Do("back\nhold coverFlow 0 open\ntap cardInfoButton");
            Assert.Equal(Show, Phone.PagePath);
            Assert.Same(empty, Model.CurrentCard);
            // A card with no fields shows one placeholder row.
            Assert.Equal(new[] { "This entry is empty." }, InfoValues());
            Phone.Do("back");
            Model.LoadMyCards(); // as the list is built at the next start
            // Opening moved both cards up to the two most recently used; sorting by Id compares
            // them as a pair without fixing which comes first.
            Assert.Equal(new[] { a, empty }.OrderBy(c => c.Id), Model.MyCards.Take(2).OrderBy(c => c.Id));
            // Destroy also reloads the list, so the next test sees it without these cards.
            CardKit.Destroy(a, empty);
        }

        [Fact]
        public void CardInfoActionsLaunchTheCallBrowserAndMaps()
        {
            Phone.Home();
            var c = CardKit.Add("actions", phone: "555-0100", web: "shop.example", address: "1 Main St");
            Phone.Do("tap coverFlow 0\ntap cardInfoButton");
            // Rows are name, phone, web site and address; the name row launches nothing, so five
            // taps give four tasks, and tapping the phone twice calls twice.
            var log = Phone.Do("tap cardInfoListBox 0\ntap cardInfoListBox 1\ntap cardInfoListBox 1\ntap cardInfoListBox 2\ntap cardInfoListBox 3");
            // A web site without a scheme is opened as http with a trailing slash, as the log
            // shows.
            Assert.Equal(new[] { "task: phone call 555-0100", "task: phone call 555-0100", "task: web browser http://shop.example/", "task: maps 1 Main St" },
                log.Where(l => l.StartsWith("task:")));
            // Later log entries are only those made by the one Execute call below.
            int from = Screen.Log.Count;
            // A value that already has the https scheme is opened as given.
            new CardInfoItem { Name = "WebSite", Value = "https://shop.example/a" }.Execute();
            Assert.Equal("task: web browser https://shop.example/a", Screen.Log.Skip(from).Single());
            Phone.Home();
            Model.DeleteCard(c);
        }

        [Fact]
        public void EditFromTheListAndFromTheCardPageShowsTheSavedChanges()
        {
            Phone.Home();
            var c = CardKit.Add("edit me", front: true);
            // "edit" from the list opens the edit page; a card without a back image shows the
            // placeholder file.
            var shown = string.Join("\n", Phone.Do("hold coverFlow 0 edit\nshow"));
            Assert.Contains("frontImage Image [jpeg ", shown);
            Assert.Contains("backImage Image [file /Images/no_back_image.jpg]", shown);
            Phone.Do("tap editCardInfoButton\ntype nameTextBox Edited Once\nappbar Save\nappbar Save");
            Assert.Equal(List, Phone.PagePath);
            Assert.Equal("Edited Once", c.Name);
            // The edit is copied into the same Card object, which the cover flow still shows.
            Assert.Same(c, CardKit.Flow.Containers[0].DataContext);

            // Edited from the card page, saving returns to that page with its title and info
            // refreshed.
            Phone.Do("tap coverFlow 0\nappbar Edit\ntap editCardInfoButton\ntype nameTextBox Edited Twice\ntype noteTextBox n2\nappbar Save\nappbar Save");
            Assert.Equal(Show, Phone.PagePath);
            Assert.Equal("Edited Twice", Named<TextBlock>("PageTitle").Text);
            Assert.Equal(new[] { "Edited Twice", "n2" }, InfoValues());
            Assert.Equal("Edited Twice", CardKit.Other(() => Model.CardById(c.Id)).Name);
            Phone.Home();
            Model.DeleteCard(c);
        }

        [Fact]
        public void DeleteFromTheListAndFromTheCardPageAsksFirst()
        {
            Phone.Home();
            var a = CardKit.Add("delete a");
            // The second argument answers the message box the script raises; cancel keeps the
            // card.
            var log = Phone.Do("hold coverFlow 0 delete", "cancel");
            Assert.Contains("message: " + AppResources.DeleteCardTitle + ": " + AppResources.DeleteCardText, log);
            Assert.Same(a, Model.MyCards[0]);
            Phone.Do("hold coverFlow 0 delete", "ok");
            Assert.DoesNotContain(a, Model.MyCards);
            // The card never got a remote id, so it is removed from the store, not just flagged.
            Assert.Null(CardKit.Other(() => Model.CardById(a.Id)));

            var b = CardKit.Add("delete b");
            // Delete from the card page asks the same question; cancel stays on the card page.
            log = Phone.Do("tap coverFlow 0\nappbar Delete", "cancel");
            Assert.Contains("message: " + AppResources.DeleteCardTitle + ": " + AppResources.DeleteCardText, log);
            Assert.Equal(Show, Phone.PagePath);
            Phone.Do("appbar Delete", "ok");
            Assert.Equal(List, Phone.PagePath);
            Assert.DoesNotContain(b, Model.MyCards);
            Assert.DoesNotContain(CardKit.Flow.Containers, x => x.DataContext == b);
            Assert.Null(CardKit.Other(() => Model.CardById(b.Id)));
        }

        [Fact]
        public void HowToUseAndInfoShowTheirTextsAndBackReturnsToTheKeptList()
        {
            Phone.Home();
            // The list page object is kept on the back stack and is the same object shown again
            // after each back.
            var list = Phone.Page;
            var log = Phone.Do("appbar How to use\nshow");
            Assert.Equal("/Pages/ReadMePage.xaml", Phone.PagePath);
            Assert.Same(list, Phone.Frame.BackStack.Last().Key);
            foreach (var t in new[] { AppResources.ReadMeText1, AppResources.ReadMeText2, AppResources.ReadMeText3 })
                Assert.Contains(log, l => l.Contains("\"" + t + "\""));
            Phone.Do("back");
            Assert.Same(list, Phone.Page);
            log = Phone.Do("appbar Info\nshow");
            Assert.Equal("/Pages/AboutPage.xaml", Phone.PagePath);
            Assert.Contains(log, l => l.Contains("\"" + AppResources.VersionText + "\""));
            Assert.Contains(log, l => l.Contains("\"" + AppResources.CopyrightText + "\""));
            Phone.Do("back");
            Assert.Same(list, Phone.Page);
        }

        // Arrives on the list page again, as after coming back from another page.
        static List<string> Arrive(string answer = "cancel") { return Phone.Do("appbar Info\nback", answer); }

        /// <summary>
        /// Saves both rate settings before the test and writes them back and saves in the finally,
        /// so the other rate test and later runs start from the same values.
        /// </summary>
        static void WithRateSettings(Action<IsolatedStorageSettings> test)
        {
            Phone.Home();
            var s = IsolatedStorageSettings.ApplicationSettings;
            var time = s.ValueOrDefault("rate_it_time", DateTime.MinValue);
            var done = s.ValueOrDefault("rate_it_done", false);
            try { test(s); }
            finally { s["rate_it_time"] = time; s["rate_it_done"] = done; s.Save(); }
        }

        /// <summary>
        /// Start of the logged rate prompt message.
        /// </summary>
        const string Ask = "message: Review: ";

        [Fact]
        public void RatePromptFirstArrivalStoresTheTimeAndCancelAsksAgainTwoDaysLater()
        {
            WithRateSettings(s =>
            {
                s["rate_it_done"] = false;
                // With no stored time, the first arrival stores the current time and does not ask.
                s["rate_it_time"] = DateTime.MinValue;
                var start = DateTime.Now;
                Assert.DoesNotContain(Arrive(), l => l.StartsWith(Ask));
                Assert.InRange(s.ValueOrDefault("rate_it_time", DateTime.MinValue), start, DateTime.Now);
                // One day after the stored time is too soon to ask.
                s["rate_it_time"] = DateTime.Now.AddDays(-1);
                Assert.DoesNotContain(Arrive(), l => l.StartsWith(Ask));

                // Two days and one minute ago is past the two-day wait, so this arrival asks.
                s["rate_it_time"] = DateTime.Now.AddDays(-2).AddMinutes(-1);
                start = DateTime.Now;
                var log = Arrive("cancel");
                Assert.Contains(Ask + AppResources.RateItText, log);
                // Cancel launches no review and leaves rate_it_done false, but stores a new time,
                // so the next arrival does not ask again.
                Assert.DoesNotContain("task: marketplace review", log);
                Assert.False(s.ValueOrDefault("rate_it_done", false));
                Assert.InRange(s.ValueOrDefault("rate_it_time", DateTime.MinValue), start, DateTime.Now);
                Assert.DoesNotContain(Arrive(), l => l.StartsWith(Ask));
            });
        }

        [Fact]
        public void RatePromptOkLaunchesTheReviewAndNeverAsksAgain()
        {
            WithRateSettings(s =>
            {
                s["rate_it_done"] = false;
                // Three days ago is past the wait; OK launches the review and sets rate_it_done.
                s["rate_it_time"] = DateTime.Now.AddDays(-3);
                var log = Arrive("ok");
                Assert.Contains(Ask + AppResources.RateItText, log);
                Assert.Contains("task: marketplace review", log);
                Assert.True(s.ValueOrDefault("rate_it_done", false));
                // Once rate_it_done is set, an old time no longer brings the prompt back.
                s["rate_it_time"] = DateTime.Now.AddDays(-3);
                Assert.DoesNotContain(Arrive(), l => l.StartsWith(Ask));
            });
        }

        [Fact]
        public void TheQueryStringReachesThePageUnescaped()
        {
            Phone.Home();
            // "%40" is escaped in the query, and the page gets it back as "@"; Phone.Idle lets the
            // navigation finish first.
            Phone.Frame.Navigate(new Uri("/Pages/ShowQrCodePage.xaml?text=cwm://me%40cards.example/42", UriKind.Relative));
            Phone.Idle();
            Assert.Equal("cwm://me@cards.example/42", ((ShowQrCodePage)Phone.Page).Text);
            // Back to the list for the tests that follow.
            Phone.Home();
        }
    }
}
