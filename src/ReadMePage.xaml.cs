/*
 * Code-behind for the read-me page. Its constructor only loads the components defined in markup.
 */
using Microsoft.Phone.Controls;

namespace CardsWithMe
{
    public partial class ReadMePage
    {
        public ReadMePage()
        {
            D.Func();

            InitializeComponent();
        }
    }
}
