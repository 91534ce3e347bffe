using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CardsWithMe {
	public abstract class WebHandler {
		protected abstract void ParseElement(XmlReader reader);
		protected Dictionary<string, string> Parameters { get; set; }

		protected WebHandler(Dictionary<string, string> parameters) {
			Parameters = parameters;
		}

		protected virtual void ParseElementEnd(XmlReader reader) {
		}

		protected virtual void ParseCompleted() {
		}

		/// <summary>
		/// The stream is read to the end. Every &lt;error&gt; element's text is collected and
		/// joined with newlines, then thrown as WebHandlerException. ParseCompleted therefore runs
		/// only when the response had no error.
		/// </summary>
		public void Parse(Stream stream) {
			D.Func();
			string errorTxt = "";
			using (XmlReader reader = XmlReader.Create(stream)) {
				while (reader.Read()) {
					if (reader.NodeType == XmlNodeType.Element) {
						if (reader.Name == "error") {
							if (errorTxt.Length != 0)
								errorTxt += "\n";
							// Reads the element's text content and moves the reader past the error
							// element.
							errorTxt += reader.ReadElementContentAsString();
						} else {
							ParseElement(reader);
						}
					}
					if (reader.NodeType == XmlNodeType.EndElement) {
						ParseElementEnd(reader);
					}
				}
			}
			if(errorTxt.Length!=0) {
				throw new WebHandlerException(errorTxt);
			}
			ParseCompleted();
		}
	}
}
