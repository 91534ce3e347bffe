// Stand-in for the phone's background transfer service (DESIGN 3.9): HttpClient sends the upload
// file on a worker thread and writes the answer to the download file. Requests outlive the app: each
// is kept as an XML file under shared/transfers/ in the isolated store until Remove; the next start
// lists them again and sends the unfinished ones.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;
using PhoneStandIn;

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferPreferences { None, AllowCellularAndBattery }

    /// <summary>
    /// Only four statuses, so a request goes straight from Transferring to Completed; the phone's
    /// enum also has Paused, Unknown and waiting states such as WaitingForWiFi and
    /// WaitingForExternalPower.
    /// </summary>
    public enum TransferStatus { None, Waiting, Transferring, Completed }

    public class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferEventArgs(BackgroundTransferRequest request) { Request = request; }
        public BackgroundTransferRequest Request { get; private set; }
    }

    /// <summary>
    /// This class has no byte counts and no TransferProgressChanged event, unlike the phone's
    /// request, which reports progress while it runs.
    /// </summary>
    public class BackgroundTransferRequest
    {
        public BackgroundTransferRequest(Uri requestUri)
        {
            RequestUri = requestUri;
            Method = "GET";
            Headers = new Dictionary<string, string>();
        }

        public Uri RequestUri { get; private set; }
        public string Method { get; set; }
        public IDictionary<string, string> Headers { get; private set; }
        public Uri UploadLocation { get; set; }
        public Uri DownloadLocation { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// This value is saved and loaded but never read when sending. On the phone it decides
        /// whether a transfer may run on cellular data or on battery, and that enum also has
        /// AllowCellular and AllowBattery.
        /// </summary>
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public Exception TransferError { get; internal set; }

        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;

        internal string File;      // its record in the isolated store
        internal bool Removed;
        internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();

        internal void RaiseStatusChanged()
        {
            EventHandler<BackgroundTransferEventArgs> handler = TransferStatusChanged;
            if (handler != null) handler(this, new BackgroundTransferEventArgs(this));
        }
    }

    public static class BackgroundTransferService
    {
        const string Folder = "shared/transfers";
        static readonly object _lock = new object();
        static readonly HttpClient _http = new HttpClient();
        static readonly List<BackgroundTransferRequest> _requests = new List<BackgroundTransferRequest>();

        // First use: the requests kept from an earlier run come back in the order they were added;
        // unfinished ones are sent again.
        static BackgroundTransferService()
        {
            IsolatedStorageFile store = Store;
            if (!store.DirectoryExists(Folder))
                return;
            foreach (string name in store.GetFileNames(Folder + "/*.request").OrderBy(n => n, StringComparer.Ordinal))
            {
                BackgroundTransferRequest request = Load(store, Folder + "/" + name);
                _requests.Add(request);
                if (request.TransferStatus != TransferStatus.Completed)
                    Start(request);
            }
        }

        static IsolatedStorageFile Store { get { return IsolatedStorageFile.GetUserStoreForApplication(); } }

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get { lock (_lock) return _requests.ToArray(); }
        }

        /// <summary>
        /// A request added twice gets a new record and a second list entry, and it is sent again,
        /// unlike the phone, which throws InvalidOperationException. No cap on the number of queued
        /// requests is checked either, where the phone limits each app.
        /// </summary>
        public static void Add(BackgroundTransferRequest request)
        {
            lock (_lock)
            {
                request.File = Folder + "/" + DateTime.UtcNow.Ticks + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".request";
                Save(request);
                _requests.Add(request);
            }
            Start(request);
        }

        public static void Remove(BackgroundTransferRequest request)
        {
            lock (_lock)
            {
                if (!_requests.Remove(request))
                    return;
                request.Removed = true;
                request.Cancel.Cancel();
                // An unfinished request ends as cancelled: Completed, with its error.
                if (request.TransferStatus != TransferStatus.Completed)
                    Screen.Post(() =>
                    {
                        request.TransferError = new OperationCanceledException("The transfer was cancelled.");
                        request.TransferStatus = TransferStatus.Completed;
                        request.RaiseStatusChanged();
                    });
                IsolatedStorageFile store = Store;
                if (store.FileExists(request.File))
                    store.DeleteFile(request.File);
            }
        }

        static void Start(BackgroundTransferRequest request)
        {
            // The status changes here without TransferStatusChanged, whereas the phone raises that
            // event on every change of status.
            request.TransferStatus = TransferStatus.Transferring;
            ThreadPool.QueueUserWorkItem(_ => Send(request));
        }

        // Sends the request; the answer goes to the download file when it is 2xx. The status turns
        // Completed on the UI thread together with TransferStatusChanged, as on the phone.
        static void Send(BackgroundTransferRequest request)
        {
            Exception error = null;
            try
            {
                IsolatedStorageFile store = Store;
                var message = new HttpRequestMessage(new HttpMethod(request.Method), request.RequestUri);
                if (request.UploadLocation != null)
                {
                    using (Stream upload = store.OpenFile(request.UploadLocation.OriginalString, FileMode.Open, FileAccess.Read))
                    {
                        var copy = new MemoryStream();
                        upload.CopyTo(copy);
                        message.Content = new ByteArrayContent(copy.ToArray());
                    }
                }
                foreach (KeyValuePair<string, string> header in request.Headers)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using (HttpResponseMessage answer = _http.Send(message, request.Cancel.Token))
                {
                    if (!answer.IsSuccessStatusCode)
                        throw new HttpRequestException("The server answered " + (int)answer.StatusCode + " " + answer.ReasonPhrase);
                    if (request.DownloadLocation != null)
                    {
                        using (Stream download = store.CreateFile(request.DownloadLocation.OriginalString))
                            answer.Content.ReadAsStream().CopyTo(download);
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
            }
            lock (_lock)
            {
                if (request.Removed)
                    return;
                Save(request, TransferStatus.Completed, error);
            }
            Screen.Post(() =>
            {
                if (request.Removed)
                    return;
                request.TransferError = error;
                request.TransferStatus = TransferStatus.Completed;
                request.RaiseStatusChanged();
            });
        }

        static void Save(BackgroundTransferRequest request, TransferStatus status = TransferStatus.Waiting, Exception error = null)
        {
            var record = new XElement("request",
                new XAttribute("uri", request.RequestUri.OriginalString),
                new XAttribute("method", request.Method),
                new XAttribute("status", status),
                new XAttribute("preferences", request.TransferPreferences),
                request.UploadLocation == null ? null : new XAttribute("upload", request.UploadLocation.OriginalString),
                request.DownloadLocation == null ? null : new XAttribute("download", request.DownloadLocation.OriginalString),
                request.Tag == null ? null : new XAttribute("tag", request.Tag),
                error == null ? null : new XAttribute("error", error.Message),
                request.Headers.Select(h => new XElement("header", new XAttribute("name", h.Key), new XAttribute("value", h.Value))));
            IsolatedStorageFile store = Store;
            if (!store.DirectoryExists(Folder))
                store.CreateDirectory(Folder);
            using (Stream stream = store.CreateFile(request.File))
                record.Save(stream);
        }

        static BackgroundTransferRequest Load(IsolatedStorageFile store, string file)
        {
            XElement record;
            using (Stream stream = store.OpenFile(file, FileMode.Open, FileAccess.Read))
                record = XElement.Load(stream);
            var request = new BackgroundTransferRequest(new Uri((string)record.Attribute("uri"), UriKind.RelativeOrAbsolute));
            request.File = file;
            request.Method = (string)record.Attribute("method");
            request.TransferStatus = Enum.Parse<TransferStatus>((string)record.Attribute("status"));
            request.TransferPreferences = Enum.Parse<TransferPreferences>((string)record.Attribute("preferences"));
            request.Tag = (string)record.Attribute("tag");
            string upload = (string)record.Attribute("upload"), download = (string)record.Attribute("download");
            string error = (string)record.Attribute("error");
            if (upload != null) request.UploadLocation = new Uri(upload, UriKind.Relative);
            if (download != null) request.DownloadLocation = new Uri(download, UriKind.Relative);
            if (error != null) request.TransferError = new Exception(error);
            foreach (XElement header in record.Elements("header"))
                request.Headers.Add((string)header.Attribute("name"), (string)header.Attribute("value"));
            return request;
        }
    }
}
