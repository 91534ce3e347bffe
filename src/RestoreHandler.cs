/*
 * Rebuilds the user's cards from a server reply as the XML streams in. A "card" start element
 * begins a new Card. Its nested "text" and "image" elements fill fields, and the card's end
 * element hands it to CardsModel. Elements outside a card are ignored. When parsing ends, the
 * restore list is cleared and the cards are reloaded.
 */
using System;
using System.IO;
using System.Xml;
using System.Data.Linq;
using System.Collections.Generic;

namespace CardsWithMe
{
  public class RestoreHandler : WebHandler
  {
    private Card _card;

    public RestoreHandler(Dictionary<String, String> parameters) : base(parameters) {}

    protected override void ParseElement(XmlReader reader) {
      D.Func(reader.Name);

      if (reader.Name == "card") {
        int remoteId = Helper.IntOrZero(reader.GetAttribute("remote_id"));
        long created = Helper.LongOrZero(reader.GetAttribute("created"));
        long shareKey = Helper.LongOrZero(reader.GetAttribute("share_key"));
        // A restored card is marked as used at its creation time. It has no local modification or
        // deletion, and it belongs to the current user.
        _card = new Card() { RemoteId = remoteId, UserId = UserModel.Instance.UserId,
                             Created = created, Used = created, Modified = 0, Deleted = 0,
                             ShareKey = shareKey };
      } else if (reader.Name == "text" && _card != null) {
        String name = reader.GetAttribute("name");
        String data = reader.ReadElementContentAsString();
        _card.SetText(Helper.ToCamelCase(name), data);
      } else if (reader.Name == "image" && _card != null) {
        String name = reader.GetAttribute("name");
        using (MemoryStream data = new MemoryStream()) {
          byte[] buffer = new byte[10240];
          int size = 0;
          // The base64 content is read in 10 KB chunks until the reader returns 0. The chunks are
          // joined into one image, so its size is not limited by the buffer.
          while((size = reader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) != 0) {
            data.Write(buffer, 0, size);
          }
          _card.SetImage(Helper.ToCamelCase(name), new Binary(data.ToArray()));
        }
      }
    }

    protected override void ParseElementEnd(XmlReader reader) {
      D.Func(reader.Name);

      // The end of a card element marks the card as complete. It is stored and then reset, so the
      // next card starts empty.
      if (reader.Name == "card" && _card != null) {
        CardsModel.Instance.RestoreCard(_card);
        _card = null;
      }
    }

    protected override void ParseCompleted() {
      D.Func();

      SyncModel.Instance.SetCardsToRestore(null);
      CardsModel.Instance.ReloadMyCards();
    }
  }
}
