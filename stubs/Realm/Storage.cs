// Stand-in for the Realm database package (NuGet "Realm"), NOT the real thing: the in-memory store
// behind Realm.cs. One Store per full DatabasePath, shared by every Realm instance on that path; the
// whole store is written to that file as JSON after each write that changed something.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using Realms.Weaving;

namespace Realms
{
    /// <summary>
    /// Stored shape of a model type: public auto-properties (or [WovenProperty] ones) with a setter,
    /// plus get-only IList&lt;T&gt; ones, minus [Ignored]. A RealmObject-typed value is a link.
    /// </summary>
    internal sealed class Meta
    {
        private static readonly ConcurrentDictionary<Type, Meta> Cache = new();

        public static Meta For(Type type) => Cache.GetOrAdd(type, t => new Meta(t));

        public readonly Type Type;
        public readonly string Name;
        public readonly Prop[] Props;
        public readonly Prop Pk;
        public readonly IRealmObjectHelper Helper;
        public readonly bool HasLinks;

        private Meta(Type type)
        {
            Type = type;
            Name = $"{type.FullName}, {type.Assembly.GetName().Name}";
            var helperType = type.GetCustomAttribute<WovenAttribute>(false)?.HelperType;
            if (helperType != null) Helper = (IRealmObjectHelper)Activator.CreateInstance(helperType, nonPublic: true);

            var props = new List<Prop>();
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length > 0 || !p.CanRead || p.DeclaringType == typeof(RealmObject) ||
                    p.IsDefined(typeof(IgnoredAttribute), true) || props.Any(x => x.Name == p.Name)) continue;
                var backing = p.DeclaringType.GetField($"<{p.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (backing == null && !p.IsDefined(typeof(WovenPropertyAttribute), true)) continue; // computed property
                var itemType = ListItemType(p.PropertyType);
                var canSet = p.GetSetMethod(true) != null;
                if (!canSet && itemType == null) continue;
                var valueType = itemType ?? p.PropertyType;
                var isLink = typeof(RealmObject).IsAssignableFrom(valueType);
                if (!isLink && !IsScalar(valueType)) continue;
                var prop = new Prop(p, valueType, itemType != null, isLink, canSet, backing);
                props.Add(prop);
                if (itemType == null && !isLink && p.IsDefined(typeof(PrimaryKeyAttribute), true)) Pk = prop;
            }
            Props = props.ToArray();
            HasLinks = Props.Any(p => p.IsLink);
        }

        /// <summary>Get-only list auto-properties the model left null get an empty List&lt;T&gt;.</summary>
        public void InitLists(RealmObject o)
        {
            foreach (var p in Props)
                if (p.IsList && !p.CanSet && p.Backing != null && p.Backing.GetValue(o) == null)
                    p.Backing.SetValue(o, p.NewList());
        }

        /// <summary>Used when a plain model replaces the stored instance with the same key.</summary>
        public void CopyValues(RealmObject from, RealmObject to)
        {
            foreach (var p in Props)
            {
                if (!p.IsList) { if (p.CanSet) p.Set(to, p.Get(from)); continue; }
                var source = p.GetList(from);
                var target = p.GetList(to);
                if (source == null || target == null || ReferenceEquals(source, target)) continue;
                var items = source.Cast<object>().ToList();
                target.Clear();
                foreach (var item in items) target.Add(item);
            }
        }

        public object NormalizeKey(object key)
        {
            var type = Nullable.GetUnderlyingType(Pk.Info.PropertyType) ?? Pk.Info.PropertyType;
            if (key.GetType() == type || key is not IConvertible) return key;
            try { return Convert.ChangeType(key, type, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return key; }
        }

        private static Type ListItemType(Type t) =>
            t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(IList<>) || t.GetGenericTypeDefinition() == typeof(List<>))
                ? t.GetGenericArguments()[0] : null;

        private static bool IsScalar(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTimeOffset) ||
                   t == typeof(DateTime) || t == typeof(Guid) || t == typeof(byte[]);
        }
    }

    internal sealed class Prop
    {
        public readonly PropertyInfo Info;
        public readonly string Name;
        public readonly Type Type; // value type, or item type for lists
        public readonly bool IsList, IsLink, CanSet;
        public readonly FieldInfo Backing;

        public Prop(PropertyInfo info, Type type, bool isList, bool isLink, bool canSet, FieldInfo backing)
        {
            Info = info; Name = info.Name; Type = type; IsList = isList; IsLink = isLink; CanSet = canSet; Backing = backing;
        }

        public object Get(object o) => Info.GetValue(o);
        public void Set(object o, object value) => Info.SetValue(o, value);
        public IList NewList() => (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(Type));

        public IList GetList(RealmObject o)
        {
            if (Get(o) is IList list) return list;
            list = NewList();
            if (CanSet) Set(o, list);
            else if (Backing != null) Backing.SetValue(o, list);
            else return null;
            return list;
        }

        public IEnumerable<RealmObject> Links(RealmObject o) =>
            IsList ? GetList(o)?.OfType<RealmObject>().ToList() ?? new List<RealmObject>() : new[] { Get(o) as RealmObject };
    }

    /// <summary>The objects of one type, in insertion order, with a primary-key index.</summary>
    internal sealed class Table
    {
        public readonly Meta Meta;
        public readonly List<RealmObject> Items = new();
        public List<(object Key, string Json)> Snapshot = new(); // as of the last commit
        private Dictionary<object, RealmObject> _byKey;

        public Table(Meta meta) { Meta = meta; }

        public object KeyOf(RealmObject o) => Meta.Pk?.Get(o);
        public int IndexOf(RealmObject o) => Items.FindIndex(x => ReferenceEquals(x, o));

        public RealmObject Find(object key)
        {
            if (Meta.Pk == null || key == null) return null;
            key = Meta.NormalizeKey(key);
            if (_byKey == null) Reindex();
            if (!_byKey.TryGetValue(key, out var o)) return null;
            if (Equals(KeyOf(o), key)) return o;
            Reindex(); // a key was changed in place since the index was built
            return _byKey.TryGetValue(key, out o) ? o : null;
        }

        public void Reindex()
        {
            _byKey = null;
            if (Meta.Pk == null) return;
            _byKey = new Dictionary<object, RealmObject>();
            foreach (var o in Items) if (KeyOf(o) is { } k) _byKey[k] = o;
        }

        public void Insert(RealmObject o)
        {
            Items.Add(o);
            if (_byKey != null && KeyOf(o) is { } k) _byKey[k] = o;
        }

        public void Replace(RealmObject old, RealmObject o)
        {
            Items[IndexOf(old)] = o;
            if (_byKey != null && KeyOf(o) is { } k) _byKey[k] = o;
        }

        public void Delete(RealmObject o)
        {
            Items.RemoveAt(IndexOf(o));
            if (_byKey != null && KeyOf(o) is { } k && ReferenceEquals(_byKey.GetValueOrDefault(k), o)) _byKey.Remove(k);
        }
    }

    internal sealed class Store
    {
        private static readonly Dictionary<string, Store> Stores = new(StringComparer.Ordinal);

        private static readonly JsonSerializerOptions Json = new()
        {
            IncludeFields = false,
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        public readonly string Path;
        public readonly object Sync = new();  // guards the data; held briefly
        public readonly object Gate = new();  // held for a whole write transaction (reentrant)
        public int Depth;                     // nesting of Write calls on the Gate holder's thread
        public readonly Dictionary<Type, Table> Tables = new();
        public readonly List<Subscription> Subscriptions = new();
        private Realm _owner;
        private ulong _schemaVersion;
        private bool _loaded;

        private Store(string path) { Path = path; }

        public static Store Open(RealmConfiguration config, Realm realm)
        {
            var path = System.IO.Path.GetFullPath(config.DatabasePath);
            Store store;
            lock (Stores)
                if (!Stores.TryGetValue(path, out store)) Stores[path] = store = new Store(path);
            lock (store.Sync)
            {
                if (!store._loaded)
                {
                    store._loaded = true;
                    store._owner = realm;
                    store._schemaVersion = config.SchemaVersion;
                    store.Load(realm, config);
                }
            }
            return store;
        }

        public static void Delete(string databasePath)
        {
            var path = System.IO.Path.GetFullPath(databasePath);
            Store store;
            lock (Stores) Stores.TryGetValue(path, out store);
            List<Action> notify = null;
            if (store == null) DeleteFiles(path);
            else
            {
                lock (store.Gate)
                {
                    lock (store.Sync) store.Clear(null);
                    notify = store.Commit(null, save: false);
                    DeleteFiles(path);
                }
            }
            notify?.ForEach(n => n());
        }

        private static void DeleteFiles(string path)
        {
            if (File.Exists(path)) File.Delete(path);
            if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
        }

        public Table TableFor(Type type)
        {
            if (!Tables.TryGetValue(type, out var table)) Tables[type] = table = new Table(Meta.For(type));
            return table;
        }

        public T[] Snapshot<T>()
        {
            lock (Sync) return Tables.TryGetValue(typeof(T), out var t) ? t.Items.Cast<T>().ToArray() : Array.Empty<T>();
        }

        // ----- changes (callers hold Sync) -----

        public void Add(Realm realm, RealmObject obj, bool update, HashSet<RealmObject> seen)
        {
            if (!seen.Add(obj)) return;
            if (obj._realm != null && obj._realm.Store != this)
                throw new InvalidOperationException("The object is already managed by a different Realm.");
            var table = TableFor(obj.GetType());
            var meta = table.Meta;
            var key = table.KeyOf(obj);
            var stored = key != null ? table.Find(key) : table.IndexOf(obj) >= 0 ? obj : null;
            if (stored == null)
            {
                if (meta.Helper != null && obj._row == null)
                {
                    // Woven model: its values move from the backing fields into a new row.
                    obj._row = new Dictionary<string, object>();
                    if (key != null) obj._row[meta.Pk.Name] = key;
                    Attach(obj, realm);
                    meta.Helper.CopyToRealm(obj, update, false);
                }
                else Attach(obj, realm);
                table.Insert(obj);
            }
            else if (!ReferenceEquals(stored, obj))
            {
                if (!update && !obj.IsManaged)
                    throw new InvalidOperationException(
                        $"Attempted to add an object of type '{meta.Type.Name}' with primary key '{key}', which already exists. Pass update: true to overwrite it.");
                if (meta.Helper != null)
                {
                    // Woven: both instances share the stored row, as in the real package.
                    if (obj._row == null)
                    {
                        obj._row = stored._row;
                        Attach(obj, realm);
                        meta.Helper.CopyToRealm(obj, true, false);
                    }
                }
                else
                {
                    // Plain: obj becomes the stored instance; the old one gets obj's values too.
                    meta.CopyValues(obj, stored);
                    Attach(obj, realm);
                }
                table.Replace(stored, obj);
            }
            if (meta.HasLinks)
                foreach (var p in meta.Props.Where(p => p.IsLink))
                    foreach (var child in p.Links(obj))
                        if (child != null) Add(realm, child, update, seen);
        }

        public void Remove(RealmObject obj)
        {
            if (obj._removed) return;
            var table = TableFor(obj.GetType());
            var stored = table.IndexOf(obj) >= 0 ? obj : table.KeyOf(obj) is { } key ? table.Find(key) : null;
            obj._removed = true;
            if (stored == null) return;
            stored._removed = true;
            table.Delete(stored);
            StripLinks(new HashSet<RealmObject>(ReferenceEqualityComparer.Instance) { stored, obj });
        }

        /// <summary>Removes every object of the type, or of every type when type is null.</summary>
        public void Clear(Type type)
        {
            var gone = new HashSet<RealmObject>(ReferenceEqualityComparer.Instance);
            foreach (var table in Tables.Values.Where(t => type == null || t.Meta.Type == type))
            {
                foreach (var o in table.Items) { o._removed = true; gone.Add(o); }
                table.Items.Clear();
                table.Reindex();
            }
            if (type != null && gone.Count > 0) StripLinks(gone);
        }

        /// <summary>Removed objects disappear from the lists and links of the remaining ones.</summary>
        private void StripLinks(HashSet<RealmObject> gone)
        {
            foreach (var table in Tables.Values.Where(t => t.Meta.HasLinks))
                foreach (var o in table.Items)
                    foreach (var p in table.Meta.Props.Where(p => p.IsLink))
                    {
                        if (!p.IsList) { if (p.Get(o) is RealmObject r && gone.Contains(r)) p.Set(o, null); continue; }
                        var list = p.GetList(o);
                        for (var i = (list?.Count ?? 0) - 1; i >= 0; i--)
                            if (list[i] is RealmObject r && gone.Contains(r)) list.RemoveAt(i);
                    }
        }

        private static void Attach(RealmObject o, Realm realm)
        {
            o._realm = realm;
            o._removed = false;
        }

        // ----- commit: snapshot, diff, save, collect notifications -----

        /// <summary>Returns the notifications to run once the caller has released its locks.</summary>
        public List<Action> Commit(Realm realm, bool save)
        {
            var notify = new List<Action>();
            lock (Sync)
            {
                ManageLinkedObjects(realm ?? _owner);
                var changed = false;
                foreach (var table in Tables.Values.ToArray())
                {
                    table.Reindex();
                    var snapshot = table.Items.Select(o => (table.KeyOf(o) ?? o, Serialize(o, table.Meta))).ToList();
                    var changes = Diff(table.Snapshot, snapshot);
                    table.Snapshot = snapshot;
                    if (changes == null) continue;
                    changed = true;
                    foreach (var s in Subscriptions.Where(s => s.Type == table.Meta.Type))
                        notify.Add(() => s.Deliver(changes));
                }
                if (changed && save) Save();
            }
            return notify;
        }

        /// <summary>Unmanaged objects placed in a stored object's list are added, as Realm does.</summary>
        private void ManageLinkedObjects(Realm realm)
        {
            var orphans = Tables.Values.Where(t => t.Meta.HasLinks).ToArray()
                .SelectMany(t => t.Items.ToArray().SelectMany(o => t.Meta.Props.Where(p => p.IsLink).SelectMany(p => p.Links(o))))
                .Where(c => c != null && !c.IsManaged).ToList();
            var seen = new HashSet<RealmObject>(ReferenceEqualityComparer.Instance);
            foreach (var child in orphans) Add(realm, child, true, seen);
        }

        private static ChangeSet Diff(List<(object Key, string Json)> before, List<(object Key, string Json)> after)
        {
            var oldIndex = new Dictionary<object, int>();
            var newIndex = new Dictionary<object, int>();
            for (var i = 0; i < before.Count; i++) oldIndex.TryAdd(before[i].Key, i);
            for (var j = 0; j < after.Count; j++) newIndex.TryAdd(after[j].Key, j);
            List<int> deleted = new(), inserted = new(), modified = new(), newModified = new();
            for (var i = 0; i < before.Count; i++)
            {
                if (!newIndex.TryGetValue(before[i].Key, out var j)) deleted.Add(i);
                else if (before[i].Json != after[j].Json) { modified.Add(i); newModified.Add(j); }
            }
            for (var j = 0; j < after.Count; j++)
                if (!oldIndex.ContainsKey(after[j].Key)) inserted.Add(j);
            return deleted.Count + inserted.Count + modified.Count == 0 ? null
                : new ChangeSet(inserted.ToArray(), deleted.ToArray(), modified.ToArray(), newModified.ToArray());
        }

        // ----- JSON file -----

        private string Serialize(RealmObject o, Meta meta)
        {
            var node = new JsonObject();
            foreach (var p in meta.Props)
            {
                if (!p.IsList)
                {
                    node[p.Name] = p.IsLink ? LinkRef(p.Get(o) as RealmObject) : ToNode(p.Get(o), p.Info.PropertyType);
                    continue;
                }
                var array = new JsonArray();
                foreach (var item in (IEnumerable)p.GetList(o) ?? Array.Empty<object>())
                {
                    var value = p.IsLink ? LinkRef(item as RealmObject) : ToNode(item, p.Type);
                    if (value != null || !p.IsLink) array.Add(value);
                }
                node[p.Name] = array;
            }
            return node.ToJsonString();
        }

        private static JsonNode ToNode(object value, Type type) => value == null ? null : JsonSerializer.SerializeToNode(value, type, Json);

        /// <summary>A link is stored as {"pk": key}, or {"idx": position} for types without a key.</summary>
        private JsonNode LinkRef(RealmObject r)
        {
            if (r == null || r._removed || !Tables.TryGetValue(r.GetType(), out var t)) return null;
            if (t.Meta.Pk != null) return new JsonObject { ["pk"] = ToNode(t.KeyOf(r), t.Meta.Pk.Info.PropertyType) };
            var i = t.IndexOf(r);
            return i < 0 ? null : new JsonObject { ["idx"] = i };
        }

        private RealmObject ResolveLink(Table target, JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            if (e.TryGetProperty("pk", out var pk) && target.Meta.Pk != null)
                return target.Find(pk.Deserialize(target.Meta.Pk.Info.PropertyType, Json));
            if (e.TryGetProperty("idx", out var idx) && idx.TryGetInt32(out var i) && i >= 0 && i < target.Items.Count)
                return target.Items[i];
            return null;
        }

        private void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            var tmp = Path + ".tmp";
            using (var stream = File.Create(tmp))
            using (var w = new Utf8JsonWriter(stream))
            {
                w.WriteStartObject();
                w.WriteString("format", "Realm stand-in (JSON), not a real Realm file");
                w.WriteNumber("schemaVersion", _schemaVersion);
                w.WriteStartObject("tables");
                foreach (var table in Tables.Values.Where(t => t.Snapshot.Count > 0))
                {
                    w.WriteStartArray(table.Meta.Name);
                    foreach (var (_, json) in table.Snapshot) w.WriteRawValue(json, skipInputValidation: true);
                    w.WriteEndArray();
                }
                w.WriteEndObject();
                w.WriteEndObject();
            }
            File.Move(tmp, Path, overwrite: true);
        }

        private void Load(Realm realm, RealmConfiguration config)
        {
            if (!File.Exists(Path)) return;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(File.ReadAllBytes(Path)); }
            catch (JsonException) { return; } // unreadable: start empty, the next write replaces it
            using (doc)
            {
                var root = doc.RootElement;
                var version = root.TryGetProperty("schemaVersion", out var v) && v.TryGetUInt64(out var n) ? n : 0;
                if (version != config.SchemaVersion && config.ShouldDeleteIfMigrationNeeded) { DeleteFiles(Path); return; }
                if (!root.TryGetProperty("tables", out var tables) || tables.ValueKind != JsonValueKind.Object) return;

                var links = new List<(RealmObject Owner, Prop Prop, JsonElement Value)>();
                foreach (var entry in tables.EnumerateObject())
                {
                    var type = ResolveType(entry.Name);
                    if (type == null || type.IsAbstract || !typeof(RealmObject).IsAssignableFrom(type)) continue;
                    var table = TableFor(type);
                    foreach (var element in entry.Value.EnumerateArray())
                    {
                        var o = (RealmObject)Activator.CreateInstance(type, nonPublic: true);
                        if (table.Meta.Helper != null) o._row = new Dictionary<string, object>();
                        Attach(o, realm);
                        foreach (var p in table.Meta.Props)
                        {
                            if (!element.TryGetProperty(p.Name, out var value)) continue;
                            if (p.IsLink) { links.Add((o, p, value)); continue; }
                            try
                            {
                                if (!p.IsList) { p.Set(o, value.Deserialize(p.Info.PropertyType, Json)); continue; }
                                var list = p.GetList(o);
                                list?.Clear();
                                foreach (var item in value.EnumerateArray()) list?.Add(item.Deserialize(p.Type, Json));
                            }
                            catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException or ArgumentException)
                            {
                                // The property's stored shape no longer fits the model: leave the default.
                            }
                        }
                        table.Items.Add(o);
                    }
                }
                foreach (var table in Tables.Values) table.Reindex();
                foreach (var (owner, p, value) in links)
                {
                    var target = TableFor(p.Type);
                    if (!p.IsList) { p.Set(owner, ResolveLink(target, value)); continue; }
                    var list = p.GetList(owner);
                    if (list == null || value.ValueKind != JsonValueKind.Array) continue;
                    list.Clear();
                    foreach (var item in value.EnumerateArray())
                        if (ResolveLink(target, item) is { } linked) list.Add(linked);
                }
            }
            foreach (var table in Tables.Values)
                table.Snapshot = table.Items.Select(o => (table.KeyOf(o) ?? o, Serialize(o, table.Meta))).ToList();
        }

        private static Type ResolveType(string name)
        {
            try { if (Type.GetType(name, throwOnError: false) is { } type) return type; }
            catch (Exception ex) when (ex is FileLoadException or BadImageFormatException or ArgumentException) { }
            return AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(name.Split(',')[0].Trim(), throwOnError: false))
                .FirstOrDefault(t => t != null);
        }
    }
}
