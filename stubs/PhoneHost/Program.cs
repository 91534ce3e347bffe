// The start, doing the phone's part and no more: creates the app's App, raises Launching, navigates
// to the DefaultTask page of the app's manifest and runs the screen until the input ends.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PhoneStandIn;

static class Program
{
    static int Main()
    {
        new CardsWithMe.App();
        var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "WMAppManifest.xml"));
        var page = manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
        return Screen.Run(page, Console.In);
    }
}
