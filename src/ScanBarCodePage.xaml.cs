/*
 * Runs a camera scanning loop that reads a one-dimensional barcode, or a QR code when the "reader"
 * query value is "qr", then returns to the previous page. Each navigation here creates a
 * PhotoCamera, and each camera step (initialization, autofocus, preview capture) is handed to the
 * UI thread through the dispatcher, while decoding runs on the thread pool. The private
 * _cameraState field gates the steps: Ready after setup, Busy while focusing, and Ready again once
 * a preview frame is copied. A failed decode waits a second and starts focusing again, so the loop
 * repeats until a code is found or the user leaves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using com.google.zxing;
using com.google.zxing.common;
using com.google.zxing.oned;
using com.google.zxing.qrcode;

namespace CardsWithMe
{
    public partial class ScanBarCodePage
        : PhoneApplicationPage
    {
        /// <summary>
        /// Static, so the values outlive this page instance; they stay null unless a decode
        /// succeeds.
        /// </summary>
        public static string BarCode { get; set; }
        public static string CodeFormat { get; set; }

        public ScanBarCodePage()
        {
            D.Func();

            // Cleared for every new page instance, so values from an earlier scan do not remain
            // when this scan ends without a result.
            BarCode = null;
            CodeFormat = null;

            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            D.Func();

            IDictionary<string, string> queryString = NavigationContext.QueryString;
            // Any value other than "qr" selects the one-dimensional reader and the sharpening pass
            // in DoReadBarCode.
            _readerMode = queryString["reader"];
            D.Print("reader=" + _readerMode);
            if (_readerMode == "qr")
            {
                // Команда Visibility="Collapsed" не срабатывает, поэтому Opacity=0
                redLine.Opacity = 0;
            }

            // The camera is created on every navigation to the page and released in
            // OnNavigatedFrom, so each visit starts from NotInitialized.
            BeginCameraInit();

            base.OnNavigatedTo(e);
        }

        private void BeginCameraInit()
        {
            D.Func();

            try
            {
                // Initialization completes asynchronously in OnCameraInitialized; setting the
                // brush source shows the camera preview on the page.
                _camera = new PhotoCamera();
                _camera.Initialized += new EventHandler<CameraOperationCompletedEventArgs>(OnCameraInitialized);
                _camera.AutoFocusCompleted += new EventHandler<CameraOperationCompletedEventArgs>(OnAutoFocusCompleted);
                viewfinderBrush.SetSource(_camera);
                D.Print("Initializing camera...");
            }
            catch (Exception e)
            {
                D.Print(e.Message);
                // No camera event will come, so the page goes back as when initialization fails.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    NavigationService.GoBack();
                }));
            }
        }

        /// <summary>
        /// Each step of the scan loop runs only when the previous step left the camera in the
        /// expected state; NotInitialized also marks a released camera.
        /// </summary>
        enum CameraState
        {
            NotInitialized,
            Ready,
            Busy
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            D.Func();

            DisposeCamera();

            base.OnNavigatedFrom(e);
        }

        private void DisposeCamera()
        {
            D.Func();

            if (_camera != null)
            {
                try
                {
                    // A new delegate for the same method and target compares equal, so these
                    // remove the handlers added in BeginCameraInit.
                    _camera.Initialized -= new EventHandler<CameraOperationCompletedEventArgs>(OnCameraInitialized);
                    _camera.AutoFocusCompleted -= new EventHandler<CameraOperationCompletedEventArgs>(OnAutoFocusCompleted);
                    _camera.Dispose();
                    D.Print("Camera released");
                }
                catch (Exception e)
                {
                    D.Print(e.Message);
                }
            }
            // Reset even if Dispose threw, so any later step sees no camera and does nothing.
            _camera = null;
            _cameraState = CameraState.NotInitialized;
        }

        protected override void OnBackKeyPress(CancelEventArgs e)
        {
            D.Func();

            // The back press is cancelled and only recorded; the next loop step that calls
            // NeedGoBack performs the navigation.
            _goBack = true;
            e.Cancel = true;
        }

        /// <summary>
        /// Each UI-thread step of the loop calls this first; true means navigation back has started
        /// and the step must stop.
        /// </summary>
        private bool NeedGoBack()
        {
            D.Func();

            if (_goBack)
            {
                NavigationService.GoBack();
                return true;
            }
            return false;
        }

        private void OnCameraInitialized(object sender, CameraOperationCompletedEventArgs e)
        {
            D.Func();

            // Both outcomes go through the page's dispatcher so navigation and CompleteCameraInit
            // run on the UI thread.
            if (!e.Succeeded)
            {
                D.Print(e.Exception != null ? e.Exception.Message : "Camera initialization failed");
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Останавливаю приложение, если камера не инициализирована
                    NavigationService.GoBack();
                }));
                return;
            }

            D.Print("Camera initialized");
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CompleteCameraInit();
            }));
        }

        private void CompleteCameraInit()
        {
            D.Func();

            if (NeedGoBack())
            {
                return;
            }

            // The state check lets setup run once per camera; a repeated call after the state has
            // moved on does nothing.
            if (_camera != null && _cameraState == CameraState.NotInitialized)
            {
                try
                {
                    _camera.FlashMode = FlashMode.On;

                    _previewSize = _camera.PreviewResolution;
                    D.Print("Preview size: " + _previewSize);
                    // The luminance plane has one byte per pixel, so a 640x480 preview needs
                    // 307200 bytes.
                    _previewBuffer = new byte[(int)_previewSize.Width * (int)_previewSize.Height];

                    // A centred square whose side is half the preview height: a 640x480 preview
                    // gives a 240x240 crop of 57600 bytes.
                    _cropSize = new Size(_previewSize.Height / CropHeightFactor, _previewSize.Height / CropHeightFactor);
                    D.Print("Crop size: " + _cropSize);
                    _cropBuffer = new byte[(int)_cropSize.Width * (int)_cropSize.Height];

                    // Keeps the preview aspect ratio at the page height: with ActualHeight 800 and
                    // a 640x480 preview the rectangle is about 1066.67 wide.
                    videoRectangle.Width = _previewSize.Width * ActualHeight / _previewSize.Height;
                    videoRectangle.Height = ActualHeight;                    

                    _cameraState = CameraState.Ready;
                    D.Print("Camera is ready");

                    // The flag only reaches the trace call; retries from DoReadBarCode pass false.
                    BeginAutoFocus(true);
                }
                catch (Exception e)
                {
                    D.Print(e.Message);
                    NavigationService.GoBack();
                }
            }
        }

        private void BeginAutoFocus(bool firstTry)
        {
            D.Func(firstTry);

            if (NeedGoBack())
            {
                return;
            }

            progressBar.IsIndeterminate = false;

            // Focus starts only from Ready; moving to Busy lets BeginReadingBarCode accept the
            // focus result.
            if (_camera != null && _cameraState == CameraState.Ready)
            {
                try
                {
                    _camera.Focus();
                    _cameraState = CameraState.Busy;
                }
                catch (Exception e)
                {
                    D.Print(e.Message);
                    NavigationService.GoBack();
                }
            }
        }

        private void OnAutoFocusCompleted(object sender, CameraOperationCompletedEventArgs e)
        {
            D.Func();

            if (!e.Succeeded)
            {
                D.Print(e.Exception != null ? e.Exception.Message : "Auto focus failed");
            }

            // The frame is read whether or not focus succeeded, so a failed focus still gets a
            // decode attempt.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                BeginReadingBarCode();
            }));
        }

        private void BeginReadingBarCode()
        {
            D.Func();

            if (NeedGoBack())
            {
                return;
            }

            if (_camera != null && _cameraState == CameraState.Busy)
            {
                try
                {
                    // Copies the current luminance frame before decoding starts on the thread
                    // pool; returning to Ready lets the next BeginAutoFocus proceed.
                    _camera.GetPreviewBufferY(_previewBuffer);
                    System.Threading.ThreadPool.QueueUserWorkItem(ReadBarCode, this);
                    _cameraState = CameraState.Ready;
                    progressBar.IsIndeterminate = true;
                }
                catch (Exception e)
                {
                    D.Print(e.Message);
                    NavigationService.GoBack();
                }
            }
        }

        private static void ReadBarCode(object state)
        {
            ScanBarCodePage _this = state as ScanBarCodePage;
            _this.DoReadBarCode();
        }

        PhotoCamera _camera;
        byte[] _previewBuffer;
        Size _previewSize;
        byte[] _cropBuffer;
        Size _cropSize;
        BitMatrix _decodeMatrix;
        bool _goBack;
        string _readerMode;
        CameraState _cameraState;

        /// <summary>
        /// Divisor of the preview height that gives the side of the square crop.
        /// </summary>
        const double CropHeightFactor = 2;

        private void DoReadBarCode()
        {
            D.Func();

            try
            {
                // Вырезаем из изображения центральный квадрат
                int x = ((int)_previewSize.Width - (int)_cropSize.Width) / 2;
                // With the x offset above, this places the crop's top-left corner: for 640x480 and
                // a 240 crop, x is 200 and y is 120.
                int y = ((int)_previewSize.Height - (int)_cropSize.Height) / 2;
                // Crop row i is copied from preview row i + y starting at column x; in the example
                // the first copy starts at byte 120*640+200 = 77000.
                for (int i = 0; i < _cropSize.Height; ++i)
                {
                    Buffer.BlockCopy(_previewBuffer,
                                     (i + y) * (int)_previewSize.Width + x,
                                     _cropBuffer,
                                     i * (int)_cropSize.Width,
                                     (int)_cropSize.Width);
                }

                Reader barCodeReader = null;
                if (_readerMode == "qr")
                {
                    barCodeReader = new QRCodeReader();
                }
                else
                {
                    // Усиливаем резкость
                    barCodeReader = new MultiFormatOneDReader(null);
                    // Each interior pixel becomes (4*centre - left - right) >> 1, clamped to
                    // 0..255, while the first and last columns keep their values. y0 and y1 hold
                    // values read before overwriting, so every pixel uses unsharpened neighbours.
                    // Neighbours 100 with centre 120 give (480-200)>>1 = 140, and a flat run of
                    // 100 stays 100.
                    for (int i = 0; i < _cropSize.Height; ++i)
                    {
                        int rowPos0 = i * (int)_cropSize.Width;
                        int y0 = _cropBuffer[rowPos0];
                        int y1 = _cropBuffer[rowPos0 + 1];
                        for (int j = 1; j < _cropSize.Width - 1; ++j)
                        {
                            int y2 = _cropBuffer[rowPos0 + j + 1];
                            int Y = (y1 << 2) - y0 - y2 >> 1;
                            if (Y > 255) Y = 255;
                            if (Y < 0) Y = 0;
                            _cropBuffer[rowPos0 + j] = (byte)Y;
                            y0 = y1;
                            y1 = y2;
                        }
                    }
                }

                // The cropped, possibly sharpened square is thresholded to black and white by
                // HybridBinarizer before decoding.
                RGBLuminanceSource ls = new RGBLuminanceSource(_cropBuffer, (int)_cropSize.Width, (int)_cropSize.Height, true);
                HybridBinarizer hb = new HybridBinarizer(ls);
                _decodeMatrix = hb.BlackMatrix;
                BinaryBitmap mybmap = new BinaryBitmap(hb);

                Dictionary<object, object> hint = new Dictionary<object, object>();
                hint.Add(DecodeHintType.LOW_QUALITY_IMAGE, true);
                // A frame without a readable code makes decode throw, which sends control to the
                // catch below.
                Result result = barCodeReader.decode(mybmap, hint);
                // Navigation must run on the UI thread, so the result is posted from this pool
                // thread through the shared dispatcher.
                Helper.Dispatcher.BeginInvoke(delegate()
                {
                    // Останавливаем приложение, если получен результат
                    GoBackWithBarCode(result.Text, result.BarcodeFormat.Name);
                });
            }
            catch
            {
                // Any failure pauses this pool thread for one second before the next
                // focus-and-read cycle, which sets the retry pace.
                Thread.Sleep(1000);
                Helper.Dispatcher.BeginInvoke(delegate()
                {
                    BeginAutoFocus(false);
                });
            }
        }

        /// <summary>
        /// Stores the result, then leaves at once if the camera is Ready; otherwise it sets _goBack
        /// so the step in progress navigates back through NeedGoBack.
        /// </summary>
        private void GoBackWithBarCode(string barCode, string codeFormat)
        {
            D.Func(barCode, codeFormat);

            BarCode = barCode;
            CodeFormat = codeFormat;

            if (_cameraState != CameraState.Ready)
            {
                _goBack = true;
                return;
            }
            NavigationService.GoBack();
        }
    }
}
