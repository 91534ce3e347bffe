/*
 * Runs an action over a live HttpWebRequest by chaining asynchronous callbacks. Post writes the
 * XML body into the request stream before asking for the response, while Get asks for it directly.
 * Both paths end in HandleResponse, and a failure at any stage becomes ReportError.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Xml.XPath;

namespace CardsWithMe
{
	public abstract class ForegroundAction : WebAction
	{
		protected ForegroundAction(string name, Dictionary<string, string> parameters) : base(name, parameters)
		{
		}
		
		protected void Get(string url)
		{
			D.Func(Name);
			try
			{
				HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
				req.BeginGetResponse(new AsyncCallback(GetResponseCallback), req);
			}
			catch (Exception e)
			{
				ReportError(e.Message);
			}
		}
		
		protected void Post(string url)
		{
			D.Func(Name);
			try
			{
				HttpWebRequest req = WebRequest.Create(url) as HttpWebRequest;
				req.Method = "POST";
				req.ContentType = "application/xml";
				req.BeginGetRequestStream(new AsyncCallback(GetRequestStreamCallback), req);
			}
			catch (Exception e)
			{
				ReportError(e.Message);
			}
		}
		
		private void GetRequestStreamCallback(IAsyncResult result)
		{
			D.Func();
			try
			{
				HttpWebRequest req = (HttpWebRequest) result.AsyncState;
				using (Stream stream = req.EndGetRequestStream(result))
				{
					// The body must be fully written and the stream closed before the response is
					// requested.
					WriteBody(stream);
				}
				req.BeginGetResponse(new AsyncCallback(GetResponseCallback), req);
			}
			catch (Exception e)
			{
				ReportError(e.Message);
			}
		}
		
		private void GetResponseCallback(IAsyncResult result)
		{
			D.Func();
			try
			{
				HttpWebRequest req = (HttpWebRequest) result.AsyncState;
				HttpWebResponse resp = req.EndGetResponse(result) as HttpWebResponse;
				// A non-OK reply is closed and reported with its status description instead of
				// being parsed.
				if (resp.StatusCode != HttpStatusCode.OK)
				{
					resp.Close();
					ReportError(resp.StatusDescription);
					return;
				}
				
				D.Print("ContentType=" + resp.ContentType);
				D.Print("ContentLength=" + resp.ContentLength);
				// Headers are only logged; they do not affect parsing.
				foreach (string key in resp.Headers.AllKeys)
				{
					D.Print(key + ": " + resp.Headers[key]);
				}

				using (Stream stream = resp.GetResponseStream())
				{
					// HandleResponse parses the reply and reports success; parse errors land in
					// the catch below.
					HandleResponse(stream);
				}
			}
			catch (Exception e)
			{
				ReportError(e.Message);
			}
		}
	}
}
