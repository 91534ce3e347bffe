/*
 * Handles the server's reply to a registration request. It takes the user id from the "user"
 * element and, once parsing ends, records the registered account and reloads cards.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace CardsWithMe
{
  public class RegisterHandler: WebHandler
  {
    private int _userId;

    public RegisterHandler(Dictionary<String, String> parameters) : base(parameters) {}

    protected override void ParseElement(XmlReader reader)
    {
      D.Func();

      if (reader.Name == "user") {
        _userId = Helper.IntOrZero(reader.GetAttribute("id"));
      }
    }

    protected override void ParseCompleted()
    {
      D.Func();

      // A zero id, meaning no usable "user" element was parsed, is treated as a failed
      // registration. The email and password come from the original request parameters.
      if (_userId != 0) {
        SyncModel.Instance.SetCardsToRestore(null);
        UserModel.Instance.Register(Parameters["email"], Parameters["password"], _userId);
        CardsModel.Instance.ReloadMyCards();
      } else {
        throw new WebHandlerException("Missing user ID");
      }
    }
  }
}
