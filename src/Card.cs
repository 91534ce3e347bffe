/*
 * Maps one stored card to a LINQ to SQL table row and tracks which of its parts changed since the
 * last sync. Every column setter skips equal values. Otherwise it raises PropertyChanging before
 * the write and PropertyChanged after it. Text and image setters also OR a bit into Modified.
 * NeedsBackup and WriteToXml read those bits, so a caller can write only the changed groups to
 * XML. GetText, SetText and SetImage reach properties by name through reflection, which lets
 * WriteTexts and the share-card parser map element names onto fields.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Data.Linq.Mapping;
using System.Data.Linq;

namespace CardsWithMe
{
    [Table]
    public class Card : INotifyPropertyChanged, INotifyPropertyChanging
    {
        /// <summary>
        /// Builds an unsaved card. Created and Used get the same timestamp, read once. RemoteId 0
        /// makes NeedsBackup true, and Modified starts with only the text bit. Each read of this
        /// property yields a new card with a new random share key.
        /// </summary>
        public static Card NewCard
        {
            get
            {
                var currentTimeMills = Helper.CurrentTimeMills;

                return new Card
                {
                    RemoteId = 0,
                    UserId = 0,
                    Created = currentTimeMills,
                    Used = currentTimeMills,
                    Modified = TextModified,
                    Deleted = 0,
                    ShareKey = NewShareKey(),
                };
            }
        }

        /// <summary>
        /// Draws 8 random bytes from the cryptographic generator and reads them as a long. The mask
        /// with Int64.MaxValue clears the sign bit so the key is never negative. For example, bytes
        /// that read as -2 become 9223372036854775806.
        /// </summary>
        private static long NewShareKey()
        {
            var bytes = new byte[8];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToInt64(bytes, 0) & Int64.MaxValue;
        }

        /// <summary>
        /// Returns a shallow copy. All fields are copied as they are, including Id, _version, the
        /// Modified mask, the Binary image references and the event delegates, so the copy raises
        /// its events to the same subscribers.
        /// </summary>
        public Card Clone
        {
            get
            {
                return MemberwiseClone() as Card;
            }
        }

        /// <summary>
        /// True while RemoteId is still 0 or while any change bit is set. A card with RemoteId 12
        /// and Modified 0 needs no backup.
        /// </summary>
        public bool NeedsBackup
        {
            get
            {
                return RemoteId == 0 || Modified != 0;
            }
        }

        /// <summary>
        /// Joins the current user's email with the numeric share key, so ShareKey 42 gives a URI
        /// that ends in /42 after the email part.
        /// </summary>
        public string ShareUri
        {
            get
            {
                return String.Format("cwm://{0}/{1}", UserModel.Instance.Email, ShareKey);
            }
        }

        /// <summary>
        /// Snake-case names used as the name attribute of text elements, in the order WriteTexts
        /// emits them. Each one goes through Helper.ToCamelCase to find its property, so a text
        /// column missing from this list is never written to XML.
        /// </summary>
        private static readonly string[] TextNames = { "name", "number", "holder", "phone", "web_site", "address", "note", "bar_code", "code_format" };

        /// <summary>
        /// Reads a public property by its exact name through reflection. A null value, or a value
        /// that is not a string, gives an empty string. A name with no public property makes
        /// GetProperty return null, so the call throws.
        /// </summary>
        public string GetText(String name)
        {
            var text = GetType().GetProperty(name).GetValue(this, null) as string;
            return text ?? "";
        }

        /// <summary>
        /// Writes through the public setter, so the normal change events fire and text columns get
        /// TextModified. The value must be assignable to the property's type or SetValue throws.
        /// </summary>
        public void SetText(String name, String value)
        {
            D.Func(name);
            GetType().GetProperty(name).SetValue(this, value, null);
        }

        /// <summary>
        /// The same reflective write for Binary properties. Setting FrontImage or BackImage marks
        /// that image's own change bit.
        /// </summary>
        public void SetImage(String name, Binary value)
        {
            D.Func(name);
            GetType().GetProperty(name).SetValue(this, value, null);
        }

        /// <summary>
        /// The identity attributes are always written. With modifiedOnly true, each group is
        /// written only when its bit is set. For example, Modified 0x5 writes the texts and the
        /// back image but skips the front image. With modifiedOnly false all three groups are
        /// attempted, though a null image still produces no element.
        /// </summary>
        public void WriteToXml(XmlWriter writer, bool modifiedOnly)
        {
            D.Func(modifiedOnly);

            writer.WriteStartElement("card");
            writer.WriteAttributeString("id", Id.ToString());
            writer.WriteAttributeString("remote_id", RemoteId.ToString());
            writer.WriteAttributeString("created", Created.ToString());
            writer.WriteAttributeString("share_key", ShareKey.ToString());

            if (!modifiedOnly || (Modified & TextModified) == TextModified)
            {
                WriteTexts(writer);
            }

            if (!modifiedOnly || (Modified & FrontImageModified) == FrontImageModified)
            {
                WriteImage(writer, "front_image", FrontImage);
            }

            if (!modifiedOnly || (Modified & BackImageModified) == BackImageModified)
            {
                WriteImage(writer, "back_image", BackImage);
            }

            writer.WriteEndElement();
        }

        /// <summary>
        /// Emits one text element per TextNames entry, in that order. Unset fields appear as empty
        /// elements because GetText turns null into an empty string.
        /// </summary>
        private void WriteTexts(XmlWriter writer)
        {
            D.Func();

            foreach (var textName in TextNames)
            {
                writer.WriteStartElement("text");
                writer.WriteAttributeString("name", textName);
                writer.WriteString(GetText(Helper.ToCamelCase(textName)));
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// A null image writes nothing, so a missing image is absent from the XML rather than sent
        /// as an empty element. Otherwise the bytes are written as base64 element content.
        /// </summary>
        private void WriteImage(XmlWriter writer, String name, Binary image)
        {
            D.Func();

            if (image == null)
            {
                return;
            }

            writer.WriteStartElement("image");
            writer.WriteAttributeString("name", name);

            writer.WriteBase64(image.ToArray(), 0, image.Length);

            writer.WriteEndElement();
        }

        #region attributes

        /// <summary>
        /// Bit flags that the setters OR into Modified. Each has its own bit so they combine; a
        /// text edit plus a new front image gives 3.
        /// </summary>
        public const int TextModified = 0x00000001;
        public const int FrontImageModified = 0x00000002;
        public const int BackImageModified = 0x00000004;

        private int _id;
        /// <summary>
        /// Database-generated identity key. AutoSync on insert copies the generated value back into
        /// this property after the row is inserted, so a new card keeps 0 until then.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true, DbType = "INT NOT NULL Identity", CanBeNull = false, AutoSync = AutoSync.OnInsert)]
        public int Id
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    NotifyPropertyChanging("Id");
                    _id = value;
                    NotifyPropertyChanged("Id");
                }
            }
        }

        private int _remoteId;
        [Column(CanBeNull = false)]
        public int RemoteId
        {
            get { return _remoteId; }
            set
            {
                if (_remoteId != value)
                {
                    NotifyPropertyChanging("RemoteId");
                    _remoteId = value;
                    NotifyPropertyChanged("RemoteId");
                }
            }
        }

        private int _userId;
        [Column(CanBeNull = false)]
        public int UserId
        {
            get { return _userId; }
            set
            {
                if (_userId != value)
                {
                    NotifyPropertyChanging("UserId");
                    _userId = value;
                    NotifyPropertyChanged("UserId");
                }
            }
        }

        private string _name;
        [Column]
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    NotifyPropertyChanging("Name");
                    _name = value;
                    // Writes the field directly rather than through Modified, so the bit is added
                    // without raising change events for Modified. Every other text setter does the
                    // same.
                    _modified |= TextModified;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        private string _number;
        [Column]
        public string Number
        {
            get { return _number; }
            set
            {
                if (_number != value)
                {
                    NotifyPropertyChanging("Number");
                    _number = value;
                    _modified |= TextModified;
                    NotifyPropertyChanged("Number");
                }
            }
        }

        private string _holder;
        [Column]
        public string Holder
        {
            get { return _holder; }
            set
            {
                if (_holder != value)
                {
                    NotifyPropertyChanging("Holder");
                    _holder = value;
                    _modified |= TextModified;
                    NotifyPropertyChanged("Holder");
                }
            }
        }

        private string _address;
        [Column]
        public string Address
        {
            get { return _address; }
            set
            {
                if (_address != value)
                {
                    NotifyPropertyChanging("Address");
                    _address = value;
                    _modified |= TextModified;
                    NotifyPropertyChanged("Address");
                }
            }
        }

        private string _phone;
        [Column]
        public string Phone
        {
            get { return _phone; }
            set
            {
                if (_phone != value)
                {
                    NotifyPropertyChanging("Phone");
                    _phone = value;
                    _modified |= TextModified;
                    NotifyPropertyChanged("Phone");
                }
            }
        }

        private string _webSite;
        [Column]
        public string WebSite
        {
            get { return _webSite; }
            set
            {
                if (_webSite != value)
                {
                    NotifyPropertyChanging("WebSite");
                    _webSite = value;
                    _modified |= TextModified;
                    NotifyPropertyChanged("WebSite");
                }
            }
        }

        private string _note;
        [Column]
        public string Note
        {
            get { return _note; }
            set
            {
                if (_note != value)
                {
                    NotifyPropertyChanging("Note");
                    _note = value;
                    _modified |= TextModified;
                    NotifyPropertyChanged("Note");
                }
            }
        }

        private Binary _frontImage;
        [Column(DbType = "image")]
        public Binary FrontImage
        {
            get { return _frontImage; }
            set
            {
                if (_frontImage != value)
                {
                    NotifyPropertyChanging("FrontImage");
                    _frontImage = value;
                    _modified |= FrontImageModified;
                    NotifyPropertyChanged("FrontImage");
                }
            }
        }

        private Binary _backImage;
        [Column(DbType = "image")]
        public Binary BackImage
        {
            get { return _backImage; }
            set
            {
                if (_backImage != value)
                {
                    NotifyPropertyChanging("BackImage");
                    _backImage = value;
                    _modified |= BackImageModified;
                    NotifyPropertyChanged("BackImage");
                }
            }
        }

        private string _barCode;
        [Column]
        public string BarCode
        {
            get { return _barCode; }
            set
            {
                if (_barCode != value)
                {
                    NotifyPropertyChanging("BarCode");
                    _barCode = value;
                    _modified |= TextModified;
                    NotifyPropertyChanged("BarCode");
                }
            }
        }

        private string _codeFormat;
        [Column]
        public string CodeFormat
        {
            get { return _codeFormat; }
            set
            {
                if (_codeFormat != value)
                {
                    NotifyPropertyChanging("CodeFormat");
                    _codeFormat = value;
                    _modified |= TextModified;
                    NotifyPropertyChanged("CodeFormat");
                }
            }
        }

        private long _created;
        [Column(CanBeNull = false)]
        public long Created
        {
            get { return _created; }
            set
            {
                if (_created != value)
                {
                    NotifyPropertyChanging("Created");
                    _created = value;
                    NotifyPropertyChanged("Created");
                }
            }
        }

        private long _used;
        [Column(CanBeNull = false)]
        public long Used
        {
            get { return _used; }
            set
            {
                if (_used != value)
                {
                    NotifyPropertyChanging("Used");
                    _used = value;
                    NotifyPropertyChanged("Used");
                }
            }
        }

        private int _deleted;
        [Column(CanBeNull = false)]
        public int Deleted
        {
            get { return _deleted; }
            set
            {
                if (_deleted != value)
                {
                    NotifyPropertyChanging("Deleted");
                    _deleted = value;
                    NotifyPropertyChanged("Deleted");
                }
            }
        }

        /// <summary>
        /// Replaces the whole mask and, unlike the field setters, raises events for Modified.
        /// Assigning 0 clears every change bit, so NeedsBackup then depends on RemoteId alone.
        /// </summary>
        private int _modified;
        [Column(CanBeNull = false)]
        public int Modified
        {
            get { return _modified; }
            set
            {
                if (_modified != value)
                {
                    NotifyPropertyChanging("Modified");
                    _modified = value;
                    NotifyPropertyChanged("Modified");
                }
            }
        }

        private long _shareKey;
        [Column(CanBeNull = false)]
        public long ShareKey
        {
            get { return _shareKey; }
            set
            {
                if (_shareKey != value)
                {
                    NotifyPropertyChanging("ShareKey");
                    _shareKey = value;
                    NotifyPropertyChanged("ShareKey");
                }
            }
        }

        /// <summary>
        /// Marked as the row version column, which LINQ to SQL compares on update and delete to
        /// detect a row changed since it was read.
        /// </summary>
        [Column(IsVersion = true)]
        private Binary _version;

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // Copies the delegate to a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invocation.
            var temp = PropertyChanged;
            if (temp != null)
            {
                temp(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region INotifyPropertyChanging

        public event PropertyChangingEventHandler PropertyChanging;

        /// <summary>
        /// Setters call this before changing the field, so a change-tracking subscriber can still
        /// see the old value.
        /// </summary>
        private void NotifyPropertyChanging(String propertyName)
        {
            var temp = PropertyChanging;
            if (temp != null)
            {
                temp(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        #endregion
    }
}
