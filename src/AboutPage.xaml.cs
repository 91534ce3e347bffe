/*
 * Shows the about page and sets up its components.
 */
using System.Windows;
using Microsoft.Phone.Controls;

namespace CardsWithMe
{
    public partial class AboutPage : PhoneApplicationPage
    {
        public AboutPage()
        {
            D.Func();
            InitializeComponent();
        }
    }
}
