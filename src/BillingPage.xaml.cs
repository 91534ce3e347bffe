/*
 * Lets the user pay for the app, and forwards them to registration once the purchase is already
 * recorded. The static RemoveBackEntry flag is how a caller asks this page to drop the previous
 * page from the back stack when it arrives.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace CardsWithMe
{
  public partial class BillingPage : PhoneApplicationPage
  {
    /// <summary>
    /// Set before navigating here; it is read and reset in OnNavigatedTo, so it applies to one
    /// arrival only.
    /// </summary>
    public static bool RemoveBackEntry { get; set; }
    
    // Constructor
    public BillingPage()
    {
      D.Func();
      InitializeComponent();
    }
    
    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
      D.Func();

      base.OnNavigatedTo(e);

      if (BillingPage.RemoveBackEntry) {
        D.Print("back entry removed");
        BillingPage.RemoveBackEntry = false;
        this.NavigationService.RemoveBackEntry();
      }

      // After a purchase, the page moves on to registration. The flag makes RegisterPage remove
      // this billing page from history, so Back skips it.
      if (BillingModel.IsPurchased) {
        RegisterPage.RemoveBackEntry = true;
        this.NavigationService.Navigate(new Uri("/Pages/RegisterPage.xaml", UriKind.Relative));
      }
   }

    private void OnProceedClick(object sender, RoutedEventArgs e)
    {
      D.Func();

      MarketplaceDetailTask detailTask = new MarketplaceDetailTask();
      detailTask.Show();
    }
  }
}
