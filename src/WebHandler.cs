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
				// A node that reading an element's content has moved the reader onto is handled
				// before the next Read, so an element right after another one is not skipped.
				IXmlLineInfo position = (IXmlLineInfo) reader;
				bool moved = false;
				while (moved || reader.Read()) {
					int line = position.LineNumber, column = position.LinePosition;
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
					} else if (reader.NodeType == XmlNodeType.EndElement) {
						ParseElementEnd(reader);
					}
					moved = line != position.LineNumber || column != position.LinePosition;
				}
			}
			if(errorTxt.Length!=0) {
				throw new WebHandlerException(errorTxt);
			}
			ParseCompleted();
		}
	}
}
