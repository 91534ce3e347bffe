// Issue 3: the App on its UI thread, pages built from their XAML with bindings, cards and settings
// kept in isolated storage.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using SStuff.FlowControls;
using Xunit;

namespace CardsWithMe.Tests
{
    // Cards made by the tests, and reads as another thread's (or a restarted app's) context sees them.
    static class CardKit
    {
        /// <summary>
        /// Shared by the threads that call RemoteId, hence the lock there, since Random is not
        /// thread-safe.
        /// </summary>
        static readonly Random Rnd = new Random();
        public static CardsModel Model { get { return CardsModel.Instance; } }
        public static IsolatedStorageSettings Settings { get { return IsolatedStorageSettings.ApplicationSettings; } }

        /// <summary>
        /// Builds a new card with the given fields, optionally a sample jpeg front image, and
        /// stores it through the model, which puts it first in MyCards.
        /// </summary>
        public static Card Add(string name, string phone = null, string web = null, string address = null, string number = null, bool front = false, long used = 1)
        {
            var c = Card.NewCard;
            c.Name = name; c.Number = number; c.Phone = phone; c.WebSite = web; c.Address = address;
            if (front) c.FrontImage = Helper.LoadContentBinaryFile("sample_card_1", "jpg");
            c.Used = used; // older than every card in use, so the order of the list is known
            Model.AddCard(c);
            // Runs queued UI work, so the cover flow has the new item when the caller looks.
            Phone.Idle();
            return c;
        }

        // Runs on a new thread, whose context reads the database file afresh.
        public static T Other<T>(Func<T> f)
        {
            // The result is written on the new thread and read only after Join, so the caller sees
            // the value f returned.
            T r = default(T);
            var t = new Thread(() => r = f());
            t.Start(); t.Join();
            return r;
        }

        /// <summary>
        /// Next's upper bound is exclusive, so ids fall in 1000000000 to 2147483646; a range this
        /// wide makes clashes with other stored remote ids unlikely.
        /// </summary>
        public static int RemoteId() { lock (Rnd) return Rnd.Next(1000000000, int.MaxValue); }

        /// <summary>
        /// Destroy removes each card outright, even one only flagged deleted; the reload and idle
        /// let the list and the cover flow follow.
        /// </summary>
        public static void Destroy(params Card[] cards)
        {
            foreach (var c in cards) Model.DestroyCard(c);
            Model.LoadMyCards();
            Phone.Idle();
        }

        /// <summary>
        /// The list page's cover flow; the cast gives null when the current page has no element of
        /// that name.
        /// </summary>
        public static FlowItemsControl3D Flow { get { return (FlowItemsControl3D)Phone.Page.FindName("coverFlow"); } }
    }

    /// <summary>
    /// Tests of the app model and pages that run on the shared app, restoring the settings they
    /// change in finally blocks.
    /// </summary>
    public class CoreTests
    {
        static CardsModel Model { get { return CardsModel.Instance; } }

        [Fact]
        public void LaunchingAndActivatedQueueASyncThatRunsOnTheUiThread()
        {
            Phone.Home();
            Phone.Idle(); // work left queued by others
            var seen = new List<string>();
            int ui = Thread.CurrentThread.ManagedThreadId;
            bool offUi = false;
            // Records each web action's name, and whether any handler ran on a thread other than
            // the test's UI thread.
            WebActionDelegate h = (s, e) => { seen.Add(s.Name); offUi |= Thread.CurrentThread.ManagedThreadId != ui; };
            SyncModel.Instance.WebActionEvent += h;
            try
            {
                PhoneApplicationService.Current.Launch();
                Assert.Empty(seen); // queued, not run inline
                // Phone.Until returns whether the condition came true, so a false here means the
                // queued sync never ran.
                Assert.True(Phone.Until(() => seen.Count >= 2));
                Assert.Equal(new[] { "fast_restore", "fast_backup" }, seen);
                seen.Clear();
                var page = Phone.Page;
                // Leaving and returning to the app queues the same two actions again and keeps the
                // same page.
                Phone.Do("deactivate\nactivate");
                Assert.True(Phone.Until(() => seen.Count >= 2));
                Assert.Equal(new[] { "fast_restore", "fast_backup" }, seen);
                Assert.Same(page, Phone.Page);
                Assert.False(offUi);
            }
            finally { SyncModel.Instance.WebActionEvent -= h; }
        }

        [Fact]
        public void ReloadFromAWorkerThreadRunsOnTheUiThreadAndTheListFollows()
        {
            Phone.Home();
            var before = Model.MyCards;
            int ui = Thread.CurrentThread.ManagedThreadId, at = -1;
            // Notes the thread on which the MyCards change is raised.
            PropertyChangedEventHandler h = (s, e) => { if (e.PropertyName == "MyCards") at = Thread.CurrentThread.ManagedThreadId; };
            Model.PropertyChanged += h;
            try
            {
                var t = new Thread(() => Model.ReloadMyCards());
                t.Start(); t.Join();
                // Right after the worker thread ends the list is unchanged: the replacement is
                // posted to the UI thread, not done inline.
                Assert.Same(before, Model.MyCards);
                Assert.True(Phone.Until(() => at != -1));
                Assert.Equal(ui, at);
                Assert.NotSame(before, Model.MyCards);
                // The cover flow is bound to the new list.
                Assert.Same(Model.MyCards, CardKit.Flow.ItemsSource);
            }
            finally { Model.PropertyChanged -= h; }
        }

        [Fact]
        public void CoverFlowHoldsOneItemPerCardAndFollowsAddCard()
        {
            Phone.Home();
            var flow = CardKit.Flow;
            var cards = Model.MyCards;
            Assert.Equal(cards.Count, flow.Containers.Count);
            for (int i = 0; i < cards.Count; i++) Assert.Same(cards[i], flow.Containers[i].DataContext);
            var c = CardKit.Add("flow " + Guid.NewGuid());
            // The count taken before Add still matches: AddCard inserts into the same collection,
            // and the flow gains one item at the front.
            Assert.Equal(cards.Count, flow.Containers.Count);
            Assert.Same(c, flow.Containers[0].DataContext);
            Model.DeleteCard(c);
            Assert.DoesNotContain(flow.Containers, x => x.DataContext == c);
        }

        [Fact]
        public void WebAccountPageShowsTheEmailFollowsTheStatusAndDropsTheSignInEntry()
        {
            Phone.Home();
            var list = Phone.Page;
            var s = CardKit.Settings;
            string email = UserModel.Instance.Email, status = SyncModel.Instance.Status;
            bool signedIn = UserModel.Instance.IsSignedIn;
            try
            {
                // With signed_in false, the Web account button leads to the sign-in page.
                s["signed_in"] = false;
                s["email"] = "tester@cards.example";
                Phone.Do("appbar Web account");
                Assert.Equal("/Pages/SignInPage.xaml", Phone.PagePath);
                // what the sign-in page does once signed in
                WebAccountPage.RemoveBackEntry = true;
                // The web account page is opened as the sign-in page would open it.
                Phone.Frame.Navigate(new Uri("/Pages/WebAccountPage.xaml", UriKind.Relative));
                Phone.Idle();
                Assert.Equal("/Pages/WebAccountPage.xaml", Phone.PagePath);
                Assert.Equal("tester@cards.example", ((TextBlock)Phone.Page.FindName("signedInAsTextBlock")).Text);
                SyncModel.Instance.Status = "Backup started";
                Phone.Idle();
                Assert.Equal("Backup started", ((TextBlock)Phone.Page.FindName("syncStatusTextBlock")).Text);
                // The page clears the flag once it has used it.
                Assert.False(WebAccountPage.RemoveBackEntry);
                Phone.Do("back");
                // Back goes straight to the list, so the sign-in page's back entry was removed.
                Assert.Same(list, Phone.Page);
            }
            finally
            {
                // Puts back the signed-in state, email and status so later tests see them
                // unchanged.
                s["email"] = email;
                s["signed_in"] = signedIn;
                SyncModel.Instance.Status = status;
                Phone.Home();
            }
        }

        [Fact]
        public void LoadMyCardsListsVisibleCardsMostRecentlyUsedFirst()
        {
            Phone.Home();
            var s = CardKit.Settings;
            int user = UserModel.Instance.UserId;
            Card fresh = null, mine = null, gone = null, other = null;
            try
            {
                // Cards given a remote id are tied to the current user_id, as the read-back of
                // UserId in the delete test shows.
                s["user_id"] = 4242;
                fresh = CardKit.Add("lm fresh", used: 2);
                mine = CardKit.Add("lm mine", used: 3);
                Model.SetCardRemoteId(mine, CardKit.RemoteId());
                gone = CardKit.Add("lm gone", used: 4);
                Model.SetCardRemoteId(gone, CardKit.RemoteId());
                // A card with a remote id is only flagged deleted, and flagged cards are not
                // listed.
                Model.DeleteCard(gone);
                // A card tied to user 777 is hidden from user 4242's list.
                s["user_id"] = 777;
                other = CardKit.Add("lm other", used: 5);
                Model.SetCardRemoteId(other, CardKit.RemoteId());
                s["user_id"] = 4242;

                Model.LoadMyCards();
                var list = Model.MyCards.ToList();
                Assert.Contains(fresh, list);
                Assert.Contains(mine, list);
                Assert.DoesNotContain(gone, list);
                Assert.DoesNotContain(other, list);
                // Higher Used comes first: mine (3) before fresh (2).
                Assert.True(list.IndexOf(mine) < list.IndexOf(fresh));

                // Marking fresh as used moves it to the front at the next load.
                Model.UpdateCardUsage(fresh);
                Model.LoadMyCards();
                Assert.Same(fresh, Model.MyCards[0]);
            }
            finally
            {
                s["user_id"] = user;
                // Only the cards made before a failure are non-null and get destroyed.
                CardKit.Destroy(new[] { fresh, mine, gone, other }.Where(c => c != null).ToArray());
            }
        }

        [Fact]
        public void AddedAndUpdatedCardsAreReadBackWithTheirIdsTextsImagesAndBits()
        {
            Phone.Home();
            var c = Card.NewCard;
            c.Name = "kept " + Guid.NewGuid();
            c.FrontImage = Helper.LoadContentBinaryFile("sample_card_2", "jpg");
            Model.AddCard(c);
            // AddCard gives the card its stored Id.
            Assert.True(c.Id > 0);
            Assert.Same(c, Model.MyCards[0]);
            var read = CardKit.Other(() => Model.CardById(c.Id));
            Assert.NotSame(c, read);
            Assert.Equal(c.Name, read.Name);
            Assert.Equal(c.FrontImage, read.FrontImage);
            Assert.Equal(c.ShareKey, read.ShareKey);
            // A new card is flagged for its text and its front image.
            Assert.Equal(Card.TextModified | Card.FrontImageModified, read.Modified);

            // Edits go into a clone; UpdateCard copies them into the stored card.
            var edited = c.Clone;
            edited.Name = c.Name + " 2";
            edited.Note = "note";
            edited.BackImage = Helper.LoadContentBinaryFile("sample_card_3", "jpg");
            Model.UpdateCard(c, edited);
            read = CardKit.Other(() => Model.CardById(c.Id));
            Assert.Equal(edited.Name, read.Name);
            Assert.Equal("note", read.Note);
            Assert.Equal(edited.BackImage, read.BackImage);
            // The front image, untouched by the edit, is kept.
            Assert.Equal(c.FrontImage, read.FrontImage);
            Assert.Equal(7, read.Modified);
            Model.DeleteCard(c);
        }

        [Fact]
        public void DeleteRemovesANewCardAndOnlyFlagsAnAcknowledgedOne()
        {
            Phone.Home();
            var s = CardKit.Settings;
            int user = UserModel.Instance.UserId;
            Card acked = null;
            try
            {
                s["user_id"] = 4242;
                var fresh = CardKit.Add("del new");
                // A card never given a remote id is removed from the store at once.
                Model.DeleteCard(fresh);
                Assert.DoesNotContain(fresh, Model.MyCards);
                Assert.Null(CardKit.Other(() => Model.CardById(fresh.Id)));

                acked = CardKit.Add("del acked");
                int rid = CardKit.RemoteId();
                // Setting the remote id clears the card's Modified bits and records user 4242.
                Model.SetCardRemoteId(acked, rid);
                var read = CardKit.Other(() => Model.CardByRemoteId(rid));
                Assert.Equal(acked.Id, read.Id);
                Assert.Equal(4242, read.UserId);
                Assert.Equal(0, read.Modified);

                Model.DeleteCard(acked);
                Assert.DoesNotContain(acked, Model.MyCards);
                // The acknowledged card stays in the store with Deleted set and is listed by
                // DeletedCards until destroyed.
                Assert.Equal(1, CardKit.Other(() => Model.CardById(acked.Id)).Deleted);
                Assert.Contains(CardKit.Other(() => Model.DeletedCards()), x => x.Id == acked.Id);

                Model.DestroyCard(acked);
                Assert.Null(CardKit.Other(() => Model.CardById(acked.Id)));
            }
            finally
            {
                s["user_id"] = user;
                // Destroys the flagged card if the test failed before its own DestroyCard.
                if (acked != null) CardKit.Destroy(acked);
            }
        }

        [Fact]
        public void NewAndModifiedListsFollowTheBitsAndRestoreClearsThem()
        {
            Phone.Home();
            var s = CardKit.Settings;
            int user = UserModel.Instance.UserId;
            Card fresh = null, mod = null, restored = null;
            // Reads a card list on a new thread, as stored, and keeps just the Ids.
            Func<Func<List<Card>>, IEnumerable<int>> ids = f => CardKit.Other(f).Select(x => x.Id);
            try
            {
                s["user_id"] = 4242;
                fresh = CardKit.Add("bits new");
                mod = CardKit.Add("bits mod");
                Model.SetCardRemoteId(mod, CardKit.RemoteId());
                // A card without a remote id counts as new; once it has one it is neither new nor
                // modified.
                Assert.Contains(fresh.Id, ids(Model.NewCards));
                Assert.DoesNotContain(mod.Id, ids(Model.NewCards));
                Assert.DoesNotContain(mod.Id, ids(Model.ModifiedCards));

                var edited = mod.Clone;
                edited.Holder = "holder";
                Model.UpdateCard(mod, edited);
                // UpdateCard flags the card as modified; ClearCardModified removes the flag but
                // keeps the edited data.
                Assert.Contains(mod.Id, ids(Model.ModifiedCards));
                Model.ClearCardModified(mod);
                Assert.DoesNotContain(mod.Id, ids(Model.ModifiedCards));
                Assert.Equal("holder", CardKit.Other(() => Model.CardById(mod.Id)).Holder);

                restored = Card.NewCard;
                restored.Name = "bits restored";
                restored.UserId = 4242;
                restored.RemoteId = CardKit.RemoteId();
                // A restored card is stored with Modified 0, so it is not listed as modified.
                Model.RestoreCard(restored);
                var read = CardKit.Other(() => Model.CardByRemoteId(restored.RemoteId));
                Assert.Equal(restored.Id, read.Id);
                Assert.Equal("bits restored", read.Name);
                Assert.Equal(0, read.Modified);
                Assert.DoesNotContain(restored.Id, ids(Model.ModifiedCards));
            }
            finally
            {
                s["user_id"] = user;
                CardKit.Destroy(new[] { fresh, mod, restored }.Where(c => c != null).ToArray());
            }
        }

        [Fact]
        public void SettingsSurviveSaveAndDeactivationAndUnsavedOnesReadAsDefaults()
        {
            Phone.Home();
            var s = CardKit.Settings;
            var keys = new[] { "email", "password", "user_id", "signed_in", "sync_status", "cards_to_restore", "rate_it_done", "rate_it_time", "shoot_advice_shown" };
            // TryGetValue leaves null for a missing key, so keys absent before are written back as
            // null in the finally.
            var old = keys.ToDictionary(k => k, k => { object v; s.TryGetValue(k, out v); return v; });
            // A new IsolatedStorageSettings made through its non-public constructor reads the
            // saved values, not the shared instance's cache.
            Func<IsolatedStorageSettings> reread = () => (IsolatedStorageSettings)Activator.CreateInstance(typeof(IsolatedStorageSettings), true);
            var when = DateTime.Now.AddDays(-3);
            try
            {
                s["email"] = "a@b.example"; s["password"] = "secret"; s["user_id"] = 31; s["signed_in"] = false;
                s["rate_it_done"] = true; s["rate_it_time"] = when; s["shoot_advice_shown"] = true;
                SyncModel.Instance.Status = "Nothing to sync";
                SyncModel.Instance.SetCardsToRestore(new List<int> { 5, 8 });
                s.Save();
                var r = reread();
                Assert.Equal("a@b.example", r.ValueOrDefault("email", ""));
                Assert.Equal("secret", r.ValueOrDefault("password", ""));
                Assert.Equal(31, r.ValueOrDefault("user_id", 0));
                Assert.False(r.ValueOrDefault("signed_in", true));
                Assert.Equal("Nothing to sync", r.ValueOrDefault("sync_status", "Idle"));
                Assert.Equal(new[] { 5, 8 }, r.ValueOrDefault("cards_to_restore", new List<int>()));
                Assert.True(r.ValueOrDefault("rate_it_done", false));
                Assert.Equal(when, r.ValueOrDefault("rate_it_time", DateTime.MinValue));
                Assert.True(r.ValueOrDefault("shoot_advice_shown", false));
                // A key never saved reads as the given default.
                Assert.Equal("none", r.ValueOrDefault("never_saved_" + Guid.NewGuid(), "none"));

                // set without Save, as the app does: kept when the phone leaves the app
                SyncModel.Instance.SetCardsToRestore(null);
                s["user_id"] = 32;
                // No Save is called before this: deactivation alone keeps the values, which the
                // new instance reads back.
                Phone.Do("deactivate\nactivate");
                r = reread();
                // Clearing the cards to restore reads back as an empty list.
                Assert.Empty(r.ValueOrDefault("cards_to_restore", new List<int>()));
                Assert.Equal(32, r.ValueOrDefault("user_id", 0));
            }
            finally
            {
                // Writes every key's old value back and saves, so later tests and runs see the
                // settings as they were.
                foreach (var k in keys) s[k] = old[k];
                s.Save();
                Phone.Idle();
            }
        }
    }
}
