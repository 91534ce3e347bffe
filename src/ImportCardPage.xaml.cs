/*
 * Loads a shared card named by the "uri" query value and lets the user accept or reject it. On
 * navigation it asks the ShareCardModel singleton to fetch the card, subscribes to its completion
 * event and disables the buttons. On success it takes the fetched card, clears the model's copy
 * and enables the buttons. On failure it shows the error and goes back. Accept adds the card to
 * CardsModel, and both buttons return to the previous page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;

namespace CardsWithMe
{
    public partial class ImportCardPage : PhoneApplicationPage, INotifyPropertyChanged
    {
        #region Card

        private Card _card;

        public Card Card
        {
            get { return _card; }
            set
            {
                // PropertyChanged is raised only when the reference changes, so setting the same
                // card again causes no rebinding.
                if (_card != value)
                {
                    _card = value;
                    NotifyPropertyChanged("Card");
                }
            }
        }

        #endregion

        #region Constructor

        public ImportCardPage()
        {
            D.Func();
            InitializeComponent();
            // The page shows the Card.NewCard value until the download completes and replaces it.
            Card = Card.NewCard;
            DataContext = this;
        }

        #endregion

        #region Event Handlers

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            D.Func();
            IDictionary<string, string> qs = NavigationContext.QueryString;

            // ShareCard is called before the handler is subscribed. This is safe because
            // ShareCardModel raises its event through Dispatcher.BeginInvoke, which runs only
            // after this UI-thread method returns.
            ShareCardModel.Instance.ShareCard(qs["uri"]);
            ShareCardModel.Instance.WebActionEvent += WebActionEventHandler;
            StartWaiting();

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            D.Func();
            // ShareCardModel is a singleton that outlives the page, so the handler must be removed
            // here. Otherwise a page that has been left would still receive results.
            ShareCardModel.Instance.WebActionEvent -= WebActionEventHandler;
            base.OnNavigatedFrom(e);
        }

        private void WebActionEventHandler(WebAction sender, WebActionEventArgs e)
        {
            D.Func();
            if (e.IsSuccess)
            {
                Card = ShareCardModel.Instance.Card;
                // Clearing the model's copy means the card is held only by this page, and a later
                // share starts without the old one.
                ShareCardModel.Instance.Card = null;
                StopWaiting();
            }
            else
            {
                MessageBox.Show(e.ErrorText, AppResources.ErrorTitle, MessageBoxButton.OK);
                NavigationService.GoBack();
            }
        }

        private void StartWaiting()
        {
            D.Func();
            progressBar.IsIndeterminate = true;
            // The buttons stay disabled while loading, so the placeholder card cannot be accepted.
            acceptButton.IsEnabled = false;
            rejectButton.IsEnabled = false;
        }

        private void StopWaiting()
        {
            D.Func();
            progressBar.IsIndeterminate = false;
            acceptButton.IsEnabled = true;
            rejectButton.IsEnabled = true;
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            CardsModel.Instance.AddCard(Card);
            NavigationService.GoBack();
        }

        private void OnRejectClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            NavigationService.GoBack();
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
