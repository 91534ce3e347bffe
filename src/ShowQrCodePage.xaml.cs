/*
 * Displays a text passed in the navigation query string. The text is exposed as a Text property
 * with change notification, so the page's own XAML can bind to it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Phone.Controls;

namespace CardsWithMe
{
    public partial class ShowQrCodePage : PhoneApplicationPage, System.ComponentModel.INotifyPropertyChanged
    {
        string _text;

        public string Text
        {
            get { return _text; }
            set
            {
                // Notifying only on a real change avoids a redundant binding update when the same
                // text arrives again.
                if (_text != value)
                {
                    _text = value;
                    NotifyPropertyChanged("Text");
                }
            }
        }
        
        // Constructor
        public ShowQrCodePage()
        {
            InitializeComponent();
            // Making the page its own data context lets bindings to Text resolve against this
            // instance.
            DataContext = this;
        }

        // When page is navigated to take the text to show from the query string
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            D.Func();
            IDictionary<string, string> urlParams = NavigationContext.QueryString;
            // The query string must contain a text key, because the dictionary indexer throws if
            // it is missing.
            Text = urlParams["text"];

            D.Print("text=" + Text);
            
            base.OnNavigatedTo(e);
        }

        // Support binding to in-page properties
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null and nothing is raised.
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
