using System;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows;

namespace CardsWithMe
{
    public partial class WebAccountPage : PhoneApplicationPage
    {
        /// <summary>
        /// One-shot flag set by the caller before navigating here. It is cleared after use, so only
        /// the first arrival removes the back entry.
        /// </summary>
        public static bool RemoveBackEntry
        {
            get;
            set;
        }
        
        // Constructor
        public WebAccountPage()
        {
            D.Func();

            InitializeComponent();

            // set signed in as label
            signedInAsTextBlock.Text = UserModel.Instance.Email;

            // set up sync model as data context
            DataContext = SyncModel.Instance;

            // setup application bar
            InitializeApplicationBar();
        }

        void InitializeApplicationBar()
        {
            D.Func();

            // Create new application bar.
            ApplicationBar = new ApplicationBar();

            // Create new button and set the text value to the localized string from AppResources.
            ApplicationBarIconButton appBarSyncButton = new
                ApplicationBarIconButton(new Uri("/Images/appbar.sync.rest.png", UriKind.Relative));
            appBarSyncButton.Text = AppResources.SyncButton;

            // Set the click event handler of the buttons.
            appBarSyncButton.Click += OnSyncClick;

            // Add the buttons to the application bar.
            ApplicationBar.Buttons.Add(appBarSyncButton);
        }

        // remove backward entry if required
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            D.Func();
            base.OnNavigatedTo(e);
            if (RemoveBackEntry)
            {
                D.Print("back entry removed");
                RemoveBackEntry = false;
                // Removes the page that navigated here, for example the sign-in page, so Back
                // skips it.
                NavigationService.RemoveBackEntry();
            }
        }

        // signout from web account
        void OnSignOutClick(object sender, RoutedEventArgs e)
        {
            D.Func();
            var result = MessageBox.Show(AppResources.SignOutText, AppResources.SignOutTitle, MessageBoxButton.OKCancel);
            if (result == MessageBoxResult.OK)
            {
                UserModel.Instance.SignOut();
                // Sign-out happens before going back, so the previous page sees the signed-out
                // state.
                NavigationService.GoBack();
            }
        }

        // sync button
        void OnSyncClick(object sender, EventArgs e)
        {
            D.Func();
            // Queues a restore and then a backup. It does not cancel actions that are already
            // queued.
            SyncModel.Instance.ScheduleSync();
        }
    }
}
