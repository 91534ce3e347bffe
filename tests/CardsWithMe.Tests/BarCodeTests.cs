// Issue 6: card photos, scanning a barcode, sharing a card by QR code and importing a shared card;
// then the rules these rest on.
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Phone;
using SkiaSharp;
using Xunit;
using static ZXing.BarcodeFormat;

namespace CardsWithMe.Tests
{
    public class BarCodeTests : PhoneTest
    {
        /// <summary>
        /// A 140 px square centred on (320, 240): (250+390)/2 = 320 and (170+310)/2 = 240.
        /// </summary>
        static readonly SKRectI Centre = new SKRectI(250, 170, 390, 310);

        static Card Edited => CardsModel.Instance.EditedCard;

        /// <summary>
        /// Single throws unless exactly one line of the page dump starts with two spaces, the
        /// element name and a space.
        /// </summary>
        static string Shown(string element) => Phone.Do("show").Single(l => l.StartsWith("  " + element + " "));

        [Fact]
        public void ShotPhotosAreKeptUnder64KBAndShownOnTheEditCardAndListPages()
        {
            // Reset so the shoot advice is shown again; the log below must hold it.
            IsolatedStorageSettings.ApplicationSettings["shoot_advice_shown"] = false;
            string large = Photo(2000, 1500, 1), small = Photo(400, 300, 2);
            // The photo is too detailed for 64 KB at the first quality, so the app has to lower it.
            using (var file = File.OpenRead(large))
            using (var first = new MemoryStream())
            {
                PictureDecoder.DecodeJpeg(file, 640, 480).SaveJpeg(first, 640, 480, 0, 75);
                Assert.True(first.Length > 65536);
            }

            var log = Phone.Do("appbar Add\ntap shootFrontImageButton", "ok", large);
            Assert.Contains(Message(AppResources.ShootAdviceTitle, AppResources.ShootAdviceText), log);
            Assert.Contains("camera: photo file?", log);
            var front = Edited.FrontImage;
            // The stored photo is non-empty and at most 64 KB (65536 bytes), although the same
            // picture at 640x480 and quality 75 is larger.
            Assert.InRange(front.Length, 1, 65536);
            Assert.EndsWith("[jpeg 640x480 " + front.Length + " bytes]", Shown("frontImage"));

            // No answer is given for the advice, because it appears only the first time; the log
            // holds just the camera prompt.
            log = Phone.Do("tap shootBackImageButton", small);
            Assert.Equal(new[] { "camera: photo file?" }, log);
            var back = Edited.BackImage;
            Assert.EndsWith("[jpeg 400x300 " + back.Length + " bytes]", Shown("backImage"));

            // An empty answer leaves the camera with no photo, so the front image must stay the
            // same object.
            Phone.Do("tap shootFrontImageButton", "");
            Assert.Same(front, Edited.FrontImage);

            Phone.Do("appbar Save");
            Assert.Same(front, CardsModel.Instance.MyCards[0].FrontImage);
            Assert.Contains("    [0] [jpeg 640x480 " + front.Length + " bytes]", Phone.Do("show"));
            Phone.Do("tap coverFlow 0");
            At(CardPage);
            Assert.EndsWith("[jpeg 640x480 " + front.Length + " bytes]", Shown("frontImage"));
            Assert.EndsWith("[jpeg 400x300 " + back.Length + " bytes] (hidden)", Shown("backImage"));
            // Removes the card this test added, so the list is as before for the next test.
            Phone.Do("back\nhold coverFlow 0 delete", "ok");
        }

        [Fact]
        public void ScannedBarcodeFillsTheCardAndIsDrawnOnTheEditAndCardPages()
        {
            const string ean = "5901234123457";
            Phone.Do("appbar Add\ntap scanButton", CodePicture((ean, EAN_13, new SKRectI(220, 200, 420, 280))));
            At(EditPage);
            Assert.Contains(ScanPage + "?reader=oned", Visited);
            Assert.Equal((ean, "EAN_13"), (Edited.BarCode, Edited.CodeFormat));
            Assert.Equal(ean, Element<TextBlock>("barCodeText").Text);
            string file = NewFile("edit.png");
            Phone.Do("snap barCodeImage " + file);
            // The drawn image must decode to the same value and format, not just show the text.
            Assert.Equal((ean, EAN_13), Decode(file));

            Phone.Do("appbar Save\ntap coverFlow 0\ntap barCodeButton");
            At(CardPage);
            var shown = Phone.Do("show");
            Assert.Contains("  barCodePanel StackPanel", shown);
            Assert.Contains("  - TextBlock \"" + ean + "\"", shown);
            file = NewFile("card.png");
            Phone.Do("snap barCodePanel " + file);
            Assert.Equal((ean, EAN_13), Decode(file));
            Phone.Do("back\nhold coverFlow 0 delete", "ok");
        }

        [Fact]
        public void WithNoCodeInViewTheScannerKeepsTryingUntilBack()
        {
            Phone.Do("appbar Add\ntap scanButton\nwait 2500", CodePicture());
            Assert.Equal(ScanPage, Phone.PagePath);
            Phone.Do("back");
            At(EditPage);
            Assert.Null(Edited.BarCode);
            Assert.Null(Edited.CodeFormat);
            Assert.EndsWith("[no picture]", Shown("barCodeImage"));
            Phone.Do("appbar Cancel");
        }

        [Fact]
        public void ShareAsksToSignInThenForABackupThenShowsTheShareUriAsQrCode()
        {
            var server = StartServer();
            string url = server.Urls.First(), home = NewFile("phone"), file = NewFile("qr.png");
            var user = NewUser(url);
            try
            {
                // The share flow reaches the sign-in itself, so the "appbar Web account" step of
                // the usual sign-in script is cut off.
                var output = Run(url, home, "tap coverFlow 0\nappbar Share via QR code\nok\n" + SignInLines(user).Substring("appbar Web account\n".Length) + Settle);
                // InRange(x, 0, y) means the text was printed (x ≥ 0) and not after y.
                Assert.InRange(output.IndexOf(Error("Use data synchronization?")), 0, output.IndexOf("page: " + SignInPage));
                Assert.InRange(output.IndexOf("page: " + SignInPage), 0, output.IndexOf("page: " + WebAccountPage));

                // Started again, the list holds the cards as the backup left them.
                output = Run(url, home, "tap coverFlow 0\nappbar Share via QR code\nsnap barCodeImage " + file + "\n");
                Assert.DoesNotContain("message:", output);
                Assert.Contains("page: /Pages/ShowQrCodePage.xaml", output);
                var keys = ServerCards(user).Select(c => (string)c.Attribute("share_key"));
                Assert.Contains(Decode(file), keys.Select(k => ("cwm://" + user.Email + "/" + k, QR_CODE)));
            }
            finally { Stop(server); }
            // With the server gone, a new card cannot be backed up: sharing it asks for a backup.
            var last = Run(url, home, "appbar Add\nappbar Save\ntap coverFlow 0\nappbar Share via QR code\nok\n");
            Assert.InRange(last.IndexOf(Error("You are signed in. Backup data?")), 0, last.IndexOf("page: " + WebAccountPage));
        }

        [Fact]
        public void ScannedShareQrCodeImportsTheCardOnAcceptOnly()
        {
            // An owner only this test registers, and a fixed key: the QR picture is the same on every run.
            var owner = new User { Email = "sharer@example.com", Password = "pw" + G(), Server = Phone.ServerUrl };
            Assert.NotNull(Get(owner, "register").Element("user"));
            // A fixed key, together with the fixed owner address, keeps the QR picture the same on
            // every run.
            const long key = 4000000000123;
            string name = "Shared " + G();
            var front = File.ReadAllBytes(Photo(320, 200, 31));
            Backup(owner, new XElement("request", new XElement("new", CardXml("1", key, name, front))));
            string qr = CodePicture(("cwm://" + owner.Email + "/" + key, QR_CODE, Centre));
            var before = CardsModel.Instance.MyCards.ToList();

            Phone.Do("appbar Scan QR code", qr);
            At(ImportPage);
            Assert.True(Phone.Until(() => Element<Button>("acceptButton").IsEnabled));
            var shown = Phone.Do("show");
            Assert.Contains("  - TextBlock \"" + name + "\"", shown);
            Assert.Contains("  - TextBlock \"N-" + name + "\"", shown);
            Assert.Contains("  - Image [jpeg 320x200 " + front.Length + " bytes]", shown);
            Phone.Do("tap rejectButton");
            Assert.Equal(ListPage, Phone.PagePath);
            // Rejecting leaves the list equal, item by item, to the list before the scan.
            Assert.Equal(before, CardsModel.Instance.MyCards);

            Phone.Do("appbar Scan QR code", qr);
            At(ImportPage);
            Assert.True(Phone.Until(() => Element<Button>("acceptButton").IsEnabled));
            Phone.Do("tap acceptButton");
            Assert.Equal(ListPage, Phone.PagePath);
            // The accepted card goes in at index 0; the earlier cards follow unchanged.
            Assert.Equal(before, CardsModel.Instance.MyCards.Skip(1));
            var card = CardsModel.Instance.MyCards[0];
            Assert.Equal((name, "N-" + name), (card.Name, card.Number));
            Assert.Equal(front, card.FrontImage.ToArray());
            // The imported card is tied to no server record and gets a share key other than the
            // owner's.
            Assert.Equal((0, 0), (card.UserId, card.RemoteId));
            Assert.NotEqual(key, card.ShareKey);
            Assert.Contains(Rows(), r => r.Id == card.Id && r.Name == name);
            Phone.Do("hold coverFlow 0 delete", "ok");

            // A shared card written with no whitespace between its texts keeps all of them.
            new ShareCardHandler(null).Parse(new MemoryStream(Encoding.UTF8.GetBytes("<response><card><text name=\"name\">A</text><text name=\"number\">B</text></card></response>")));
            Assert.Equal(("A", "B"), (ShareCardModel.Instance.Card.Name, ShareCardModel.Instance.Card.Number));
        }

        [Fact]
        public void ScannedQrCodeOfOtherTextIsRefused()
        {
            var before = CardsModel.Instance.MyCards.ToList();
            int mark = Mark();
            Phone.Do("appbar Scan QR code", CodePicture(("Some other text", QR_CODE, Centre)), "ok");
            Printed(mark, Error("Qr-code does not match. Try again."));
            Assert.Equal(ListPage, Phone.PagePath);
            // The text is refused before any import page opens.
            Assert.DoesNotContain(Visited, v => v.StartsWith(ImportPage));
            Assert.Equal(before, CardsModel.Instance.MyCards);
        }

        // ---- rules

        [Fact]
        public void TheScannerReadsQrCodesInQrModeAndBarcodesOtherwise()
        {
            // One picture with both: a QR code of a share address no server knows, and a Code 128 below.
            // (The codes' contents are fixed, so that the pictures, and their decoding, are the same on every run.)
            const string uri = "cwm://nobody@example.com/4242", text = "C128-4242";
            // The QR square (y 122 to 222) lies wholly above the Code 128 strip (y 240 to 320), so
            // the two codes never overlap.
            string both = CodePicture((uri, QR_CODE, new SKRectI(270, 122, 370, 222)), (text, CODE_128, new SKRectI(210, 240, 430, 320)));

            Phone.Do("appbar Add\ntap scanButton", both);
            At(EditPage);
            // In barcode mode the QR code in the same picture is passed over.
            Assert.Equal((text, "CODE_128"), (Edited.BarCode, Edited.CodeFormat));
            Phone.Do("appbar Cancel");

            int mark = Mark();
            Phone.Do("appbar Scan QR code", both, "ok");
            Printed(mark, Error("The shared card was not found"));
            // In QR mode the share address is read and handed to the import page, which then finds
            // no such card.
            Assert.Contains(ImportPage + "?uri=" + uri, Visited);
            At(ListPage);
        }
    }
}
