/*
 * Displays CardsModel.Instance.CurrentCard. The page switches between four views: front image,
 * back image, info list and bar code. Each view handler starts the show storyboard for its view
 * and the hide storyboards for the others. It also toggles hit testing and disables only its own
 * button, so one view is active at a time. The application bar offers edit, delete and QR-code
 * sharing. Sharing first requires a signed-in user and a card that does not need backup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace CardsWithMe
{
    public partial class ShowCardPage : PhoneApplicationPage
    {
        #region Card

        /// <summary>
        /// Card reads CurrentCard on every access and is not cached.
        /// </summary>
        public Card Card
        {
            get { return CardsModel.Instance.CurrentCard; }
        }

        #endregion

        #region CardInfoPresenter

        /// <summary>
        /// Field initializers run before the constructor body, so the presenter captures whichever
        /// card is current when the page object is created.
        /// </summary>
        private CardInfoPresenter _cardInfoPresenter = new CardInfoPresenter(CardsModel.Instance.CurrentCard);

        public CardInfoPresenter CardInfoPresenter
        {
            get { return _cardInfoPresenter; }
        }
        
        #endregion

        #region Constructor

        public ShowCardPage()
        {
            D.Func();
            InitializeComponent();
            DataContext = this;
            // Usage is recorded each time a page instance is constructed for the current card.
            CardsModel.Instance.UpdateCardUsage(CardsModel.Instance.CurrentCard);
            InitializeApplicationBar();
        }

        #endregion

        #region Methods

        private void InitializeApplicationBar()
        {
            D.Func();

            ApplicationBar = new ApplicationBar();

            ApplicationBarIconButton editButton = new ApplicationBarIconButton(new Uri("/Images/appbar.edit.rest.png", UriKind.Relative));
            editButton.Text = AppResources.EditButton;
            editButton.Click += new EventHandler(OnEditClick);
            ApplicationBar.Buttons.Add(editButton);

            ApplicationBarIconButton deleteButton = new ApplicationBarIconButton(new Uri("/Images/appbar.delete.rest.png", UriKind.Relative));
            deleteButton.Text = AppResources.DeleteButton;
            deleteButton.Click += new EventHandler(OnDeleteClick);
            ApplicationBar.Buttons.Add(deleteButton);

            ApplicationBarMenuItem shareViaQrCodeMenuItem = new ApplicationBarMenuItem(AppResources.ShareViaQrCodeMenuItem);
            shareViaQrCodeMenuItem.Click += new EventHandler(OnShareViaQrCodeClick);
            ApplicationBar.MenuItems.Add(shareViaQrCodeMenuItem);
        }

        /// <summary>
        /// Returns false whenever a requirement is missing, whether or not the user presses OK. OK
        /// only leads to the sign-in page or schedules a backup and opens the web account page, so
        /// the user must start the share again afterwards.
        /// </summary>
        private bool CanShareCard()
        {
            D.Func();
            if (!UserModel.Instance.IsSignedIn)
            {
                MessageBoxResult result = MessageBox.Show(AppResources.SignInRequiredMessage, AppResources.ErrorTitle, MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    NavigationService.Navigate(new Uri("/Pages/SignInPage.xaml", UriKind.Relative));
                }
                return false;
            }

            if (Card.NeedsBackup)
            {
                MessageBoxResult result = MessageBox.Show(AppResources.BackupRequiredMessage, AppResources.ErrorTitle, MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    SyncModel.Instance.ScheduleBackup();
                    NavigationService.Navigate(new Uri("/Pages/WebAccountPage.xaml", UriKind.Relative));
                }
                return false;
            }

            return true;
        }

        #endregion

        #region Event Handlers
        
        private void OnShareViaQrCodeClick(object sender, EventArgs e)
        {
            D.Func();
            if (!CanShareCard())
            {
                return;
            }
            
            // ShareUri is appended as the text query value, for the QR code page to encode.
            NavigationService.Navigate(new Uri("/Pages/ShowQrCodePage.xaml?text=" + Card.ShareUri, UriKind.Relative));
        }

        private void OnEditClick(object sender, EventArgs e)
        {
            D.Func();
            NavigationService.Navigate(new Uri("/Pages/EditCardPage.xaml", UriKind.Relative));
        }

        private void OnDeleteClick(object sender, EventArgs e)
        {
            D.Func();
            MessageBoxResult result = MessageBox.Show(AppResources.DeleteCardText, AppResources.DeleteCardTitle, MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                // The page goes back only after the card is deleted, because there is nothing left
                // to show here.
                CardsModel.Instance.DeleteCard(CardsModel.Instance.CurrentCard);
                NavigationService.GoBack();
            }
        }

        private void OnFrontImageClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            showFrontImage.Begin();
            // Only the visible element stays hit-testable, so hidden, faded elements cannot take
            // taps meant for the visible one.
            frontImage.IsHitTestVisible = true;

            hideBackImage.Begin();
            backImage.IsHitTestVisible = false;

            hideCardInfo.Begin();
            cardInfoListBox.IsHitTestVisible = false;

            // The bar code view has no list or image hit testing to turn off, so only its
            // storyboard is stopped.
            hideBarCodePanel.Begin();

            frontImageButton.IsEnabled = false;
            backImageButton.IsEnabled = true;
            cardInfoButton.IsEnabled = true;
            barCodeButton.IsEnabled = true;
        }

        private void OnBackImageClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            hideFrontImage.Begin();
            frontImage.IsHitTestVisible = false;

            showBackImage.Begin();
            backImage.IsHitTestVisible = true;

            hideCardInfo.Begin();
            cardInfoListBox.IsHitTestVisible = false;

            hideBarCodePanel.Begin();

            frontImageButton.IsEnabled = true;
            backImageButton.IsEnabled = false;
            cardInfoButton.IsEnabled = true;
            barCodeButton.IsEnabled = true;
        }

        private void OnCardInfoClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            hideFrontImage.Begin();
            frontImage.IsHitTestVisible = false;

            hideBackImage.Begin();
            backImage.IsHitTestVisible = false;

            showCardInfo.Begin();
            cardInfoListBox.IsHitTestVisible = true;

            hideBarCodePanel.Begin();

            frontImageButton.IsEnabled = true;
            backImageButton.IsEnabled = true;
            cardInfoButton.IsEnabled = false;
            barCodeButton.IsEnabled = true;
        }

        private void OnBarCodeClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            hideFrontImage.Begin();
            frontImage.IsHitTestVisible = false;

            hideBackImage.Begin();
            backImage.IsHitTestVisible = false;

            hideCardInfo.Begin();
            cardInfoListBox.IsHitTestVisible = false;

            // A missing or empty bar code shows the "no bar code" panel instead of an empty one.
            if (string.IsNullOrEmpty(Card.BarCode))
            {
                showNoBarCodePanel.Begin();
            }
            else
            {
                showBarCodePanel.Begin();
            }

            frontImageButton.IsEnabled = true;
            backImageButton.IsEnabled = true;
            cardInfoButton.IsEnabled = true;
            barCodeButton.IsEnabled = false;
        }

        private void CardInfoSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            D.Func();
            foreach(var value in e.AddedItems)
            {
                CardInfoItem item = value as CardInfoItem;
                if (item != null)
                {
                    item.Execute();
                }
            }
            // Clearing the selection lets the same item be tapped again. It raises this handler
            // once more with no added items, so the loop then does nothing.
            cardInfoListBox.SelectedIndex = -1;
        }

        private void OnFrontImageTap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            D.Func();
            // Tapping the front flips to the back view. The click handler never reads its event
            // args, so null is passed.
            OnBackImageClick(sender, null);
            // Marking the gesture handled stops it from reaching parent elements.
            e.Handled = true;
        }

        private void OnBackImageTap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            D.Func();
            // Tapping the back flips to the front view, the reverse of the front-image tap.
            OnFrontImageClick(sender, null);
            e.Handled = true;
        }


        #endregion
    }
}
