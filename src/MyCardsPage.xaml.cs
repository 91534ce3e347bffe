using System;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Shell;

namespace CardsWithMe
{
    public partial class MyCardsPage : PhoneApplicationPage
    {
        /// <summary>
        /// The rating prompt state, rate_it_done and rate_it_time, lives in application settings so
        /// it survives restarts.
        /// </summary>
        private static IsolatedStorageSettings _settings = IsolatedStorageSettings.ApplicationSettings;

        bool IsRated
        {
            get { return Helper.ValueOrDefault(_settings, "rate_it_done", false); }
            set { _settings["rate_it_done"] = value; }
        }

        DateTime LastRateTime
        {
            get { return Helper.ValueOrDefault(_settings, "rate_it_time", DateTime.MinValue); }
            set { _settings["rate_it_time"] = value; }
        }

        public MyCardsPage()
        {
            D.Func();
            InitializeComponent();

            // load cards from database and set up cards list as a data context
            CardsModel.Instance.LoadMyCards();
            DataContext = CardsModel.Instance;

            // create application bar
            InitializeApplicationBar();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            D.Func();
            
            // Import card on QR-code scanned and accepted
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back && !String.IsNullOrEmpty(ScanBarCodePage.BarCode))
            {
                string barCode = ScanBarCodePage.BarCode;
                ScanBarCodePage.BarCode = null;
                ScanBarCodePage.CodeFormat = null;
                OnQrCodeScanned(barCode);
            }
        }

        void OnQrCodeScanned(string text)
        {
            D.Func(text);

            // Only share URIs that pass validation are imported; any other QR content shows an
            // error.
            if (!ShareCardModel.validateShareUri(text))
            {
                MessageBox.Show(AppResources.WrongQrCodeError, AppResources.ErrorTitle, MessageBoxButton.OK);
                return;
            }

            // The scanned text is appended to the query string without escaping.
            NavigationService.Navigate(new Uri("/Pages/ImportCardPage.xaml?uri=" + text, UriKind.Relative));
        }

        void InitializeApplicationBar()
        {
            D.Func();

            // Create new application bar.
            ApplicationBar = new ApplicationBar();

            // Create new button and set the text value to the localized string from AppResources.
            ApplicationBarIconButton appBarAddCardButton = new
                ApplicationBarIconButton(new Uri("/Images/appbar.add.rest.png", UriKind.Relative));
            appBarAddCardButton.Text = AppResources.AddCardButton;

            // Set the click event handler of the new button.
            appBarAddCardButton.Click += OnAddCardClick;

            // Add the new button to the application bar.
            ApplicationBar.Buttons.Add(appBarAddCardButton);

            // Create new button and set the text value to the localized string from AppResources.
            ApplicationBarIconButton appBarWebAccountButton = new
                ApplicationBarIconButton(new Uri("/Images/appbar.browse.rest.png", UriKind.Relative));
            appBarWebAccountButton.Text = AppResources.WebAccountButton;

            // Set the click event handler of the new button.
            appBarWebAccountButton.Click += OnWebAccountClick;

            // Add the new button to the application bar.
            ApplicationBar.Buttons.Add(appBarWebAccountButton);

            // Create a new menu item with the localized string from AppResources.
            ApplicationBarMenuItem appBarScanQrCodeMenuItem = new ApplicationBarMenuItem(AppResources.ScanQrCodeMenuItem);
            appBarScanQrCodeMenuItem.Click += OnScanQrCodeClick;
            ApplicationBar.MenuItems.Add(appBarScanQrCodeMenuItem);

            // Create a new menu item with the localized string from AppResources.
            ApplicationBarMenuItem appBarReadMeMenuItem = new ApplicationBarMenuItem(AppResources.ReadMeMenuItem);
            appBarReadMeMenuItem.Click += OnReadMeClick;
            ApplicationBar.MenuItems.Add(appBarReadMeMenuItem);

            // Create a new menu item with the localized string from AppResources.
            ApplicationBarMenuItem appBarAboutMenuItem = new ApplicationBarMenuItem(AppResources.AboutMenuItem);
            appBarAboutMenuItem.Click += OnAboutClick;
            ApplicationBar.MenuItems.Add(appBarAboutMenuItem);
        }

        // ask user to rate up app on marketplace
        private void OnNavigationInTransitionEndTransition(object sender, RoutedEventArgs e)
        {
            D.Func();

            // never ask twice
            if (IsRated)
            {
                return;
            }

            // don't ask on first navigate
            if (LastRateTime == DateTime.MinValue)
            {
                LastRateTime = DateTime.Now;
                return;
            }

            // ask if 2 day delay passed after last rate question
            if (DateTime.Now - LastRateTime < TimeSpan.FromDays(2))
            {
                return;
            }

            // set time of last question
            LastRateTime = DateTime.Now;

            var result = MessageBox.Show(AppResources.RateItText, AppResources.RateItTitle, MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                // never ask again
                IsRated = true;

                // open app marketplace page
                MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
                marketplaceReviewTask.Show();
            }

            // save settings
            _settings.Save();
        }

        // scan QR-code
        void OnScanQrCodeClick(object sender, EventArgs e)
        {
            D.Func();
            NavigationService.Navigate(new Uri("/Pages/ScanBarCodePage.xaml?reader=qr", UriKind.Relative));
        }

        void OnAddCardClick(object sender, EventArgs e)
        {
            D.Func();
            // A null current card tells the edit page to create a new card.
            CardsModel.Instance.CurrentCard = null;
            NavigationService.Navigate(new Uri("/Pages/EditCardPage.xaml", UriKind.Relative));
        }

        // setup web account
        void OnWebAccountClick(object sender, EventArgs e)
        {
            D.Func();
            if (UserModel.Instance.IsSignedIn)
            {
                // Coming from this page, the back entry must stay, so going back returns to the
                // list.
                WebAccountPage.RemoveBackEntry = false;
                NavigationService.Navigate(new Uri("/Pages/WebAccountPage.xaml", UriKind.Relative));
            }
            else
            {
                NavigationService.Navigate(new Uri("/Pages/SignInPage.xaml", UriKind.Relative));
            }
        }

        // read me
        void OnReadMeClick(object sender, EventArgs e)
        {
            D.Func();
            NavigationService.Navigate(new Uri("/Pages/ReadMePage.xaml", UriKind.Relative));
        }

        // about cardswithme
        void OnAboutClick(object sender, EventArgs e)
        {
            D.Func();
            NavigationService.Navigate(new Uri("/Pages/AboutPage.xaml", UriKind.Relative));
        }

        // Manage selected item.

        // show selected card
        void OnOpenCardClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            // The context menu item inherits the card's DataContext from its template, which tells
            // which card was chosen.
            var elem = sender as FrameworkElement;
            CardsModel.Instance.CurrentCard = elem.DataContext as Card;
            NavigationService.Navigate(new Uri("/Pages/ShowCardPage.xaml", UriKind.Relative));
        }

        // edit selected card
        void OnEditCardClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            var elem = sender as FrameworkElement;
            CardsModel.Instance.CurrentCard = elem.DataContext as Card;
            NavigationService.Navigate(new Uri("/Pages/EditCardPage.xaml", UriKind.Relative));
        }

        // delete selected card
        void OnDeleteCardClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            var result = MessageBox.Show(AppResources.DeleteCardText, AppResources.DeleteCardTitle, MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                var elem = sender as FrameworkElement;
                CardsModel.Instance.DeleteCard(elem.DataContext as Card);
            }
        }

        // card on cover flow tapped
        void OnSelectedCardTap(object sender, EventArgs e)
        {
            D.Func();
            // The tapped card is taken from the carousel selection, not from the tap sender.
            CardsModel.Instance.CurrentCard = coverFlow.SelectedItem as Card;
            NavigationService.Navigate(new Uri("/Pages/ShowCardPage.xaml", UriKind.Relative));
        }
    }
}
