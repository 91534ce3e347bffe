/*
 * Code-behind for the sign-in screen. A click checks that email and password are non-empty, starts
 * UserModel.BeginSignIn and disables the buttons. The result arrives through UserModel's
 * WebActionEvent, which the page listens to only while it is the current page. Success navigates
 * to the web account page with its back-entry flag set, and failure shows the error text. Register
 * leads to the register page when the purchase is recorded and to the billing page otherwise.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Navigation;

namespace CardsWithMe
{
    public partial class SignInPage
    {
        public SignInPage()
        {
            D.Func();

            InitializeComponent();

            emailTextBox.Text = UserModel.Instance.Email;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            D.Func();

            base.OnNavigatedTo(e);

            // Subscribing here and unsubscribing in OnNavigatedFrom keeps a page that is not shown
            // from handling results and from being held by the model's event.
            UserModel.Instance.WebActionEvent += WebActionEventHandler;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            D.Func();

            base.OnNavigatedFrom(e);

            UserModel.Instance.WebActionEvent -= WebActionEventHandler;
        }

        private void WebActionEventHandler(WebAction sender, WebActionEventArgs e)
        {
            D.Func();

            // All web actions share this event, so results from other actions are ignored.
            if (sender.Name != "sign_in")
            {
                return;
            }

            // Buttons are re-enabled before either outcome, so the user can retry after an error.
            StopWaiting();

            if (e.IsSuccess)
            {
                WebAccountPage.RemoveBackEntry = true;
                NavigationService.Navigate(new Uri("/Pages/WebAccountPage.xaml", UriKind.Relative));
                return;
            }

            MessageBox.Show(e.ErrorText, AppResources.ErrorTitle, MessageBoxButton.OK);
        }

        private void StartWaiting()
        {
            D.Func();

            progressBar.IsIndeterminate = true;
            signInButton.IsEnabled = false;
            registerButton.IsEnabled = false;
        }

        private void StopWaiting()
        {
            D.Func();

            progressBar.IsIndeterminate = false;
            signInButton.IsEnabled = true;
            registerButton.IsEnabled = true;
        }

        private void OnSignInClick(object sender, RoutedEventArgs e)
        {
            D.Func();

            // Only empty text is rejected; text of spaces passes.
            if (emailTextBox.Text.Length == 0)
            {
                MessageBox.Show(AppResources.EmptyEmailError, AppResources.ErrorTitle, MessageBoxButton.OK);
                return;
            }

            if (passwordBox.Password.Length == 0)
            {
                MessageBox.Show(AppResources.EmptyPasswordError, AppResources.ErrorTitle, MessageBoxButton.OK);
                return;
            }

            UserModel.Instance.BeginSignIn(emailTextBox.Text, passwordBox.Password);
            StartWaiting();
        }

        private void OnRegisterClick(object sender, RoutedEventArgs e)
        {
            D.Func();

            var isPurchased = BillingModel.IsPurchased;
            // D.Print does nothing, but the string is still built because arguments are evaluated
            // before the call.
            D.Print("isPurchased=" + isPurchased);

            if (isPurchased)
            {
                RegisterPage.RemoveBackEntry = true;
                NavigationService.Navigate(new Uri("/Pages/RegisterPage.xaml", UriKind.Relative));
                return;
            }

            BillingPage.RemoveBackEntry = true;
            NavigationService.Navigate(new Uri("/Pages/BillingPage.xaml", UriKind.Relative));
        }

        private void OnForgotPasswordClick(object sender, RoutedEventArgs e)
        {
            D.Func();

            var task = new WebBrowserTask();
            // Appends the path to Config.ServerUrl, which comes from the CWM_SERVER_URL
            // environment variable or its default.
            task.Uri = new Uri(Config.ServerUrl + "/forgot_password", UriKind.Absolute);
            task.Show();
        }
    }
}
