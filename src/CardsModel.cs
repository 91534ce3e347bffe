/*
 * Keeps the cards shown to the user and wraps reads and writes of the card database. One instance
 * exists, created on first use, and creating it makes the database and three sample cards when
 * none exists. Database work goes through Context, which is built lazily per thread, and the _lock
 * object serializes the queries and commits. A card carries UserId 0 until the server assigns it a
 * remote id, and a nonzero Modified or Deleted marks pending edits and removals. Adding, updating
 * and deleting a card schedule a backup through SyncModel.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace CardsWithMe {
	//===========================================================
	// class CardsModel - Cards model runtine helper methods
	//===========================================================
	public class CardsModel : INotifyPropertyChanged {
		static readonly CardsModel _instance = new CardsModel();

		/// <summary>
		/// ThreadStatic gives each thread its own data context, created on that thread's first
		/// access, so cards loaded on one thread are tracked by that thread's context.
		/// </summary>
		[ThreadStatic]
		private static CardsDataContext _context;

		private ObservableCollection<Card> _myCards;
		/// <summary>
		/// Guards the queries and SubmitChanges calls made on the context.
		/// </summary>
		readonly object _lock = new object();

		public static CardsDataContext Context {
			get {
				if (_context == null) {
					_context = new CardsDataContext(CardsDataContext.ConnectionString);
					D.Print("data context created");
				}
				return _context;
			}
		}
		public Card CurrentCard { get; set; }
		public Card EditedCard { get; set; }
		
		public ObservableCollection<Card> MyCards {
			get {
				return _myCards;
			}
			set {
				// Bindings are notified only when a different collection instance is assigned.
				if(_myCards!=value) {
					_myCards = value;
					NotifyPropertyChanged("MyCards");
				}
			}
		}

		public static CardsModel Instance { // singleton Model
			get {
				return _instance;
			}
		}

		//---- private construction - singleton Model
		private CardsModel() {
			D.Func();
			CreateDatabase();
		}

		//---- private stuff
		// create database if it does not exist
		private void CreateDatabase() {
			D.Func();
			if (!Context.DatabaseExists()) {
				lock(_lock) {
					Context.CreateDatabase();
					D.Print("database created");
					// add sample cards to a brand new database
					for (int i = 3; i >=1; i--) {
						Card sampleCard = Card.NewCard;
						sampleCard.FrontImage = Helper.LoadContentBinaryFile("sample_card_"+i, "jpg");
						Context.Cards.InsertOnSubmit(sampleCard);
					}
					Context.SubmitChanges();
				}
			}
		}

		//---- public stuff
		// loading local cards - can be run in a background thread
		public void LoadMyCards() {
			D.Func();
			lock(_lock) {
				int userId = UserModel.Instance.UserId; // Only cards with given userID
				// Cards flagged as deleted stay hidden, and the rest are listed most recently used
				// first by the millisecond Used stamp.
				var cards = from card in Context.Cards where card.Deleted == 0 
												&& (card.UserId == 0 || card.UserId == userId) // new ones have userID of 0
							orderby card.Used descending select card;
				// A fresh collection is assigned each time, so the setter always raises
				// PropertyChanged.
				MyCards = new ObservableCollection<Card>(cards);
			}
		}

		// reloading local cards (from background threads)
		public void ReloadMyCards() {
			D.Func();
			// Runs the load on the UI dispatcher, so the collection is replaced and bound views
			// are notified on the UI thread, using that thread's context.
			Helper.Dispatcher.BeginInvoke(() => {
				LoadMyCards();
			});
		}

		private void CommitChanges() {
			D.Func();
			lock(_lock) {
				Context.SubmitChanges();
			}
		}

		// adding/updating cards
		public void AddCard(Card card) {
			D.Func();
			// MyCards must already be loaded. The new card goes to the top of the shown list
			// before it is saved.
			MyCards.Insert(0, card);
			lock(_lock) {
				Context.Cards.InsertOnSubmit(card);
				Context.SubmitChanges();
			}
			SyncModel.Instance.ScheduleBackup();
		}

		public void UpdateCard(Card card, Card edited) {
			D.Func();
			// copy all edited fields
			card.Name = edited.Name;
			card.Number = edited.Number;
			card.Holder = edited.Holder;
			card.Address = edited.Address;
			card.Phone = edited.Phone;
			card.WebSite = edited.WebSite;
			card.Note = edited.Note;
			card.FrontImage = edited.FrontImage;
			card.BackImage = edited.BackImage;
			card.BarCode = edited.BarCode;
			card.CodeFormat = edited.CodeFormat;
			// make sure the card is marked as modified
			if (card.Modified == 0) return;
			CommitChanges();
			SyncModel.Instance.ScheduleBackup();
		}

		// marking as deleted/destroying/restoring cards
		public void DeleteCard(Card card) {
			D.Func();
			MyCards.Remove(card);
			lock(_lock) {
				// A card with UserId 0 has no server copy, so it is removed outright. Any other
				// card is only flagged Deleted, so DeletedCards still returns it until DestroyCard
				// removes it.
				if (card.UserId == 0)
					Context.Cards.DeleteOnSubmit(card);
				else
					card.Deleted = 1;
				Context.SubmitChanges();
			}
			SyncModel.Instance.ScheduleBackup();
		}

		// called when user performs restore in UI
		public void RestoreCard(Card card) {
			D.Func();
			// Modified is cleared and the card is inserted again as a row of this thread's
			// context.
			card.Modified = 0;
			lock (_lock) {
				Context.Cards.InsertOnSubmit(card);
				Context.SubmitChanges();
			}
		}

		// called when card cannot be restored, but should be removed permanently
		public void DestroyCard(Card card) {
			D.Func();
			lock (_lock) {
				Context.Cards.DeleteOnSubmit(card);
				Context.SubmitChanges();
			}
		}

		public void UpdateCardUsage(Card card) {
			D.Func();
			// set to current system time
			card.Used = Helper.CurrentTimeMills;
			CommitChanges();
		}

		public void SetCardRemoteId(Card card, int remoteId) {
			D.Func(remoteId);
			card.RemoteId = remoteId;
			// Moves the card from UserId 0 to the current user, the set that ModifiedCards and
			// DeletedCards query.
			card.UserId = UserModel.Instance.UserId;
			card.Modified = 0;
			CommitChanges();
		}

		public void ClearCardModified(Card card) {
			D.Func();
			card.Modified = 0;
			CommitChanges();
		}

		// get individual cards
		public Card CardById(int id) {
			lock (_lock) {
				var list = from card in Context.Cards where card.Id == id select card;
				// Returns the first match, or null when there is none.
				foreach (var card in list) return card;
				return null;
			}
		}

		public Card CardByRemoteId(int remoteId) {
			lock (_lock) {
				var list = from card in Context.Cards where card.RemoteId == remoteId select card;
				foreach (var card in list) return card;
				return null;
			}
		}

		// get collections of cards
		public bool AreNewCards() {
			D.Func();
			lock (_lock) {
				var list = from card in Context.Cards where card.UserId == 0 select card;
				// Count runs as a database query, and a nonzero result means at least one card has
				// UserId 0.
				return list.Count() != 0;
			}
		}

		public List<Card> NewCards() {
			D.Func();
			lock (_lock) {
				var list = from card in Context.Cards where card.UserId == 0 select card;
				// Copying the results into a list makes the deferred query run before the lock is
				// released.
				return new List<Card>(list);
			}
		}

		public bool AreModifiedCards() {
			D.Func();
			lock (_lock) {
				int userId = UserModel.Instance.UserId;
				// Counts only the current user's cards that are not deleted and have a nonzero
				// Modified.
				var list = from card in Context.Cards where card.UserId == userId
					&& card.Modified != 0 && card.Deleted == 0 select card;
				return list.Count() != 0;
			}
		}

		public List<Card> ModifiedCards() {
			D.Func();
			lock (_lock) {
				int userId = UserModel.Instance.UserId;
				var list = from card in Context.Cards where card.UserId == userId
					&& card.Modified != 0 && card.Deleted == 0 select card;
				return new List<Card>(list);
			}
		}

		public bool AreDeletedCards() {
			D.Func();
			lock (_lock) {
				int userId = UserModel.Instance.UserId;
				// A deleted card counts here even when its Modified is also set.
				var list = from card in Context.Cards where card.UserId == userId
					&& card.Deleted != 0 select card;
				return list.Count() != 0;
			}
		}

		public List<Card> DeletedCards() {
			D.Func();
			lock (_lock) {
				int userId = UserModel.Instance.UserId;
				var list = from card in Context.Cards where card.UserId == userId
					&& card.Deleted != 0 select card;
				return new List<Card>(list);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;
		private void NotifyPropertyChanged(String propertyName) {
			if (null != PropertyChanged)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
