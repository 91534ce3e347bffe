/*
 * Holds one labeled card field for display. Execute hands the value to a phone task chosen by
 * Name: a call for Phone, the browser for WebSite and a map search for Address. Any other name
 * does nothing. ToString returns only Value, so a list that shows the item shows the value.
 */
using System;

namespace CardsWithMe
{
    public class CardInfoItem
    {
        public String Name
        {
            get;
            set;
        }

        public String Value
        {
            get;
            set;
        }

        public override String ToString()
        {
            return Value;
        }

        public void Execute()
        {
            if (Name == "Phone")
            {
                var task = new Microsoft.Phone.Tasks.PhoneCallTask();
                task.PhoneNumber = Value;
                task.Show();
                return;
            }

            if (Name == "WebSite")
            {
                var task = new Microsoft.Phone.Tasks.WebBrowserTask();
                var website = Value;
                if (!website.StartsWith("http://") && !website.StartsWith("https://"))
                {
                    website = website.Insert(0, "http://");
                }
                task.Uri = new Uri(website, UriKind.Absolute);
                task.Show();

                return;
            }

            if (Name == "Address")
            {

                var task = new Microsoft.Phone.Tasks.BingMapsTask();
                task.SearchTerm = Value;
                task.Show();
                return;
            }
        }
    }
}
