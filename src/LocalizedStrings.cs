/*
 * Exposes one static AppResources instance through an instance property, so every LocalizedStrings
 * object returns the same resources.
 */
namespace CardsWithMe
{
    public class LocalizedStrings
    {
        private static AppResources _appResources = new AppResources();

        public LocalizedStrings()
        {
        }

        public AppResources AppResources {
            get
            {
                return _appResources;
            }
        }
    }
}
