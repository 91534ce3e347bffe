// Stands in for LINQ to SQL on the phone (System.Data.Linq, System.Data.Linq.Mapping; DESIGN 3.8):
// the rows of each Table<T> live in an XML file of the isolated store named by the connection string.
// Queries run LINQ to objects over the rows as the file holds them then; each context keeps an
// identity cache with the values it read and writes only the columns that differ on SubmitChanges.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Data.Linq.Mapping;
using System.Xml.Linq;

namespace System.Data.Linq.Mapping
{
    public enum AutoSync { Default, OnInsert }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
        public bool IsVersion { get; set; }
        /// <summary>
        /// CanBeNull, DbType and AutoSync are stored but never read in this stub, so no null rule
        /// or column type applies, whereas LINQ to SQL uses them for the schema and for syncing
        /// values.
        /// </summary>
        public bool CanBeNull { get; set; } = true;
        public string DbType { get; set; }
        public AutoSync AutoSync { get; set; }
    }
}

namespace System.Data.Linq
{
    public sealed class Binary : IEquatable<Binary>
    {
        readonly byte[] _bytes;
        public Binary(byte[] value) { _bytes = (byte[])value.Clone(); }
        public int Length => _bytes.Length;
        public byte[] ToArray() => (byte[])_bytes.Clone();
        public bool Equals(Binary other) => other is not null && _bytes.AsSpan().SequenceEqual(other._bytes);
        public override bool Equals(object obj) => Equals(obj as Binary);
        public override int GetHashCode() => _bytes.Length == 0 ? 0 : _bytes.Length ^ _bytes[0] << 8 ^ _bytes[^1] << 16;
        public static bool operator ==(Binary a, Binary b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Binary a, Binary b) => !(a == b);
        internal string Base64 => Convert.ToBase64String(_bytes);
    }

    public class DataContext
    {
        static readonly object FileLock = new object(); // one lock for every context of the process
        readonly string _file;
        readonly List<ITable> _tables = new List<ITable>();

        public DataContext(string connectionString)
        {
            var i = connectionString.IndexOf("isostore:/", StringComparison.OrdinalIgnoreCase) + 10;
            _file = connectionString.Substring(i).Split('\'', ';')[0].Trim();
            foreach (var f in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Table<>))
                {
                    var t = (ITable)Activator.CreateInstance(f.FieldType, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { this }, null);
                    _tables.Add(t);
                    f.SetValue(this, t);
                }
        }

        public bool DatabaseExists()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication()) return store.FileExists(_file);
        }

        public void CreateDatabase()
        {
            // This stub overwrites an existing file with an empty database, whereas LINQ to SQL
            // throws when the database already exists.
            lock (FileLock) Write(new XElement("database"));
        }

        public void SubmitChanges()
        {
            lock (FileLock)
            {
                var db = Read();
                foreach (var t in _tables) t.Submit(db);
                Write(db);
            }
        }

        internal XElement Read()
        {
            lock (FileLock)
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!store.FileExists(_file)) return new XElement("database");
                    using (var s = store.OpenFile(_file, FileMode.Open, FileAccess.Read, FileShare.Read)) return XElement.Load(s);
                }
        }

        void Write(XElement db)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var s = store.OpenFile(_file, FileMode.Create)) db.Save(s);
        }
    }

    interface ITable
    {
        void Submit(XElement db);
    }

    public sealed class Table<T> : ITable, IQueryable<T>, IQueryProvider where T : class
    {
        sealed class Column
        {
            public MemberInfo Member; public ColumnAttribute Attr; public Type Type;
            public object Get(object o) => Member is PropertyInfo p ? p.GetValue(o) : ((FieldInfo)Member).GetValue(o);
            public void Set(object o, object v) { if (Member is PropertyInfo p) p.SetValue(o, v); else ((FieldInfo)Member).SetValue(o, v); }
        }

        // Columns in declaration order, so loading sets them through the properties as LINQ to SQL
        // does (Card's text setters touch Modified, which comes later and is then set as read).
        static readonly Column[] Columns = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .OrderBy(p => p.MetadataToken).Cast<MemberInfo>()
            .Concat(typeof(T).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).OrderBy(f => f.MetadataToken))
            .Select(m => new Column { Member = m, Attr = m.GetCustomAttribute<ColumnAttribute>(), Type = m is PropertyInfo p ? p.PropertyType : ((FieldInfo)m).FieldType })
            .Where(c => c.Attr != null && !c.Attr.IsVersion).ToArray();
        static readonly Column Key = Columns.Single(c => c.Attr.IsPrimaryKey);
        static readonly string Name = typeof(T).Name;

        readonly DataContext _context;
        readonly Dictionary<object, (T Obj, object[] Read)> _cache = new Dictionary<object, (T, object[])>();
        readonly List<T> _inserts = new List<T>(), _deletes = new List<T>();

        internal Table(DataContext context) { _context = context; }

        public void InsertOnSubmit(T entity) { if (!_inserts.Contains(entity)) _inserts.Add(entity); }

        /// <summary>
        /// Any entity is accepted here, whether tracked or not, whereas LINQ to SQL throws for an
        /// entity the context has not attached.
        /// </summary>
        public void DeleteOnSubmit(T entity) { if (!_inserts.Remove(entity)) _deletes.Add(entity); }

        void ITable.Submit(XElement db)
        {
            var table = db.Element(Name);
            if (table == null) db.Add(table = new XElement(Name));
            var rows = new Dictionary<string, XElement>();
            foreach (var r in table.Elements("row")) rows[(string)r.Attribute(Key.Member.Name)] = r;
            foreach (var k in _cache.Keys.ToList())
            {
                var (obj, read) = _cache[k];
                var now = Values(obj);
                // Changed columns are written with no concurrency check, and a row that is gone
                // from the file is skipped, whereas LINQ to SQL compares the values it read or the
                // version column and throws ChangeConflictException.
                if (rows.TryGetValue(Format(k), out var row))
                    for (int i = 0; i < Columns.Length; i++)
                        if (!Equals(now[i], read[i])) row.SetAttributeValue(Columns[i].Member.Name, Format(now[i]));
                _cache[k] = (obj, now);
            }
            foreach (var obj in _deletes)
            {
                var k = Key.Get(obj);
                if (rows.Remove(Format(k), out var row)) row.Remove();
                _cache.Remove(k);
            }
            foreach (var obj in _inserts)
            {
                // Ids count on from the highest ever given (kept on the table), as an identity column does.
                foreach (var c in Columns.Where(c => c.Attr.IsDbGenerated))
                {
                    long id = Math.Max((long?)table.Attribute("next" + c.Member.Name) ?? 1,
                        (table.Elements("row").Max(r => (long?)r.Attribute(c.Member.Name)) ?? 0) + 1);
                    table.SetAttributeValue("next" + c.Member.Name, id + 1);
                    c.Set(obj, Convert.ChangeType(id, c.Type));
                }
                var row = new XElement("row");
                foreach (var c in Columns) row.SetAttributeValue(c.Member.Name, Format(c.Get(obj)));
                table.Add(row);
                rows[Format(Key.Get(obj))] = row;
                _cache[Key.Get(obj)] = (obj, Values(obj));
            }
            _inserts.Clear();
            _deletes.Clear();
        }

        static object[] Values(T obj) => Columns.Select(c => c.Get(obj)).ToArray();

        static string Format(object v) => v is Binary b ? b.Base64 : v is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : (string)v;

        static object Parse(string s, Type t) =>
            t == typeof(Binary) ? new Binary(Convert.FromBase64String(s)) : Convert.ChangeType(s, t, CultureInfo.InvariantCulture);

        // Fresh objects with the rows as the file holds them now.
        List<T> Load()
        {
            var list = new List<T>();
            foreach (var row in _context.Read().Element(Name)?.Elements("row") ?? Enumerable.Empty<XElement>())
            {
                var obj = (T)Activator.CreateInstance(typeof(T), true);
                foreach (var c in Columns)
                {
                    var a = row.Attribute(c.Member.Name);
                    if (a != null) c.Set(obj, Parse(a.Value, c.Type));
                }
                list.Add(obj);
            }
            return list;
        }

        // An object this context already handed out is returned as it is; a new one is remembered.
        T Track(T fresh)
        {
            var k = Key.Get(fresh);
            if (_cache.TryGetValue(k, out var e)) return e.Obj;
            _cache[k] = (fresh, Values(fresh));
            return fresh;
        }

        sealed class Swap : ExpressionVisitor
        {
            public object From; public Expression To;
            protected override Expression VisitConstant(ConstantExpression node) => node.Value == From ? To : node;
        }

        Expression OverRows(Expression e, out IQueryProvider rows)
        {
            // The rows are queried as plain objects, so operators that LINQ to SQL cannot
            // translate into SQL run here instead of throwing NotSupportedException.
            var q = Load().AsQueryable();
            rows = q.Provider;
            return new Swap { From = this, To = Expression.Constant(q, typeof(IQueryable<T>)) }.Visit(e);
        }

        IEnumerator<TE> Run<TE>(Expression e)
        {
            var result = OverRows(e, out var rows);
            return rows.CreateQuery<TE>(result).AsEnumerable().Select(x => x is T t ? (TE)(object)Track(t) : x).ToList().GetEnumerator();
        }

        public Type ElementType => typeof(T);
        public Expression Expression => Expression.Constant(this);
        public IQueryProvider Provider => this;
        public IEnumerator<T> GetEnumerator() => Run<T>(Expression);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        IQueryable<TE> IQueryProvider.CreateQuery<TE>(Expression e) => new Query<TE>(this, e);
        /// <summary>
        /// Only the generic CreateQuery and Execute work in this stub, whereas LINQ to SQL also
        /// serves these non-generic calls.
        /// </summary>
        IQueryable IQueryProvider.CreateQuery(Expression e) => throw new NotSupportedException();
        object IQueryProvider.Execute(Expression e) => throw new NotSupportedException();
        TR IQueryProvider.Execute<TR>(Expression e)
        {
            var x = OverRows(e, out var rows);
            var r = rows.Execute<TR>(x);
            return r is T t ? (TR)(object)Track(t) : r;
        }

        sealed class Query<TE> : IOrderedQueryable<TE>
        {
            readonly Table<T> _table;
            public Query(Table<T> table, Expression e) { _table = table; Expression = e; }
            public Type ElementType => typeof(TE);
            public Expression Expression { get; }
            public IQueryProvider Provider => _table;
            public IEnumerator<TE> GetEnumerator() => _table.Run<TE>(Expression);
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
