/*
 * Base for server actions. Run checks NeedRun, then DoRun sends the request, with subclasses
 * supplying the body through DoWriteRequest. The reply passes through HandleResponse to a fresh
 * WebHandler, and success, no-need or error is reported to WebActionEvent listeners through
 * Helper.Dispatcher.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace CardsWithMe
{
	public abstract class WebAction
	{
		public string Name {get; protected set;}
		public Dictionary<string, string> Parameters {get; protected set;}
		public bool IsRunning {get; protected set;}
		private event WebActionDelegate webActionEventListener;
	
		public event WebActionDelegate WebActionEvent
		{
			add
			{
				webActionEventListener += value;
			}
			remove
			{
				webActionEventListener -= value;
			}
		}
				
		public WebAction(string name, Dictionary<string, string> parameters)
		{			
			Name = name;
			Parameters = parameters;
			// The parent culture is sent, e.g. "de-DE" gives "de". Because Add throws on a
			// duplicate key, callers must not supply "locale" themselves.
			CultureInfo cultureInfo = CultureInfo.CurrentUICulture;
			string parentLanguage = cultureInfo.Parent.Name;
			Parameters.Add("locale", parentLanguage);
		}
		
		public void Run()
		{
			D.Func();
			IsRunning = true;
			// Exceptions thrown synchronously by NeedRun or DoRun become an error report instead
			// of escaping to the caller.
			try
			{
				if (NeedRun())
				{			
					DoRun();			
				}
				else
				{
					ReportNoNeed();
				}
			}
			catch (Exception e)
			{
				ReportError(e.Message);
			}
		}
		
		protected void WriteBody(Stream stream)
		{
			D.Func();
			XmlWriterSettings settings = new XmlWriterSettings()
			{
				Encoding = Encoding.UTF8,
				Indent = false
			};
			using (XmlWriter writer = XmlWriter.Create(stream, settings))
			{
				// The body is always <request>…</request>, UTF-8 encoded, with a standalone
				// declaration.
				writer.WriteStartDocument(true);
				writer.WriteStartElement("request");
				DoWriteRequest(writer);
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}
		}
		
		protected void HandleResponse(Stream stream)
		{
			D.Func();

			if (NeedDecompressResponse())
			{
				using (ICSharpCode.SharpZipLib.GZip.GZipInputStream decoded =
					new ICSharpCode.SharpZipLib.GZip.GZipInputStream(stream))
				{
					ParseResponse(decoded);
				}
			}
			else
			{
				ParseResponse(stream);
			}
		}

		private void ParseResponse(Stream stream)
		{
			D.Func();
			WebHandler handler = WebHandler();
			handler.Parse(stream);
			// Success is reported only after parsing returns without throwing. A parse exception
			// propagates to the caller, which reports it as an error.
			ReportSuccess();
		}
		
		protected virtual bool NeedRun()
		{
			return true;
		}
		
		public virtual void Cancel()
		{
		}
		
		protected abstract void DoRun();
		
		protected virtual void DoWriteRequest(XmlWriter writer)
		{
		}
		
		protected virtual bool NeedDecompressResponse()
		{
			return false;
		}
		
		protected virtual void ReportSuccess()
		{
			D.Func();
			Helper.Dispatcher.BeginInvoke(() =>
				{
					if (webActionEventListener != null)
					{
						webActionEventListener(this, new WebActionEventArgs());
					}									
				});
		}

		protected virtual void ReportNoNeed()
		{
			D.Func();
			Helper.Dispatcher.BeginInvoke(() =>
				{
					if (webActionEventListener != null)
					{
						// Listeners receive the same argument shape as for success, with no error
						// text.
						webActionEventListener(this, new WebActionEventArgs());
					}									
				});
		}

		
		protected virtual void ReportError(string error)
		{
			D.Func(error);
			Helper.Dispatcher.BeginInvoke(() =>
				{
					if (webActionEventListener != null)
					{
						webActionEventListener(this, new WebActionEventArgs(error));
					}					
				});
		}
		
		protected abstract WebHandler WebHandler();

		protected string ActionUrl()
		{
			string url = Config.ServerUrl + "/mobile/" + Name + ".xml?";
			foreach (string key in Parameters.Keys)
			{
				// Null values become empty strings. For example, {email: "a@b"} gives
				// ".../mobile/register.xml?email=a%40b&", and the URL always ends with a trailing
				// ampersand.
				url += Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(Parameters[key] ?? String.Empty) + "&";
			}
			return url;
		}
	}
}
