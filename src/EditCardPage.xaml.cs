/*
 * Adds a new card or edits a copy of the current one, then writes the result back to CardsModel
 * when the user saves. The constructor picks which of the two cases applies. It also puts the
 * working copy in EditedCard and binds the page to it. Camera results are shrunk into JPEG bytes
 * and stored on the front or back image, depending on which shoot button started the capture.
 * Barcodes come back from ScanBarCodePage through static fields, which OnNavigatedTo reads when
 * the user returns. Save and cancel both clear EditedCard and go back.
 */
using System;
using System.Data.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using Microsoft.Phone;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;

namespace CardsWithMe
{
  public partial class EditCardPage : PhoneApplicationPage
  {
    private const int ImageMaxQuality = 75;
    private const int ImageMaxWidth = 640;
    private const int ImageMaxHeight = 480;
    private const int ImageMaxSize = 65536;

    private object _shootButtonClicked;

    /// <summary>
    /// Application-wide settings that persist, so the shoot advice is shown only once across runs
    /// of the app.
    /// </summary>
    private static IsolatedStorageSettings _settings = IsolatedStorageSettings.ApplicationSettings;

    private bool ShootAdviceShown {
      get {
        return _settings.ValueOrDefault<bool>("shoot_advice_shown", false);
      }
      set {
        _settings["shoot_advice_shown"] = value;
      }
    }

    private CameraCaptureTask _cameraTask = new CameraCaptureTask();

    // Constructor
    public EditCardPage()
    {
      D.Func();
      
      InitializeComponent();

      // With no current card this is an add. Otherwise the edits go to a clone, so cancelling
      // leaves the original card untouched.
      if (CardsModel.Instance.CurrentCard == null) {
        PageTitle.Text = AppResources.AddCardTitle;
        CardsModel.Instance.EditedCard = Card.NewCard;
      } else {
        CardsModel.Instance.EditedCard = CardsModel.Instance.CurrentCard.Clone;
      }

      DataContext = CardsModel.Instance.EditedCard;

      _cameraTask.Completed += OnCameraCaptureTaskCompleted;

      InitializeApplicationBar();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e) {
      D.Func();

      // Only a back navigation that carries a non-empty barcode from the scanner updates the card.
      // The static fields are cleared afterwards so a later return does not apply them again.
      if (e.NavigationMode == NavigationMode.Back && !String.IsNullOrEmpty(ScanBarCodePage.BarCode)) {
        CardsModel.Instance.EditedCard.BarCode = ScanBarCodePage.BarCode;
        ScanBarCodePage.BarCode = null;
        CardsModel.Instance.EditedCard.CodeFormat = ScanBarCodePage.CodeFormat;
        ScanBarCodePage.CodeFormat = null;
      }

      base.OnNavigatedTo(e);
    }

    private void InitializeApplicationBar() {
      D.Func();

      ApplicationBar = new ApplicationBar();

      ApplicationBarIconButton saveButton = new ApplicationBarIconButton(new Uri("/Images/appbar.save.rest.png", UriKind.Relative));
      saveButton.Text = AppResources.SaveButton;
      saveButton.Click += OnSaveClick;
      ApplicationBar.Buttons.Add(saveButton);
      ApplicationBarIconButton cancelButton = new ApplicationBarIconButton(new Uri("/Images/appbar.cancel.rest.png", UriKind.Relative));
      cancelButton.Text = AppResources.CancelButton;
      cancelButton.Click += OnCancelClick;
      ApplicationBar.Buttons.Add(cancelButton);
    }

    private void OnCameraCaptureTaskCompleted(object sender, PhotoResult args) {
    D.Func();
    
      if (args.TaskResult == TaskResult.OK) {
        // Decodes the photo at no more than 640x480 before re-encoding it.
        WriteableBitmap image = PictureDecoder.DecodeJpeg(args.ChosenPhoto, ImageMaxWidth, ImageMaxHeight);
        using (MemoryStream ms = new MemoryStream()) {
          int quality = ImageMaxQuality;
          // Re-encodes at quality 75, then 65, 55 and so on, and stops at the first result that is
          // 65536 bytes or smaller. For example, if quality 75 gives 90000 bytes and 65 gives
          // 60000, the 60000-byte encoding is kept. Each pass resets the stream so only the last
          // encoding remains.
          do {          
            ms.SetLength(0);
            image.SaveJpeg(ms, image.PixelWidth, image.PixelHeight, 0, quality);
            D.Print("quality=" + quality + " size=" + ms.Length);
            quality = quality - 10;
          } while (ms.Length > ImageMaxSize);
          Binary data = new Binary(ms.ToArray());

          // The sender stored by OnShootButtonClick decides the side. Any button other than the
          // front one writes the back image.
          if (_shootButtonClicked == shootFrontImageButton) {
            CardsModel.Instance.EditedCard.FrontImage = data;
          } else {
            CardsModel.Instance.EditedCard.BackImage = data;
          }
        }
      }
    }

    private void OnEditCardInfoClick(object sender, RoutedEventArgs e)
    {
      D.Func();
      this.NavigationService.Navigate(new Uri("/Pages/EditCardInfoPage.xaml", UriKind.Relative));
    }

    private void OnShootButtonClick(object sender, RoutedEventArgs e)
    {
      D.Func();

      // The flag is saved before the message box, so the advice appears on the first shot only.
      if (!ShootAdviceShown) {
        ShootAdviceShown = true;
        MessageBox.Show(AppResources.ShootAdviceText, AppResources.ShootAdviceTitle, MessageBoxButton.OK);
      }

      _cameraTask.Show();
      // The sender is kept so that the completion handler, which runs after the camera returns,
      // knows which image to fill.
      _shootButtonClicked = sender;
    }

    private void ScanBarcode() {
      D.Func();
      // The query string asks the scanner page for its "oned" reader.
      this.NavigationService.Navigate(new Uri("/Pages/ScanBarCodePage.xaml?reader=oned", UriKind.Relative));
    }

    private void OnScanButtonClick(object sender, RoutedEventArgs e)
    {
      D.Func();
      ScanBarcode();
    }
    
    private void OnSaveClick(object sender, EventArgs e) {
      D.Func();
      
      // A new card becomes the current card and is added. An existing card is updated from the
      // edited copy, with the original passed alongside it.
      if (CardsModel.Instance.CurrentCard == null) {
        CardsModel.Instance.CurrentCard = CardsModel.Instance.EditedCard;
        CardsModel.Instance.AddCard(CardsModel.Instance.EditedCard); 
      } else {
        CardsModel.Instance.UpdateCard(CardsModel.Instance.CurrentCard, CardsModel.Instance.EditedCard); 
      }

      // Cleared before going back so the next visit starts from a fresh card or clone.
      CardsModel.Instance.EditedCard = null;
      this.NavigationService.GoBack();
    }

    private void OnCancelClick(object sender, EventArgs e) {
      D.Func();
      CardsModel.Instance.EditedCard = null;
      this.NavigationService.GoBack();
    }

  }
}
