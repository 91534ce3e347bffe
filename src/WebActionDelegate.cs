/*
 * Declares the callback signature for web action results.
 */
using System.IO.IsolatedStorage;

namespace CardsWithMe
{
  public delegate void WebActionDelegate(WebAction sender, WebActionEventArgs e);
}
