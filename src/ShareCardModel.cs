using System;
using System.Collections.Generic;
using System.IO;

namespace CardsWithMe
{
    public class ShareCardModel
    {
        public static readonly string SCHEME = "cwm://";

        #region Instance

        private static readonly ShareCardModel _instance = new ShareCardModel();

        public static ShareCardModel Instance
        {
            get { return _instance; }
        }

        #endregion

        #region WebActionEvent

        public event WebActionDelegate WebActionEvent;

        #endregion

        #region Constructors

        private ShareCardModel()
        {
            D.Func();
        }

        #endregion

        #region Card

        /// <summary>
        /// This holds the card from the last successful share. ImportCardPage reads it and then
        /// sets it to null.
        /// </summary>
        public Card Card { get; set; }
        
        #endregion

        #region Actions

        /// <summary>
        /// Each running action stays referenced here until its completion handler removes it.
        /// </summary>
        private List<WebAction> _actions = new List<WebAction>();

        #endregion
        
        #region Methods

        private const int MIN_URI_LENGTH = 14;

        public static bool validateShareUri(string uri)
        {
            if (uri == null || uri.Length < MIN_URI_LENGTH)
            {
                return false;
            }

            if (!uri.StartsWith(SCHEME))
            {
                return false;
            }

            string[] slashParts = uri.Substring(SCHEME.Length).Split('/');
            if (slashParts.Length != 2)
            {
                return false;
            }

            return true;
        }
                
        public void ShareCard(string uri)
        {
            D.Func(uri);
            // The uri is expected to have passed validateShareUri. A uri without a slash would
            // leave one part, and slashParts[1] would throw.
            string[] slashParts = uri.Substring(SCHEME.Length).Split('/');
            ShareCardAction action = ShareCardAction.Create(slashParts[0], slashParts[1]);
            action.WebActionEvent += WebActionEventHandler;
            _actions.Add(action);
            // The handler is attached before Run, so a completion reported during Run is not
            // missed.
            action.Run();
        }

        #endregion

        #region WebAction Event Handlers
        
        private void WebActionEventHandler(WebAction sender, WebActionEventArgs e)
        {
            D.Func();
            // Removal and re-raising happen on the dispatcher thread, so subscribers can touch UI
            // elements and _actions is changed only from that thread.
            Helper.Dispatcher.BeginInvoke(() =>
                {
                    _actions.Remove(sender);                        
                    if (WebActionEvent != null)
                    {
                        WebActionEvent(sender, e);
                    }
                }
            );
        }

        #endregion
    }
}
