/*
 * Collects an email and password and checks them. It then shows the license text and, if the user
 * accepts, starts registration through UserModel. The page listens to UserModel's web action
 * events only while it is shown. On a successful "register" result it moves to WebAccountPage and
 * removes itself from history. On failure it shows the error text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace CardsWithMe
{
  public partial class RegisterPage : PhoneApplicationPage
  {
    /// <summary>
    /// Set by the page that navigates here, for example BillingPage, so that the page is removed
    /// from the back stack; it is reset after one use.
    /// </summary>
    public static bool RemoveBackEntry { get; set; }

    // Constructor
    public RegisterPage()
    {
      D.Func();
      InitializeComponent();
    }

   protected override void OnNavigatedTo(NavigationEventArgs e)
    {
      D.Func();

      base.OnNavigatedTo(e);

      if (RegisterPage.RemoveBackEntry) {
        D.Print("back entry removed");
        RegisterPage.RemoveBackEntry = false;
        this.NavigationService.RemoveBackEntry();
      }

      // Subscribed on every arrival and removed in OnNavigatedFrom. This keeps one handler
      // attached while the page is visible.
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

      // UserModel raises events for other actions too; only results named "register" concern this
      // page.
      if (sender.Name != "register") {
        return;
      }

      StopWaiting();

      if (e.IsSuccess) {
        // WebAccountPage will remove this registration page from history, so Back does not return
        // to the form.
        WebAccountPage.RemoveBackEntry = true;
        this.NavigationService.Navigate(new Uri("/Pages/WebAccountPage.xaml", UriKind.Relative));
      } else {
        MessageBox.Show(e.ErrorText, AppResources.ErrorTitle, MessageBoxButton.OK);        
      }
    }

    private void StartWaiting() {
      D.Func();
      progressBar.IsIndeterminate = true;
      registerButton.IsEnabled = false;
    }

    private void StopWaiting() {
      D.Func();
      progressBar.IsIndeterminate = false;
      registerButton.IsEnabled = true;
    }
  
    private void OnRegisterClick(object sender, RoutedEventArgs e)
    {
      D.Func();

      if (emailTextBox.Text.Length == 0) {
        MessageBox.Show(AppResources.EmptyEmailError, AppResources.ErrorTitle, MessageBoxButton.OK);
        return;
      }      

      if (passwordBox.Password.Length == 0) {
        MessageBox.Show(AppResources.EmptyPasswordError, AppResources.ErrorTitle, MessageBoxButton.OK);
        return;
      }      

      if (passwordBox.Password != confirmPasswordBox.Password) {
        MessageBox.Show(AppResources.PasswordsDoNotMutchError, AppResources.ErrorTitle, MessageBoxButton.OK);
        return;
      }      

      // The license is shown with OK and Cancel. Registration starts only on OK, and Cancel leaves
      // the form as it was.
      String license = Helper.LoadResourceTextFile("eula", "txt");
      MessageBoxResult result = MessageBox.Show(license, AppResources.LicenseAgreementTitle, MessageBoxButton.OKCancel);
      if (result == MessageBoxResult.OK) {
        UserModel.Instance.BeginRegister(emailTextBox.Text, passwordBox.Password);
        // Disables the button and spins the progress bar until WebActionEventHandler receives the
        // result and calls StopWaiting.
        StartWaiting();
      }
    }
  }
}
