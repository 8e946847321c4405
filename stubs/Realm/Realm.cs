// Stand-in for the Realm database package (NuGet "Realm"), NOT the real thing: a small in-process
// object store saved as JSON, providing only the members Pelrevio calls. No native core, no
// encryption, no migrations, no rollback. Public surface here; storage internals in Storage.cs.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Realms
{
    [AttributeUsage(AttributeTargets.Property)] public sealed class PrimaryKeyAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Property)] public sealed class IgnoredAttribute : Attribute { } // not stored
    [AttributeUsage(AttributeTargets.Property)] public sealed class WovenPropertyAttribute : Attribute { }

    // Linker hint; no effect here.
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute { public PreserveAttribute() { } public bool AllMembers { get; set; } }

    // Marks a "woven" model (its properties call GetValue/SetValue) and names its IRealmObjectHelper.
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WovenAttribute : Attribute { public WovenAttribute(Type helperType) { HelperType = helperType; } public Type HelperType { get; } }

    // A loosely typed stored value of a woven model.
    public readonly struct RealmValue
    {
        internal readonly object Value;
        internal RealmValue(object value) { Value = value; }
        public static RealmValue Null => default;
        public override string ToString() => Value?.ToString() ?? "<null>";

        // Only the conversions the woven APIDocument uses. A missing value reads as the default.
        public static implicit operator RealmValue(bool value) => new(value);
        public static implicit operator RealmValue(long value) => new(value);
        public static implicit operator RealmValue(string value) => new(value);
        public static explicit operator bool(RealmValue v) => v.To<bool>();
        public static explicit operator long(RealmValue v) => v.To<long>();
        public static explicit operator string(RealmValue v) => v.To<string>();

        private T To<T>() => Value is null ? default : Value is T t ? t : (T)Convert.ChangeType(Value, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
    }

    public interface IRealmObjectBase { bool IsManaged { get; } bool IsValid { get; } Realm Realm { get; } }

    public abstract class ManagedAccessor { } // named by woven helpers' CreateAccessor; unused here

    // Base of stored models. A plain (auto-property) model stays the same CLR instance once added.
    // A woven model keeps its managed values in a per-row dictionary read by GetValue/SetValue.
    // Managed objects of a type with a primary key are Equal when they stand for the same row.
    public abstract class RealmObject : IRealmObjectBase, INotifyPropertyChanged
    {
        internal Realm _realm;
        internal bool _removed;
        internal Dictionary<string, object> _row; // woven models only

        protected RealmObject() => Meta.For(GetType()).InitLists(this);

        public bool IsManaged => _realm != null;
        public bool IsValid => _realm == null || !_removed;
        public Realm Realm => _realm;
        public event PropertyChangedEventHandler PropertyChanged;

        protected RealmValue GetValue(string propertyName)
        {
            if (_row == null) return RealmValue.Null;
            lock (_realm.Store.Sync) return new RealmValue(_row.TryGetValue(propertyName, out var v) ? v : null);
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

        // Unmanaged: a fresh detached list. Managed: the row's stored list.
        protected IList<T> GetListValue<T>(string propertyName)
        {
            if (_row == null) return new List<T>();
            lock (_realm.Store.Sync)
            {
                if (!_row.TryGetValue(propertyName, out var list) || list is not IList<T>) _row[propertyName] = list = new List<T>();
                return (IList<T>)list;
            }
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => OnPropertyChanged(propertyName);

        // Raises PropertyChanged; also the invoker PropertyChanged.Fody calls from woven setters.
        protected virtual void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;
            if (obj is not RealmObject other || _realm == null || other._realm == null || other.GetType() != GetType() ||
                other._realm.Store != _realm.Store) return false;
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
        public RealmConfiguration(string optionalPath = null) { _path = optionalPath; }

        // Folder relative paths resolve under (the real package uses the personal folder). Settable
        // so tests can use a temp folder; read every time DatabasePath is read.
        public static string DefaultBaseDirectory { get; set; } = DefaultFolder();

        public string DatabasePath =>
            string.IsNullOrEmpty(_path) ? Path.Combine(DefaultBaseDirectory, "default.realm")
            : Path.IsPathRooted(_path) ? _path : Path.Combine(DefaultBaseDirectory, _path);

        public ulong SchemaVersion { get; set; }

        public bool ShouldDeleteIfMigrationNeeded { get; set; } // on a schema version change, start empty

        // Checked for the 64 bytes the real package requires; the file is NOT encrypted.
        public byte[] EncryptionKey
        {
            get => _encryptionKey;
            set => _encryptionKey = value == null || value.Length == 64 ? value : throw new FormatException("EncryptionKey must be 64 bytes.");
        }

        private static string DefaultFolder()
        {
            var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return string.IsNullOrEmpty(personal) ? Directory.GetCurrentDirectory() : personal;
        }
    }

    // A connection to the store of one DatabasePath; all instances on a path share its objects.
    // Writes run synchronously on the calling thread. The file is saved when the outermost write
    // ends; an Add or Remove outside a write is a write of its own.
    public sealed class Realm : IDisposable
    {
        internal readonly Store Store;

        private Realm(RealmConfiguration config)
        {
            Config = config;
            Store = Store.For(config.DatabasePath);
            Store.EnsureLoaded(config, this);
        }

        public RealmConfiguration Config { get; }

        public bool IsClosed { get; private set; } // set by Dispose; the instance keeps working, the data stays

        public static Realm GetInstance(RealmConfiguration config = null) => new(config ?? new RealmConfiguration());
        public static Task<Realm> GetInstanceAsync(RealmConfiguration config = null) => Task.FromResult(GetInstance(config));

        // Deletes the file and empties the in-memory store of that path (subscribers are told).
        public static void DeleteRealm(RealmConfiguration configuration) =>
            Store.Delete((configuration ?? throw new ArgumentNullException(nameof(configuration))).DatabasePath);

        // A live query: every execution reads the current objects of type T.
        public IQueryable<T> All<T>() where T : RealmObject => new RealmResults<T>(this);

        public T Find<T>(long? primaryKey) where T : RealmObject => FindCore<T>(primaryKey);
        public T Find<T>(string primaryKey) where T : RealmObject => FindCore<T>(primaryKey);
        public T Find<T>(Guid? primaryKey) where T : RealmObject => FindCore<T>(primaryKey);

        private T FindCore<T>(object key) where T : RealmObject
        {
            if (key == null) return null;
            lock (Store.Sync) return (T)Store.TableFor(typeof(T)).Find(key);
        }

        // Adds obj and the objects it links to. If one with the same primary key is stored: with
        // update its values are overwritten (a woven obj becomes the stored instance); without, throws.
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

        // Nested writes join the outer one. There is no rollback if action throws.
        public void Write(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            List<Action> notify = null;
            Monitor.Enter(Store.Gate);
            Store.Depth++;
            try { action(); }
            finally
            {
                try { if (--Store.Depth == 0) notify = Store.Commit(this, save: true); }
                finally { Monitor.Exit(Store.Gate); }
                notify?.ForEach(n => n()); // after every lock is released
            }
        }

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
            try { T result = default; Write(() => result = function()); return Task.FromResult(result); }
            catch (Exception ex) { return Task.FromException<T>(ex); }
        }

        public bool Refresh() => true; // every instance already sees the same objects
        public void Dispose() => IsClosed = true;

        private void InWrite(Action change) => Write(() => { lock (Store.Sync) change(); }); // joins a running write
    }

    public interface IRealmCollection<out T> : IReadOnlyList<T> { }

    // Deleted/Modified index the collection before the write; Inserted/NewModified after it.
    public class ChangeSet
    {
        internal ChangeSet(int[] inserted, int[] deleted, int[] modified, int[] newModified) =>
            (InsertedIndices, DeletedIndices, ModifiedIndices, NewModifiedIndices) = (inserted, deleted, modified, newModified);
        public int[] InsertedIndices { get; }
        public int[] DeletedIndices { get; }
        public int[] ModifiedIndices { get; }
        public int[] NewModifiedIndices { get; }
    }

    public delegate void NotificationCallbackDelegate<in T>(IRealmCollection<T> sender, ChangeSet changes);

    public static class CollectionExtensions
    {
        // Calls back once right after subscribing with null changes, then after each write that
        // changed objects of type T. Calls are posted to the subscriber's SynchronizationContext
        // when it had one, else run on the writing thread. Dispose the result to unsubscribe.
        // Only Realm.All<T>() itself can be observed here (not a filtered query).
        public static IDisposable SubscribeForNotifications<T>(this IQueryable<T> results, NotificationCallbackDelegate<T> callback)
            where T : RealmObject
        {
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            var sender = results as RealmResults<T> ??
                throw new NotSupportedException("The Realm stand-in only observes Realm.All<T>() itself, not a query built on it.");
            var store = sender.Realm.Store;
            var subscription = new Subscription(store, typeof(T), changes => callback(sender, changes));
            lock (store.Sync) store.Subscriptions.Add(subscription);
            subscription.Deliver(null);
            return subscription;
        }

        // Called by woven CopyToRealm: replaces target's items with source's.
        public static void PopulateCollection<T>(ICollection<T> source, ICollection<T> target, bool update, bool skipDefaults)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (!skipDefaults || source != null) target.Clear();
            foreach (var item in source ?? Array.Empty<T>()) target.Add(item);
        }
    }

    // What All<T>() returns: an EnumerableQuery over a live source, so LINQ operators run as LINQ
    // to Objects and every execution reads the current objects.
    internal sealed class RealmResults<T> : EnumerableQuery<T>, IRealmCollection<T> where T : RealmObject
    {
        public RealmResults(Realm realm) : base(Live(realm)) { Realm = realm; }
        public Realm Realm { get; }
        public int Count => Realm.Store.Snapshot<T>().Length;
        public T this[int index] => Realm.Store.Snapshot<T>()[index];
        private static IEnumerable<T> Live(Realm realm) { foreach (var item in realm.Store.Snapshot<T>()) yield return item; }
    }

    internal sealed class Subscription : IDisposable
    {
        private readonly Store _store;
        private readonly Action<ChangeSet> _callback;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private volatile bool _disposed;

        public Subscription(Store store, Type type, Action<ChangeSet> callback) => (_store, Type, _callback) = (store, type, callback);
        public Type Type { get; }

        public void Deliver(ChangeSet changes)
        {
            if (_context != null) _context.Post(_ => { if (!_disposed) _callback(changes); }, null);
            else if (!_disposed) _callback(changes);
        }

        public void Dispose() { _disposed = true; lock (_store.Sync) _store.Subscriptions.Remove(this); }
    }
}

namespace Realms.Weaving
{
    // Implemented by a woven model's helper class (named by WovenAttribute).
    public interface IRealmObjectHelper
    {
        IRealmObjectBase CreateInstance();
        ManagedAccessor CreateAccessor();
        void CopyToRealm(IRealmObjectBase instance, bool update, bool skipDefaults);
        bool TryGetPrimaryKeyValue(IRealmObjectBase instance, out RealmValue value);
    }
}
