/*
 * Runs the background fast_restore web action, which requests the cards whose remote IDs are in
 * SyncModel's restore list. It sends the signed-in user's email and password as parameters.
 * NeedRun returns false when signed out, or when nothing remains after dropping IDs already
 * present in CardsModel. DoRun posts the request, DoWriteRequest supplies the ID list as XML, and
 * a RestoreHandler parses the decompressed reply. The success and failure overrides set the sync
 * status text before deferring to the base class.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CardsWithMe
{
    public class RestoreAction : BackgroundAction
    {
        public static RestoreAction Create()
        {
            D.Func();

            var parameters = new Dictionary<String, String>();
            parameters.Add("email", UserModel.Instance.Email);
            parameters.Add("password", UserModel.Instance.Password);
            return new RestoreAction(parameters);
        }

        private RestoreAction(Dictionary<String, String> parameters) : base("fast_restore", parameters)
        {
        }

        protected override bool NeedDecompressResponse()
        {
            return true;
        }

        protected override bool NeedRun()
        {
            D.Func();

            if (!UserModel.Instance.IsSignedIn)
            {
                return false;
            }

            var remoteIds = SyncModel.Instance.CardsToRestore();
            var removed = false;
            // Walks from the end so RemoveAt does not shift entries not yet visited. For example,
            // [7, 9, 12] with card 9 already stored becomes [7, 12].
            for (var i = remoteIds.Count - 1; i >= 0; i--)
            {
                var remoteId = remoteIds[i];
                if (CardsModel.Instance.CardByRemoteId(remoteId) != null)
                {
                    removed = true;
                    remoteIds.RemoveAt(i);
                }
            }
            // The pruned list is saved back only when something was removed.
            if (removed)
            {
                SyncModel.Instance.SetCardsToRestore(remoteIds);
            }

            if (remoteIds.Count == 0)
            {
                SyncModel.Instance.Status = AppResources.NothingToRestoreStatus;
                return false;
            }

            return true;
        }

        protected override void DoRun()
        {
            D.Func();

            SyncModel.Instance.Status = AppResources.ExecutingRestoreStatus;
            Post(ActionUrl());
        }

        protected override void DoWriteRequest(XmlWriter writer)
        {
            D.Func();

            writer.WriteStartElement("cards");

            // Reads the list from SyncModel again. Each ID becomes an empty card element that
            // carries only remote_id.
            var remoteIds = SyncModel.Instance.CardsToRestore();
            foreach (var remoteId in remoteIds)
            {
                writer.WriteStartElement("card");
                writer.WriteAttributeString("remote_id", remoteId.ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        protected override void ReportSuccess()
        {
            D.Func();

            SyncModel.Instance.Status = AppResources.RestoreCompletedStatus;
            base.ReportSuccess();
        }

        protected override void ReportError(String error)
        {
            D.Func();

            SyncModel.Instance.Status = AppResources.RestoreFailedStatus;
            base.ReportError(error);
        }

        protected override WebHandler WebHandler()
        {
            return new RestoreHandler(Parameters);
        }
    }
}
