/*
 * Lets the user edit the text fields of the card held in CardsModel.Instance.EditedCard. The
 * constructor binds the page to that card and builds an application bar with OK and Cancel
 * buttons. OK copies every text box back onto the card before navigating back, and Cancel only
 * navigates back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace CardsWithMe
{
    public partial class EditCardInfoPage : PhoneApplicationPage
    {
        public EditCardInfoPage()
        {
            D.Func();
            InitializeComponent();
            // The XAML bindings read from the card that is being edited, so the text boxes open
            // with its current values.
            DataContext = CardsModel.Instance.EditedCard;
            InitializeApplicationBar();
        }

        private void InitializeApplicationBar()
        {
            D.Func();
            ApplicationBar = new ApplicationBar();

            ApplicationBarIconButton okButton = new ApplicationBarIconButton(new Uri("/Images/appbar.check.rest.png", UriKind.Relative));
            okButton.Text = AppResources.OkButton;
            okButton.Click += new EventHandler(OnOkClick);
            ApplicationBar.Buttons.Add(okButton);

            ApplicationBarIconButton cancelButton = new ApplicationBarIconButton(new Uri("/Images/appbar.cancel.rest.png", UriKind.Relative));
            cancelButton.Text = AppResources.CancelButton;
            cancelButton.Click += new EventHandler(OnCancelClick);
            ApplicationBar.Buttons.Add(cancelButton); 
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            D.Func();
            // Each value is copied from its text box here, so the card changes only when OK is
            // pressed.
            CardsModel.Instance.EditedCard.Name = nameTextBox.Text;
            CardsModel.Instance.EditedCard.Number = numberTextBox.Text;
            CardsModel.Instance.EditedCard.Holder = holderTextBox.Text;
            CardsModel.Instance.EditedCard.Address = addressTextBox.Text;
            CardsModel.Instance.EditedCard.Phone = phoneTextBox.Text;
            CardsModel.Instance.EditedCard.WebSite = webSiteTextBox.Text;
            CardsModel.Instance.EditedCard.Note = noteTextBox.Text;
            
            NavigationService.GoBack();
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            D.Func();
            // No text box value is copied, so this handler leaves EditedCard as it was.
            NavigationService.GoBack();
        }
    }
}
