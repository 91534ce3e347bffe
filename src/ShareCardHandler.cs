/*
 * Builds a Card from a shared-card reply and hands it to ShareCardModel when parsing ends. A card
 * element starts a fresh card from Card.NewCard, and its attributes are not read, so the card gets
 * a new share key and RemoteId 0. Text and image elements fill the card through SetText and
 * SetImage; any that arrive before a card element are skipped. If several cards appear, only the
 * last is published. If none appears, null is published.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CardsWithMe
{
    public class ShareCardHandler : WebHandler
    {
        private Card _card;

        public ShareCardHandler(Dictionary<String, String> parameters) : base(parameters)
        {
        }

        protected override void ParseElement(XmlReader reader)
        {
            D.Func(reader.Name);

            if (reader.Name == "card")
            {
                _card = Card.NewCard;
                return;
            }

            if (reader.Name == "text" && _card != null)
            {
                var name = reader.GetAttribute("name");
                var value = reader.ReadElementContentAsString();
                _card.SetText(Helper.ToCamelCase(name), value);
                return;
            }

            if (reader.Name == "image" && _card != null)
            {
                var name = reader.GetAttribute("name");
                using (var stream = new MemoryStream())
                {
                    // Decodes the base64 content in chunks of 0x2800 bytes until
                    // ReadElementContentAsBase64 returns 0, collecting the chunks in the memory
                    // stream.
                    var buffer = new byte[0x2800];
                    int size;
                    while ((size = reader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) != 0)
                    {
                        stream.Write(buffer, 0, size);
                    }
                    _card.SetImage(Helper.ToCamelCase(name), new System.Data.Linq.Binary(stream.ToArray()));
                }
                return;
            }
        }

        protected override void ParseCompleted()
        {
            D.Func();

            ShareCardModel.Instance.Card = _card;
        }
    }
}
