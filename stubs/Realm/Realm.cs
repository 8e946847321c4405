// Stand-in for the Realm database package (NuGet "Realm"), NOT the real thing: a small in-process
// object store, saved as JSON, that provides only the members Pelrevio calls. There is no native
// core, no encryption, no migrations and no rollback. Storage internals are in Storage.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Realms
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute { }

    /// <summary>The property is not stored.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class IgnoredAttribute : Attribute { }

    /// <summary>Linker hint only; has no effect here.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public PreserveAttribute() { }
        public bool AllMembers { get; set; }
    }

    /// <summary>Marks a hand- or tool-"woven" model and names its IRealmObjectHelper.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WovenAttribute : Attribute
    {
        public WovenAttribute(Type helperType) { HelperType = helperType; }
        public Type HelperType { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WovenPropertyAttribute : Attribute { }

    /// <summary>A loosely typed value as stored for woven models. Integers are kept as long.</summary>
    public readonly struct RealmValue
    {
        internal readonly object Value;
        internal RealmValue(object value) { Value = value; }

        public static RealmValue Null => default;
        public override string ToString() => Value?.ToString() ?? "<null>";

        public static implicit operator RealmValue(bool value) => new(value);
        public static implicit operator RealmValue(int value) => new((long)value);
        public static implicit operator RealmValue(long value) => new(value);
        public static implicit operator RealmValue(double value) => new(value);
        public static implicit operator RealmValue(string value) => new(value);
        public static implicit operator RealmValue(DateTimeOffset value) => new(value);
        public static implicit operator RealmValue(Guid value) => new(value);
        public static implicit operator RealmValue(byte[] value) => new(value);

        // A missing (null) value reads as the type's default, like an unset column.
        public static explicit operator bool(RealmValue v) => v.To<bool>();
        public static explicit operator int(RealmValue v) => v.To<int>();
        public static explicit operator long(RealmValue v) => v.To<long>();
        public static explicit operator double(RealmValue v) => v.To<double>();
        public static explicit operator string(RealmValue v) => v.To<string>();
        public static explicit operator DateTimeOffset(RealmValue v) => v.To<DateTimeOffset>();
        public static explicit operator Guid(RealmValue v) => v.To<Guid>();
        public static explicit operator byte[](RealmValue v) => v.To<byte[]>();

        private T To<T>() => Value switch
        {
            null => default,
            T t => t,
            _ => (T)Convert.ChangeType(Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    public interface IRealmObjectBase
    {
        bool IsManaged { get; }
        bool IsValid { get; }
        Realm Realm { get; }
    }

    /// <summary>Accessor type named by woven helpers; unused here.</summary>
    public abstract class ManagedAccessor { }

    /// <summary>
    /// Base of stored models. A plain (auto-property) model stays the same CLR instance once added;
    /// a woven model (see WovenAttribute) keeps its values in a per-row dictionary read by GetValue.
    /// Managed objects of a type with a primary key compare equal when they stand for the same row.
    /// </summary>
    public abstract class RealmObject : IRealmObjectBase, INotifyPropertyChanged
    {
        internal Realm _realm;
        internal bool _removed;
        internal Dictionary<string, object> _row;

        protected RealmObject()
        {
            Meta.For(GetType()).InitLists(this);
        }

        public bool IsManaged => _realm != null;
        public bool IsValid => _realm == null || !_removed;
        public Realm Realm => _realm;

        public event PropertyChangedEventHandler PropertyChanged;

        protected RealmValue GetValue(string propertyName)
        {
            if (_row == null) return RealmValue.Null;
            lock (_realm.Store.Sync)
                return new RealmValue(_row.TryGetValue(propertyName, out var v) ? v : null);
        }

        protected void SetValue(string propertyName, RealmValue val)
        {
            if (_row == null) return;
            lock (_realm.Store.Sync) _row[propertyName] = val.Value;
            RaisePropertyChanged(propertyName);
        }

        protected void SetValueUnique(string propertyName, RealmValue val)
        {
            if (_row == null) return;
            lock (_realm.Store.Sync)
            {
                if (_row.TryGetValue(propertyName, out var current) && current != null && !Equals(current, val.Value))
                    throw new InvalidOperationException("Once set, primary key properties may not be modified.");
                _row[propertyName] = val.Value;
            }
        }

        /// <summary>Unmanaged: a fresh detached list. Managed: the row's stored list.</summary>
        protected IList<T> GetListValue<T>(string propertyName)
        {
            if (_row == null) return new List<T>();
            lock (_realm.Store.Sync)
            {
                if (!_row.TryGetValue(propertyName, out var list) || list is not IList<T>)
                    _row[propertyName] = list = new List<T>();
                return (IList<T>)list;
            }
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => OnPropertyChanged(propertyName);

        /// <summary>Raises PropertyChanged; also the invoker PropertyChanged.Fody injects calls to.</summary>
        protected virtual void OnPropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj is not RealmObject other || _realm == null || other._realm == null ||
                other.GetType() != GetType() || other._realm.Store != _realm.Store) return false;
            var pk = Meta.For(GetType()).Pk;
            return pk != null && Equals(pk.Get(this), pk.Get(other));
        }

        public override int GetHashCode() =>
            (_realm != null ? Meta.For(GetType()).Pk?.Get(this)?.GetHashCode() : null) ?? RuntimeHelpers.GetHashCode(this);
    }

    public class RealmConfiguration
    {
        private readonly string _path;
        private byte[] _encryptionKey;

        /// <summary>
        /// Folder that relative paths are resolved under (the real package uses the personal
        /// folder). Settable so tests can point it elsewhere; read each time DatabasePath is read.
        /// </summary>
        public static string DefaultBaseDirectory { get; set; } = DefaultFolder();

        public RealmConfiguration(string optionalPath = null) { _path = optionalPath; }

        public string DatabasePath =>
            string.IsNullOrEmpty(_path) ? Path.Combine(DefaultBaseDirectory, "default.realm")
            : Path.IsPathRooted(_path) ? _path
            : Path.Combine(DefaultBaseDirectory, _path);

        public ulong SchemaVersion { get; set; }

        /// <summary>When the stored schema version differs, start from an empty database.</summary>
        public bool ShouldDeleteIfMigrationNeeded { get; set; }

        /// <summary>Checked for the 64-byte length the real package requires; the file is NOT encrypted.</summary>
        public byte[] EncryptionKey
        {
            get => _encryptionKey;
            set
            {
                if (value != null && value.Length != 64)
                    throw new FormatException("EncryptionKey must be 64 bytes.");
                _encryptionKey = value;
            }
        }

        private static string DefaultFolder()
        {
            var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return string.IsNullOrEmpty(personal) ? Directory.GetCurrentDirectory() : personal;
        }
    }

    /// <summary>
    /// A connection to the store for one DatabasePath. Every instance on the same path shares the
    /// same objects. Writes run synchronously; the file is saved when the outermost write ends
    /// (an Add or Remove outside a write is its own write).
    /// </summary>
    public sealed class Realm : IDisposable
    {
        internal readonly Store Store;

        private Realm(RealmConfiguration config)
        {
            Config = config;
            Store = Store.Open(config, this);
        }

        public RealmConfiguration Config { get; }

        /// <summary>Set by Dispose; the instance keeps working and the shared data stays.</summary>
        public bool IsClosed { get; private set; }

        public static Realm GetInstance(RealmConfiguration config = null) => new(config ?? new RealmConfiguration());

        public static Task<Realm> GetInstanceAsync(RealmConfiguration config = null) => Task.FromResult(GetInstance(config));

        /// <summary>Deletes the file and empties the in-memory store for that path.</summary>
        public static void DeleteRealm(RealmConfiguration configuration)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            Store.Delete(configuration.DatabasePath);
        }

        /// <summary>A live query: every enumeration reads the current objects of type T.</summary>
        public IQueryable<T> All<T>() where T : RealmObject => new RealmResults<T>(this);

        public T Find<T>(long? primaryKey) where T : RealmObject => FindCore<T>(primaryKey);
        public T Find<T>(string primaryKey) where T : RealmObject => FindCore<T>(primaryKey);
        public T Find<T>(Guid? primaryKey) where T : RealmObject => FindCore<T>(primaryKey);

        private T FindCore<T>(object key) where T : RealmObject
        {
            if (key == null) return null;
            lock (Store.Sync) return (T)Store.TableFor(typeof(T)).Find(key);
        }

        /// <summary>
        /// Adds obj (and the objects it links to). If an object with the same primary key is stored:
        /// with update its values are overwritten and obj becomes the stored instance; without
        /// update an InvalidOperationException is thrown.
        /// </summary>
        public T Add<T>(T obj, bool update = false) where T : RealmObject
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            InWrite(() => Store.Add(this, obj, update, new HashSet<RealmObject>(ReferenceEqualityComparer.Instance)));
            return obj;
        }

        public void Remove(RealmObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            if (!obj.IsManaged) throw new ArgumentException("Object is not managed by Realm, so it cannot be removed.", nameof(obj));
            InWrite(() => Store.Remove(obj));
        }

        public void RemoveAll<T>() where T : RealmObject => InWrite(() => Store.Clear(typeof(T)));

        public void RemoveAll() => InWrite(() => Store.Clear(null));

        public void Write(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            List<Action> notify = null;
            Monitor.Enter(Store.Gate);
            Store.Depth++;
            try
            {
                action();
            }
            finally
            {
                try { if (--Store.Depth == 0) notify = Store.Commit(this, save: true); }
                finally { Monitor.Exit(Store.Gate); }
                notify?.ForEach(n => n());
            }
        }

        /// <summary>Runs the write synchronously on the calling thread.</summary>
        public Task WriteAsync(Action action, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled(cancellationToken);
            try { Write(action); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }

        public Task<T> WriteAsync<T>(Func<T> function, CancellationToken cancellationToken = default)
        {
            if (function == null) throw new ArgumentNullException(nameof(function));
            if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<T>(cancellationToken);
            try
            {
                T result = default;
                Write(() => result = function());
                return Task.FromResult(result);
            }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }

        /// <summary>Nothing to refresh: every instance already sees the same objects.</summary>
        public bool Refresh() => true;

        public void Dispose() => IsClosed = true;

        private void InWrite(Action change)
        {
            if (Monitor.IsEntered(Store.Gate)) { lock (Store.Sync) change(); }
            else Write(() => { lock (Store.Sync) change(); });
        }
    }

    public interface IRealmCollection<out T> : IReadOnlyList<T> { }

    /// <summary>Indices refer to the collection before (Deleted, Modified) or after (Inserted, NewModified) the write.</summary>
    public class ChangeSet
    {
        internal ChangeSet(int[] inserted, int[] deleted, int[] modified, int[] newModified)
        {
            InsertedIndices = inserted;
            DeletedIndices = deleted;
            ModifiedIndices = modified;
            NewModifiedIndices = newModified;
        }

        public int[] InsertedIndices { get; }
        public int[] DeletedIndices { get; }
        public int[] ModifiedIndices { get; }
        public int[] NewModifiedIndices { get; }
    }

    public delegate void NotificationCallbackDelegate<in T>(IRealmCollection<T> sender, ChangeSet changes);

    public static class CollectionExtensions
    {
        /// <summary>
        /// Calls back once soon after subscribing with null changes, then after each write that
        /// changed objects of type T. Calls go through the subscriber's SynchronizationContext when
        /// it has one, else run on the writing thread. Dispose the result to unsubscribe.
        /// </summary>
        public static IDisposable SubscribeForNotifications<T>(this IQueryable<T> results, NotificationCallbackDelegate<T> callback)
            where T : RealmObject
        {
            if (results == null) throw new ArgumentNullException(nameof(results));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            var finder = new RootFinder();
            finder.Visit(results.Expression);
            var realm = finder.Realm ?? throw new ArgumentException("Only queries that start from Realm.All<T>() can be observed.", nameof(results));
            var sender = results as IRealmCollection<T> ?? new QueryView<T>(results);
            var subscription = new Subscription(realm.Store, typeof(T), changes => callback(sender, changes));
            lock (realm.Store.Sync) realm.Store.Subscriptions.Add(subscription);
            subscription.Deliver(null);
            return subscription;
        }

        /// <summary>Called by woven CopyToRealm: replaces target's items with source's.</summary>
        public static void PopulateCollection<T>(ICollection<T> source, ICollection<T> target, bool update, bool skipDefaults)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (!skipDefaults || source != null) target.Clear();
            if (source == null) return;
            foreach (var item in source) target.Add(item);
        }

        private sealed class RootFinder : ExpressionVisitor
        {
            public Realm Realm;

            protected override Expression VisitConstant(ConstantExpression node)
            {
                if (node.Value is IRealmResults results) Realm ??= results.Realm;
                return node;
            }
        }
    }

    internal interface IRealmResults
    {
        Realm Realm { get; }
    }

    /// <summary>What All&lt;T&gt;() returns. LINQ runs through EnumerableQuery over this live source.</summary>
    internal sealed class RealmResults<T> : IOrderedQueryable<T>, IRealmCollection<T>, IRealmResults where T : RealmObject
    {
        private static readonly IQueryProvider SharedProvider = new EnumerableQuery<T>(Array.Empty<T>());

        public RealmResults(Realm realm)
        {
            Realm = realm;
            Expression = Expression.Constant(this, typeof(IQueryable<T>));
        }

        public Realm Realm { get; }
        public Expression Expression { get; }
        public Type ElementType => typeof(T);
        public IQueryProvider Provider => SharedProvider;
        public int Count => Realm.Store.Snapshot<T>().Length;
        public T this[int index] => Realm.Store.Snapshot<T>()[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Realm.Store.Snapshot<T>()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Notification sender for a filtered query: re-runs the query on each access.</summary>
    internal sealed class QueryView<T> : IRealmCollection<T>
    {
        private readonly IQueryable<T> _query;
        public QueryView(IQueryable<T> query) { _query = query; }
        public int Count => _query.Count();
        public T this[int index] => _query.ElementAt(index);
        public IEnumerator<T> GetEnumerator() => _query.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class Subscription : IDisposable
    {
        private readonly Store _store;
        private readonly Action<ChangeSet> _callback;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private volatile bool _disposed;

        public Subscription(Store store, Type type, Action<ChangeSet> callback)
        {
            _store = store;
            Type = type;
            _callback = callback;
        }

        public Type Type { get; }

        public void Deliver(ChangeSet changes)
        {
            if (_context != null) _context.Post(_ => { if (!_disposed) _callback(changes); }, null);
            else if (!_disposed) _callback(changes);
        }

        public void Dispose()
        {
            _disposed = true;
            lock (_store.Sync) _store.Subscriptions.Remove(this);
        }
    }
}

namespace Realms.Weaving
{
    /// <summary>Implemented by woven models' helper classes (named by WovenAttribute).</summary>
    public interface IRealmObjectHelper
    {
        IRealmObjectBase CreateInstance();
        ManagedAccessor CreateAccessor();
        void CopyToRealm(IRealmObjectBase instance, bool update, bool skipDefaults);
        bool TryGetPrimaryKeyValue(IRealmObjectBase instance, out RealmValue value);
    }
}
