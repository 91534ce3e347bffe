/*
 * Sends an action's request through the phone's background transfer service rather than a live
 * connection. Post builds the request, then a dispatcher callback writes the XML body, gzipped if
 * NeedCompressBody says so, to an upload file and only then queues the request. On completion the
 * request is removed, the upload file is deleted, and the downloaded file is parsed by
 * HandleResponse on the dispatcher and then deleted. Revive reattaches the action to a request the
 * service already holds.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Collections.Generic;
using Microsoft.Phone.BackgroundTransfer;
using System.Threading;

namespace CardsWithMe
{
	public abstract class BackgroundAction : WebAction
	{
		private BackgroundTransferRequest _request;
		private IsolatedStorageFile _fileStore = IsolatedStorageFile.GetUserStoreForApplication();

		protected BackgroundAction(string name, Dictionary<string, string> parameters) : base(name, parameters)
		{
			// The transfer service only accepts upload and download locations under this folder,
			// so it must exist before any request points into it.
			if (!_fileStore.DirectoryExists("/shared/transfers"))
			{
				_fileStore.CreateDirectory("/shared/transfers");
			}
		}
		
		/// <summary>
		/// Fields are not zero-padded, so a month of 3 appears as "3". The upload and download
		/// names built from one timestamp differ only by suffix.
		/// </summary>
		private static string MakeFileName(string prefix, DateTime date, string suffix)
		{
			return String.Format("{0}-{1}{2}{3}-{4}{5}{6}-{7}-{8}.dat",
				prefix, date.Year, date.Month, date.Day,
				date.Hour, date.Minute, date.Second, date.Millisecond, suffix);
		}
		
		public override void Cancel()
		{
			D.Func();
			try
			{
				// Completed requests are skipped, and any failure during removal is swallowed so
				// cancelling never throws.
				if (_request != null &&
					_request.TransferStatus != TransferStatus.Completed)
				{
					BackgroundTransferService.Remove(_request);
				}
			}
			catch
			{
			}
		}
		
		protected void Post(string url)
		{
			D.Func(Name);
			CreateRequest(url);
			Helper.Dispatcher.BeginInvoke(WriteUploadFile, this);
		}
		
		public void Revive(BackgroundTransferRequest request)
		{
			D.Func();
			IsRunning = true;
			_request = request;		
			// Running the handler once before subscribing lets a transfer that has already
			// completed be processed, even though no further status change will fire for it.
			RequestStatusChanged(this, new BackgroundTransferEventArgs(_request));
			_request.TransferStatusChanged += RequestStatusChanged;
		}
		
		protected void CreateRequest(string url)
		{
			D.Func();
			Uri uri = new Uri(url, UriKind.RelativeOrAbsolute);
			_request = new BackgroundTransferRequest(uri);
			_request.Method = "POST";
			_request.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
			DateTime now = DateTime.Now;
			string uploadFileName = MakeFileName(Name, now, "upload");
			_request.UploadLocation = new Uri("shared/transfers/" + uploadFileName, UriKind.RelativeOrAbsolute);
			string downloadFileName = MakeFileName(Name, now, "download");
			_request.DownloadLocation = new Uri("shared/transfers/" + downloadFileName, UriKind.RelativeOrAbsolute);
			_request.Tag = Name;
			_request.TransferStatusChanged += RequestStatusChanged;
		}
		
		private static void WriteUploadFile(object state)
		{
			BackgroundAction action = state as BackgroundAction;
			action.DoWriteUploadFile();
		}
		
		private void DoWriteUploadFile()
		{
			D.Func();
			try
			{
				string uploadFileName = _request.UploadLocation.OriginalString;
				D.Print("fileName=" + uploadFileName);
				// The using block closes the file before Add, so the service reads the complete
				// body.
				using (IsolatedStorageFileStream stream = _fileStore.CreateFile(uploadFileName))
				{
					if (NeedCompressBody())
					{
						_request.Headers.Add("Content-Type", "application/octet-stream");
						using (ICSharpCode.SharpZipLib.GZip.GZipOutputStream encoded =
							new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(stream))
						{
							WriteBody(encoded);
						}
					}
					else
					{
						_request.Headers.Add("Content-Type", "application/xml");					
						WriteBody(stream);					
					}	
				}
				BackgroundTransferService.Add(_request);
			}
			catch (Exception e)
			{
				// The request was not queued, so no completion will delete its upload file.
				if (_fileStore.FileExists(_request.UploadLocation.OriginalString))
				{
					_fileStore.DeleteFile(_request.UploadLocation.OriginalString);
				}
				ReportError(e.Message);
			}
		}
		
		private void RequestStatusChanged(object sender, BackgroundTransferEventArgs e)
		{
			D.Func(_request.TransferStatus);
			// Intermediate statuses are ignored; only completion, whether successful or not, is
			// acted on.
			if (_request.TransferStatus != TransferStatus.Completed)
			{
				return;
			}

			string uploadFileName = _request.UploadLocation.OriginalString;
			D.Print("fileName=" + uploadFileName);
			try
			{
				// Completed requests stay in the service until removed, so removal comes first. A
				// transfer error is then rethrown so it reaches ReportError like any other
				// failure.
				BackgroundTransferService.Remove(_request);
				if (_request.TransferError != null)
				{
					throw _request.TransferError;
				}
				
				Helper.Dispatcher.BeginInvoke(HandleDownloadFile, this);
			}
			catch (Exception error)
			{
				ReportError(error.Message);
			}
			finally
			{
				// The upload file is deleted whether the transfer succeeded or failed.
				_fileStore.DeleteFile(uploadFileName);
			}
		}
		
		private static void HandleDownloadFile(object state)
		{
			BackgroundAction action = state as BackgroundAction;
			action.DoHandleDownloadFile();
		}
		
		private void DoHandleDownloadFile()
		{
			D.Func();

			string downloadFileName = _request.DownloadLocation.OriginalString;
			D.Print("fileName=" + downloadFileName);
			try
			{
				using (IsolatedStorageFileStream stream = _fileStore.OpenFile(downloadFileName, FileMode.Open))
				{
					HandleResponse(stream);
				}
			}
			catch (Exception e)
			{
				ReportError(e.Message);
			}
			finally
			{
				_fileStore.DeleteFile(downloadFileName);
			}
		}

		protected virtual bool NeedCompressBody()
		{
			return false;
		}
	}
}
