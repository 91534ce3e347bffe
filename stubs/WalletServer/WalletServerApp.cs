// Small working replacement of the app's web service (DESIGN.md section 5): users and cards kept in
// memory, serving only what the app calls under /mobile/. Answers are indented XML with a <response>
// root; failures are HTTP 200 with <error>text</error> inside it, because the app turns any other
// status into an exception. fast_restore and fast_share_card answer gzip (errors too); gzip request
// bodies are recognised by their first two bytes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace WalletServer
{
	public static class WalletServerApp
	{
		/// <summary>A configured, not yet started server with its own empty store.</summary>
		public static WebApplication Create(string[] args)
		{
			var options = new WebApplicationOptions
			{
				Args = (args ?? new string[0]).Concat(new[] { "--hostBuilder:reloadConfigOnChange=false" }).ToArray(),
				ContentRootPath = AppContext.BaseDirectory,
			};
			WebApplicationBuilder builder = WebApplication.CreateBuilder(options);
			builder.Logging.SetMinimumLevel(LogLevel.Warning);
			WebApplication app = builder.Build();

			var store = new Store();
			app.MapGet("/mobile/register.xml", (HttpContext c) =>
				Answer(false, () => store.Register(c.Request.Query)));
			app.MapGet("/mobile/sign_in.xml", (HttpContext c) =>
				Answer(false, () => store.SignIn(c.Request.Query)));
			app.MapPost("/mobile/fast_backup.xml", async (HttpContext c) =>
			{
				byte[] body = await ReadBody(c.Request);
				return Answer(false, () => store.Backup(c.Request.Query, ParseBody(body)));
			});
			app.MapPost("/mobile/fast_restore.xml", async (HttpContext c) =>
			{
				byte[] body = await ReadBody(c.Request);
				return Answer(true, () => store.Restore(c.Request.Query, ParseBody(body)));
			});
			app.MapGet("/mobile/fast_share_card.xml", (HttpContext c) =>
				Answer(true, () => store.Share(c.Request.Query)));
			return app;
		}

		private static async Task<byte[]> ReadBody(HttpRequest request)
		{
			var buffer = new MemoryStream();
			await request.Body.CopyToAsync(buffer);
			return buffer.ToArray();
		}

		private static XElement ParseBody(byte[] body)
		{
			Stream stream = new MemoryStream(body);
			if (body.Length >= 2 && body[0] == 0x1f && body[1] == 0x8b)
			{
				stream = new GZipStream(stream, CompressionMode.Decompress);
			}
			using (stream)
			{
				return XElement.Load(stream);
			}
		}

		private static IResult Answer(bool gzip, Func<IEnumerable<XElement>> work)
		{
			IEnumerable<XElement> content;
			try
			{
				content = work().ToList();
			}
			catch (ServiceError e)
			{
				content = new[] { new XElement("error", e.Message) };
			}

			var xml = new MemoryStream();
			var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
			using (XmlWriter writer = XmlWriter.Create(xml, settings))
			{
				new XDocument(new XElement("response", content)).Save(writer);
			}
			byte[] bytes = xml.ToArray();
			if (!gzip)
			{
				return Results.Bytes(bytes, "application/xml");
			}
			var packed = new MemoryStream();
			using (var zip = new GZipStream(packed, CompressionLevel.Optimal))
			{
				zip.Write(bytes, 0, bytes.Length);
			}
			return Results.Bytes(packed.ToArray(), "application/octet-stream");
		}
	}

	/// <summary>A failure shown to the user: answered as &lt;error&gt;text&lt;/error&gt;.</summary>
	internal class ServiceError : Exception
	{
		public ServiceError(string message) : base(message)
		{
		}
	}

	internal class User
	{
		public int Id;
		public string Email;
		public string Password;
	}

	internal class StoredCard
	{
		public int RemoteId;
		public int UserId;
		public long Created;
		public long ShareKey;
		public Dictionary<string, string> Texts = new Dictionary<string, string>();
		public Dictionary<string, byte[]> Images = new Dictionary<string, byte[]>();
	}

	/// <summary>The users and cards of one server instance; every call holds the one lock.</summary>
	internal class Store
	{
		private static readonly string[] TextNames = { "name", "number", "holder", "phone", "web_site", "address", "note", "bar_code", "code_format" };
		private static readonly string[] ImageNames = { "front_image", "back_image" };

		private readonly object _sync = new object();
		private readonly List<User> _users = new List<User>();
		private readonly Dictionary<int, StoredCard> _cards = new Dictionary<int, StoredCard>();
		private int _lastUserId;
		private int _lastRemoteId;

		public IEnumerable<XElement> Register(IQueryCollection query)
		{
			string email = query["email"].ToString().Trim();
			string password = query["password"].ToString();
			lock (_sync)
			{
				if (FindUser(email) != null)
				{
					throw new ServiceError("This e-mail is already registered");
				}
				var user = new User { Id = ++_lastUserId, Email = email, Password = password };
				_users.Add(user);
				return new[] { new XElement("user", new XAttribute("id", user.Id)) };
			}
		}

		public IEnumerable<XElement> SignIn(IQueryCollection query)
		{
			lock (_sync)
			{
				User user = Authenticate(query);
				var answer = new List<XElement> { new XElement("user", new XAttribute("id", user.Id)) };
				answer.AddRange(CardsOf(user).Select(c => new XElement("card", new XAttribute("remote_id", c.RemoteId))));
				return answer;
			}
		}

		public IEnumerable<XElement> Backup(IQueryCollection query, XElement request)
		{
			lock (_sync)
			{
				User user = Authenticate(query);
				var added = new XElement("new");
				foreach (XElement e in Section(request, "new"))
				{
					var card = new StoredCard
					{
						RemoteId = ++_lastRemoteId, UserId = user.Id,
						Created = LongOr((string)e.Attribute("created"), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
						ShareKey = LongOr((string)e.Attribute("share_key"), 0),
					};
					ApplyGroups(card, e);
					_cards.Add(card.RemoteId, card);
					added.Add(new XElement("card", new XAttribute("id", (string)e.Attribute("id") ?? "0"),
						new XAttribute("remote_id", card.RemoteId)));
				}
				var modified = new XElement("modified");
				foreach (XElement e in Section(request, "modified"))
				{
					StoredCard card = CardOf(user, (string)e.Attribute("remote_id"));
					if (card != null)
					{
						ApplyGroups(card, e);
						modified.Add(new XElement("card", new XAttribute("remote_id", card.RemoteId)));
					}
				}
				var deleted = new XElement("deleted");
				foreach (XElement e in Section(request, "deleted"))
				{
					// An unknown card is gone already, so its deletion is confirmed as well.
					StoredCard card = CardOf(user, (string)e.Attribute("remote_id"));
					if (card != null)
					{
						_cards.Remove(card.RemoteId);
					}
					deleted.Add(new XElement("card", new XAttribute("remote_id", (string)e.Attribute("remote_id") ?? "0")));
				}
				return new[] { added, modified, deleted };
			}
		}

		public IEnumerable<XElement> Restore(IQueryCollection query, XElement request)
		{
			lock (_sync)
			{
				User user = Authenticate(query);
				var asked = request.Elements("cards").Elements("card").Select(e => (string)e.Attribute("remote_id")).Distinct();
				return asked.Select(id => CardOf(user, id)).Where(c => c != null).Select(FullCard).ToList();
			}
		}

		public IEnumerable<XElement> Share(IQueryCollection query)
		{
			lock (_sync)
			{
				User user = FindUser(query["email"].ToString().Trim());
				long key;
				bool keyOk = Int64.TryParse(query["share_key"], NumberStyles.Integer, CultureInfo.InvariantCulture, out key);
				StoredCard card = user == null || !keyOk ? null : CardsOf(user).FirstOrDefault(c => c.ShareKey == key);
				if (card == null)
				{
					throw new ServiceError("The shared card was not found");
				}
				return new[] { FullCard(card) };
			}
		}

		private User FindUser(string email)
		{
			return _users.FirstOrDefault(u => String.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
		}

		private User Authenticate(IQueryCollection query)
		{
			User user = FindUser(query["email"].ToString().Trim());
			if (user == null || user.Password != query["password"].ToString())
			{
				throw new ServiceError("Wrong e-mail or password");
			}
			return user;
		}

		private IEnumerable<StoredCard> CardsOf(User user)
		{
			return _cards.Values.Where(c => c.UserId == user.Id).OrderBy(c => c.RemoteId);
		}

		private StoredCard CardOf(User user, string remoteId)
		{
			int id;
			StoredCard card;
			if (Int32.TryParse(remoteId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) &&
				_cards.TryGetValue(id, out card) && card.UserId == user.Id)
			{
				return card;
			}
			return null;
		}

		private static IEnumerable<XElement> Section(XElement request, string name)
		{
			return request.Elements(name).Elements("card");
		}

		private static long LongOr(string text, long fallback)
		{
			long value;
			return Int64.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
		}

		/// <summary>Texts are replaced as a whole group when any is sent; each image on its own.</summary>
		private static void ApplyGroups(StoredCard card, XElement e)
		{
			List<XElement> texts = e.Elements("text").ToList();
			if (texts.Count > 0)
			{
				card.Texts = new Dictionary<string, string>();
				foreach (XElement text in texts)
				{
					card.Texts[(string)text.Attribute("name")] = text.Value;
				}
			}
			foreach (XElement image in e.Elements("image"))
			{
				card.Images[(string)image.Attribute("name")] = Convert.FromBase64String(image.Value);
			}
		}

		private static XElement FullCard(StoredCard card)
		{
			return new XElement("card",
				new XAttribute("remote_id", card.RemoteId),
				new XAttribute("created", card.Created),
				new XAttribute("share_key", card.ShareKey),
				TextNames.Select(n => new XElement("text", new XAttribute("name", n), card.Texts.GetValueOrDefault(n) ?? "")),
				ImageNames.Where(n => card.Images.ContainsKey(n)).Select(n =>
					new XElement("image", new XAttribute("name", n), Convert.ToBase64String(card.Images[n]))));
		}
	}
}
