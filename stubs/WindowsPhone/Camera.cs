// Stand-in for the phone's camera (DESIGN 3.10): CameraCaptureTask takes "a photo" from a file a
// person names on the screen, and PhotoCamera shows a picture file as its viewfinder frame, so the
// app's own cropping, sharpening and decoding run on a real picture.
using System;
using System.IO;
using System.Threading;
using System.Windows;
using PhoneStandIn;
using SkiaSharp;

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { OK, Cancel }

    public class PhotoResult : EventArgs
    {
        public PhotoResult(TaskResult taskResult, Stream chosenPhoto)
        {
            TaskResult = taskResult;
            ChosenPhoto = chosenPhoto;
        }

        public TaskResult TaskResult { get; private set; }
        public Stream ChosenPhoto { get; private set; }
    }

    public class CameraCaptureTask
    {
        public event EventHandler<PhotoResult> Completed;

        // Asks for a photo file (empty: cancel); Completed follows on the UI thread.
        public void Show()
        {
            string path = Screen.Ask("camera: photo file?");
            var result = new PhotoResult(TaskResult.Cancel, null);
            if (!string.IsNullOrWhiteSpace(path))
            {
                try
                {
                    result = new PhotoResult(TaskResult.OK, File.OpenRead(path.Trim()));
                }
                catch (Exception e)
                {
                    Screen.Print("camera: " + e.Message);
                }
            }
            Screen.Post(() =>
            {
                EventHandler<PhotoResult> handler = Completed;
                if (handler != null) handler(this, result);
            });
        }
    }
}

namespace Microsoft.Devices
{
    public enum FlashMode { Off, On }

    public class CameraOperationCompletedEventArgs : EventArgs
    {
        public CameraOperationCompletedEventArgs(bool succeeded, Exception exception)
        {
            Succeeded = succeeded;
            Exception = exception;
        }

        public bool Succeeded { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class PhotoCamera : IDisposable
    {
        const int Width = 640, Height = 480;

        readonly string _path;
        byte[] _frame;
        Exception _error;
        volatile bool _disposed;

        // Asks which picture is in view. Initialized follows from a worker thread, queued after the
        // UI thread's current work, so the handlers attached right after creation receive it.
        public PhotoCamera()
        {
            _path = Screen.Ask("camera: picture in view?");
            Screen.Post(() => ThreadPool.QueueUserWorkItem(_ =>
            {
                _frame = Capture(_path, out _error);
                Raise(Initialized, _frame != null, _error);
            }));
        }

        public event EventHandler<CameraOperationCompletedEventArgs> Initialized;
        public event EventHandler<CameraOperationCompletedEventArgs> AutoFocusCompleted;

        public Size PreviewResolution { get { return new Size(Width, Height); } }
        public FlashMode FlashMode { get; set; }

        public void Focus()
        {
            ThreadPool.QueueUserWorkItem(_ => Raise(AutoFocusCompleted, _frame != null, _error));
        }

        // Copies the luminance plane of the frame, one byte per pixel, row by row.
        public void GetPreviewBufferY(byte[] pixelData)
        {
            if (_frame == null)
                throw new InvalidOperationException("The camera is not initialized.");
            Buffer.BlockCopy(_frame, 0, pixelData, 0, Math.Min(_frame.Length, pixelData.Length));
        }

        public void Dispose()
        {
            _disposed = true;
        }

        void Raise(EventHandler<CameraOperationCompletedEventArgs> handler, bool succeeded, Exception error)
        {
            if (!_disposed && handler != null)
                handler(this, new CameraOperationCompletedEventArgs(succeeded, error));
        }

        // The picture scaled down (never up) to fit the frame, centred on white, as luminance.
        static byte[] Capture(string path, out Exception error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                using (SKBitmap picture = SKBitmap.Decode(path.Trim()))
                {
                    if (picture == null)
                        throw new IOException("Cannot read the picture " + path.Trim());
                    double scale = Math.Min(1.0, Math.Min((double)Width / picture.Width, (double)Height / picture.Height));
                    int w = Math.Max(1, (int)Math.Round(picture.Width * scale));
                    int h = Math.Max(1, (int)Math.Round(picture.Height * scale));
                    var info = new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
                    using (var frame = new SKBitmap(info))
                    using (var canvas = new SKCanvas(frame))
                    using (SKImage image = SKImage.FromBitmap(picture))
                    {
                        canvas.Clear(SKColors.White);
                        canvas.DrawImage(image, SKRect.Create((Width - w) / 2, (Height - h) / 2, w, h),
                            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                        canvas.Flush();
                        byte[] rgba = frame.Bytes;
                        var y = new byte[Width * Height];
                        for (int i = 0; i < y.Length; i++)
                            y[i] = (byte)((299 * rgba[4 * i] + 587 * rgba[4 * i + 1] + 114 * rgba[4 * i + 2] + 500) / 1000);
                        return y;
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
                return null;
            }
        }
    }
}
