/*
 * Uploads the locally new, modified and deleted cards as one gzipped XML request through the
 * background transfer path. The signed-in user's email and password are sent as query parameters,
 * and each stage of the run is mirrored into SyncModel's status text.
 */
using System.Collections.Generic;
using System.Xml;

namespace CardsWithMe
{
	public class BackupAction : BackgroundAction
	{	
		public static BackupAction Create()
		{
			D.Func();
			Dictionary<string, string> parameters = new Dictionary<string, string>();
			parameters.Add("email", UserModel.Instance.Email);
			parameters.Add("password", UserModel.Instance.Password);
			return new BackupAction(parameters);
		}

		private BackupAction(Dictionary<string, string> parameters) : base("fast_backup", parameters)
		{
		}
		
		protected override bool NeedCompressBody()
		{
			return true;
		}		

		protected override bool NeedRun()
		{
			D.Func();
			// When the user is not signed in, the run is skipped without changing the status. With
			// no pending changes, the status says so before Run reports no need.
			if (!UserModel.Instance.IsSignedIn)
			{
				return false;		
			}

			if (CardsModel.Instance.AreNewCards() ||
				CardsModel.Instance.AreModifiedCards() ||
				CardsModel.Instance.AreDeletedCards())
			{
				return true;
			}
			else
			{
				SyncModel.Instance.Status = AppResources.NothingToBackupStatus;	
				return false;
			}
		}
		
		protected override void DoRun()
		{
			D.Func();
			SyncModel.Instance.Status = AppResources.ExecutingBackupStatus;			
			// ActionUrl already carries email, password and locale, so only the card XML goes into
			// the body.
			Post(ActionUrl());
		}
		
		protected override void DoWriteRequest(XmlWriter writer)
		{
			D.Func();
			// The sections are always written in this order inside the request root, and each one
			// is present even when its list is empty.
			WriteNewCards(writer);
			WriteModifiedCards(writer);
			WriteDeletedCards(writer);
		}
		
		private void WriteNewCards(XmlWriter writer)
		{
			D.Func();						
			writer.WriteStartElement("new");
			List<Card> list = CardsModel.Instance.NewCards();
			foreach (Card card in list)
			{
				card.WriteToXml(writer, false);
			}		
			writer.WriteEndElement();
		}	
		
		private void WriteModifiedCards(XmlWriter writer)
		{
			D.Func();						
			writer.WriteStartElement("modified");
			List<Card> list = CardsModel.Instance.ModifiedCards();
			foreach (Card card in list)
			{
				card.WriteToXml(writer, true);
			}		
			writer.WriteEndElement();
		}	
		
		private void WriteDeletedCards(XmlWriter writer)
		{
			D.Func();						
			writer.WriteStartElement("deleted");
			List<Card> list = CardsModel.Instance.DeletedCards();
			foreach (Card card in list)
			{
				// Deleted cards are sent as their remote identifier alone, e.g. <card
				// remote_id="42"/>.
				writer.WriteStartElement("card");
				writer.WriteAttributeString("remote_id", card.RemoteId.ToString());
				writer.WriteEndElement();
			}		
			writer.WriteEndElement();
		}	
				
		protected override void ReportSuccess()
		{
			D.Func();
			// The status is set before the base call, so it is already in place when listeners are
			// notified.
			SyncModel.Instance.Status = AppResources.BackupCompletedStatus;		
			base.ReportSuccess();
		}
		
		protected override void ReportError(string error)
		{
			D.Func();
			SyncModel.Instance.Status = AppResources.BackupFailedStatus;
			base.ReportError(error);
		}
		
		protected override WebHandler WebHandler()
		{
			return new BackupHandler(Parameters);
		}
	}
}
