/*
 * Keeps an observable list of the card's non-empty display fields in step with the card. The
 * constructor subscribes to the card's PropertyChanged and builds the list once. A later change to
 * any of the seven listed properties rebuilds the list from scratch. Changes to images, BarCode,
 * CodeFormat or timestamps are ignored.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CardsWithMe
{
    public class CardInfoPresenter
    {
        public Card Card
        {
            private set;
            get;
        }

        public ObservableCollection<CardInfoItem> Items
        {
            private set;
            get;
        }

        private static readonly String[] PropertyNames = { "Name", "Number", "Holder", "Phone", "WebSite", "Address", "Note" };

        public CardInfoPresenter(Card card)
        {
            D.Func();

            Items = new ObservableCollection<CardInfoItem>();

            Card = card;
            Card.PropertyChanged += CardPropertyChanged;

            UpdateItems();
        }

        private void CardPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            D.Func(e.PropertyName);

            // Matching is by exact property name. The first match rebuilds the list and stops the
            // loop.
            foreach (var propertyName in PropertyNames)
            {
                if (propertyName == e.PropertyName)
                {
                    UpdateItems();
                    break;
                }
            }
        }

        private void UpdateItems()
        {
            D.Func();

            Items.Clear();

            if (Card == null)
            {
                return;
            }

            foreach (var name in PropertyNames)
            {

                var value = Card.GetText(name);

                if (!String.IsNullOrEmpty(value))
                {
                    Items.Add(new CardInfoItem {Name = name, Value = value});
                }
            }

            // When every field is empty, one placeholder with an empty Name is added. Its Execute
            // does nothing because no case matches an empty name.
            if (Items.Count == 0)
            {
                Items.Add(new CardInfoItem {Name = "", Value = AppResources.NoInfoText});
            }
        }
    }
}
