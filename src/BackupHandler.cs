/*
 * Applies a backup reply from the server to the local cards. Parse in the base class hands each
 * element start and end to this class. A new, modified or deleted element chooses the handler that
 * later card elements go to, and that element's end tag clears the choice, so card elements
 * outside such a section are ignored. New cards get their remote id, modified cards lose their
 * modified flag, and deleted cards are removed from the database for good.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace CardsWithMe {
	public class BackupHandler : WebHandler {

		/// <summary>
		/// Handler for the section now being read, or null between sections.
		/// </summary>
		private Action<XmlReader> _parseCardFunc;

		public BackupHandler(Dictionary<string, string> parameters)
			: base(parameters) {
		}
		protected override void ParseElement(XmlReader reader) {
			D.Func(reader.Name);
			if (reader.Name == "new") {
				_parseCardFunc = ParseNewCard;
			} else if (reader.Name == "modified") {
				_parseCardFunc = ParseModifiedCard;
			} else if (reader.Name == "deleted") {
				_parseCardFunc = ParseDeletedCard;
			} else if (reader.Name == "card" && _parseCardFunc != null) {
				_parseCardFunc(reader);
			}
		}
			
		protected override void ParseElementEnd(XmlReader reader) {
			D.Func(reader.Name);
			if (reader.Name == "new" || reader.Name == "modified" || reader.Name == "deleted") {
				_parseCardFunc = null;
			}
		}

		private void ParseNewCard(XmlReader reader) {
			D.Func();
			// Missing or non-numeric attributes come back as 0. The local id finds the card, and
			// SetCardRemoteId also stamps the current user id and clears Modified.
			int remoteId = Helper.IntOrZero(reader.GetAttribute("remote_id"));
			int id = Helper.IntOrZero(reader.GetAttribute("id"));
			Card card = CardsModel.Instance.CardById(id);
			if (card != null) {
				CardsModel.Instance.SetCardRemoteId(card, remoteId);
			}
		}

		private void ParseModifiedCard(XmlReader reader) {
			D.Func();
			int remoteId = Helper.IntOrZero(reader.GetAttribute("remote_id"));
			Card card = CardsModel.Instance.CardByRemoteId(remoteId);
			if (card != null) {
				CardsModel.Instance.ClearCardModified(card);
			}
		}

		private void ParseDeletedCard(XmlReader reader) {
			D.Func();
			// Only the remote id identifies a card here, because a deleted card may no longer be
			// found by its local list.
			int remoteId = Helper.IntOrZero(reader.GetAttribute("remote_id"));
			Card card = CardsModel.Instance.CardByRemoteId(remoteId);
			if (card != null) {
				CardsModel.Instance.DestroyCard(card);
			}
		}
	}
}
