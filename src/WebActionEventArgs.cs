/*
 * Carries a web action's outcome. The parameterless constructor marks success with no error text,
 * and the string constructor marks failure with that text.
 */
using System;

namespace CardsWithMe
{
    public class WebActionEventArgs : EventArgs
    {
        public bool IsSuccess
        {
            get;
            set;
        }

        public String ErrorText
        {
            get;
            set;
        }

        public WebActionEventArgs()
        {
            IsSuccess = true;
        }

        public WebActionEventArgs(String error)
        {
            IsSuccess = false;
            ErrorText = error;
        }
    }
}
