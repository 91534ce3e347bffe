/*
 * Fetches a shared card with a GET on the fast_share_card action, passing the owner's email and
 * the share key as parameters. The reply is decompressed and parsed by a ShareCardHandler built
 * from the same parameters.
 */
using System;
using System.Collections.Generic;

namespace CardsWithMe
{
    public class ShareCardAction : ForegroundAction
    {
        public static ShareCardAction Create(String email, String shareKey)
        {
            D.Func();
            var parameters = new Dictionary<String, String>();
            parameters.Add("email", email);
            parameters.Add("share_key", shareKey);
            return new ShareCardAction(parameters);
        }

        private ShareCardAction(Dictionary<String, String> parameters)
            : base("fast_share_card", parameters)
        {
        }

        protected override bool NeedDecompressResponse()
        {
            return true;
        }

        protected override void DoRun()
        {
            D.Func();

            Get(ActionUrl());
        }

        protected override WebHandler WebHandler()
        {
            return new ShareCardHandler(Parameters);
        }
    }
}
