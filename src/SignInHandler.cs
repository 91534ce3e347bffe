/*
 * Collects the user ID from the user element of a sign-in reply and one remote ID from each card
 * element.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CardsWithMe
{
    public class SignInHandler : WebHandler
    {
        private int _userId;
        private readonly List<int> _cardsToRestore = new List<int>();

        public SignInHandler(Dictionary<String, String> parameters)
            : base(parameters)
        {
        }

        protected override void ParseElement(XmlReader reader)
        {
            D.Func(reader.Name);

            if (reader.Name == "user")
            {
                _userId = Helper.IntOrZero(reader.GetAttribute("id"));
                return;
            }

            if (reader.Name == "card")
            {
                var remoteId = Helper.IntOrZero(reader.GetAttribute("remote_id"));
                _cardsToRestore.Add(remoteId);
                return;
            }
        }

        protected override void ParseCompleted()
        {
            D.Func();

            // A nonzero ID saves the collected IDs as the restore list, signs in with the
            // request's own email and password, and reloads the card list. An ID of 0, including
            // when IntOrZero yields 0, fails the parse with a WebHandlerException.
            if (_userId != 0)
            {
                SyncModel.Instance.SetCardsToRestore(_cardsToRestore);
                UserModel.Instance.SignIn(Parameters["email"], Parameters["password"], _userId);
                CardsModel.Instance.ReloadMyCards();
            }
            else
            {
                throw new WebHandlerException("Missing user ID");
            }
        }
    }
}
