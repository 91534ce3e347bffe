/*
 * Shared helpers for the app: the UI dispatcher, a millisecond clock, lenient parsing and settings
 * lookups, name formatting, and loading packaged text and image files. Both loaders pick a Russian
 * or Dutch variant of a file from the parent of the current UI culture and fall back to the plain
 * file name otherwise.
 */
using System;
using System.CodeDom.Compiler;
using System.Data.Linq;
using System.Device.Location;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Scheduler;
using Microsoft.Xna.Framework;

namespace CardsWithMe {
public static class Helper {
	public static Dispatcher Dispatcher {
	    // The root frame's dispatcher runs queued work on the UI thread.
	    get {return ((App)Application.Current).RootFrame.Dispatcher;}
	}

	public static long CurrentTimeMills {
	    get {
		// Counts from the Unix epoch using local time rather than UTC. Ticks are 100 ns, so
		// dividing by TicksPerMillisecond, which is 10,000, gives milliseconds.
		return (DateTime.Now - new DateTime(1970, 1, 1)).Ticks / TimeSpan.TicksPerMillisecond;
	    }
	}

	public static T ValueOrDefault<T>(this IsolatedStorageSettings settings, string key, T defaultValue) {
	    T result;
	    // A missing key leaves result at default(T). For a value type that is never null, so
	    // defaultValue is returned only for reference or nullable types.
	    settings.TryGetValue(key, out result);
	    if (result == null)
		return defaultValue;
	    return result;
	}

	// custom toString name
	// first letter and all letters after underscore are capitalized
	// underscore is removed
	public static string ToCamelCase(this string name) {
	    StringBuilder sb = new StringBuilder();
	    bool first = true;
	    for (int i = 0; i < name.Length; i++) {
		if (name[i]=='_') {
		    first = true;
		} else {
		    char c = first ? char.ToUpper(name[i]) : name[i];
		    sb.Append(c);
		    first = false;
		}
	    }
	    return sb.ToString();
	}

	public static int IntOrZero(this string text) {
	    int result = 0;
	    // TryParse leaves 0 on null, empty or unparsable text, so "12a" gives 0.
	    int.TryParse(text, out result);
	    return result;
	}

	public static long LongOrZero(this string text) {
	    long result = 0;
	    long.TryParse(text, out result);
	    return result;
	}

	public static string LoadResourceTextFile(string fileName, string fileExt = "txt") {
	    D.Func(fileName);
	    var ci = System.Globalization.CultureInfo.CurrentUICulture;
	    // The parent of ru-RU is ru, so a specific culture selects the variant. A neutral culture
	    // such as ru has the invariant culture as its parent and gets the default file.
	    var lang = ci.Parent.Name;
	    string uri;
	    if (lang == "ru" || lang == "nl")
		uri = "/CardsWithMe;component/" + fileName + "." + lang + "." + fileExt;
	    else
		uri = "/CardsWithMe;component/" + fileName + "." + fileExt;
	    D.Print("uri="+uri);
	    // The component URI names a resource compiled into the assembly.
	    using (var stream = Application.GetResourceStream(new Uri(uri, UriKind.RelativeOrAbsolute)).Stream)
	    using (var reader = new StreamReader(stream)) {
		return reader.ReadToEnd();
	    }
	}

	public static Binary LoadContentBinaryFile(string fileName, string fileExt) {
	    D.Func(fileName+"."+fileExt);
	    var ci = System.Globalization.CultureInfo.CurrentUICulture;
	    var lang = ci.Parent.Name;
	    string uri;
	    if (lang == "ru" || lang == "nl")
		uri = "Images/" + fileName + "." + lang + "." + fileExt;
	    else
		uri = "Images/" + fileName + "." + fileExt;
	    D.Print("uri="+uri);
	    // Content files are read in 16 KB chunks into memory and wrapped as a LINQ to SQL Binary.
	    // For example, sample_card_1 under nl-NL opens Images/sample_card_1.nl.jpg.
	    using (var stream = TitleContainer.OpenStream(uri)) {
		var buf = new byte[16384];
		using (var ms = new MemoryStream()) {
		    int count;
		    while ((count = stream.Read(buf, 0, buf.Length)) > 0) {
			ms.Write(buf, 0, count);
		    }
		    return new Binary(ms.ToArray());
		}
	    }
	}
}
}
