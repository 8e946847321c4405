// Stand-in for the Realm database package (NuGet "Realm"), NOT the real thing: the store behind
// Realm.cs. One Store per full DatabasePath, shared by every Realm instance on that path; after a
// write that changed something the whole store is rewritten to that file as JSON.
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Realms.Weaving;

namespace Realms
{
    // Stored shape of a model: public auto-properties (or [WovenProperty] ones) with a setter, and
    // get-only IList<T> ones, minus [Ignored]. A list of RealmObjects is a list of links; a single
    // RealmObject-typed property (no model has one) is not stored.
    internal sealed class Meta
    {
        private static readonly ConcurrentDictionary<Type, Meta> Cache = new();
        public static Meta For(Type type) => Cache.GetOrAdd(type, t => new Meta(t));

        public readonly Type Type;
        public readonly string Name; // "Full.Type.Name, AssemblyName", as written to the file
        public readonly Prop[] Props;
        public readonly Prop Pk;
        public readonly IRealmObjectHelper Helper; // woven models only
        public readonly bool HasLinks;

        private Meta(Type type)
        {
            Type = type;
            Name = $"{type.FullName}, {type.Assembly.GetName().Name}";
            if (type.GetCustomAttribute<WovenAttribute>(false)?.HelperType is { } helper)
                Helper = (IRealmObjectHelper)Activator.CreateInstance(helper, nonPublic: true);
            var props = new List<Prop>();
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (p.GetIndexParameters().Length > 0 || !p.CanRead || p.DeclaringType == typeof(RealmObject) ||
                    p.IsDefined(typeof(IgnoredAttribute), true) || props.Any(x => x.Name == p.Name)) continue;
                var backing = p.DeclaringType.GetField($"<{p.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
                if (backing == null && !p.IsDefined(typeof(WovenPropertyAttribute), true)) continue; // computed
                var t = p.PropertyType;
                var itemType = t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(IList<>) || t.GetGenericTypeDefinition() == typeof(List<>))
                    ? t.GetGenericArguments()[0] : null;
                var canSet = p.GetSetMethod(true) != null;
                var valueType = itemType ?? t;
                var isLink = typeof(RealmObject).IsAssignableFrom(valueType);
                // Properties of other types, such as IDictionary or ISet ones, are skipped without
                // notice in this stub, whereas Realm stores those collection kinds too.
                if ((!canSet && itemType == null) || (isLink && itemType == null) || (!isLink && !IsScalar(valueType))) continue;
                props.Add(new Prop(p, valueType, itemType != null, isLink, canSet, backing));
                if (itemType == null && !isLink && p.IsDefined(typeof(PrimaryKeyAttribute), true)) Pk = props[^1];
            }
            Props = props.ToArray();
            HasLinks = Props.Any(p => p.IsLink);
        }

        private static bool IsScalar(Type t) => (Nullable.GetUnderlyingType(t) ?? t) is var u &&
            (u.IsPrimitive || u.IsEnum || u == typeof(string) || u == typeof(decimal) || u == typeof(DateTimeOffset) ||
             u == typeof(DateTime) || u == typeof(Guid) || u == typeof(byte[]));

        // Get-only list auto-properties the model leaves null get an empty List<T>.
        public void InitLists(RealmObject o)
        {
            foreach (var p in Props)
                if (p.IsList && !p.CanSet && p.Backing != null && p.Backing.GetValue(o) == null) p.Backing.SetValue(o, p.NewList());
        }

        // For a plain model replacing the stored instance that has the same key.
        public void CopyValues(RealmObject from, RealmObject to)
        {
            foreach (var p in Props)
            {
                if (!p.IsList) { if (p.CanSet) p.Set(to, p.Get(from)); continue; }
                IList source = p.GetList(from), target = p.GetList(to);
                if (source == null || target == null || ReferenceEquals(source, target)) continue;
                var items = source.Cast<object>().ToList();
                target.Clear();
                items.ForEach(item => target.Add(item));
            }
        }
    }

    internal sealed class Prop
    {
        public readonly PropertyInfo Info;
        public readonly string Name;
        public readonly Type Type; // the value type, or the item type of a list
        public readonly bool IsList, IsLink, CanSet;
        public readonly FieldInfo Backing;

        public Prop(PropertyInfo info, Type type, bool isList, bool isLink, bool canSet, FieldInfo backing) =>
            (Info, Name, Type, IsList, IsLink, CanSet, Backing) = (info, info.Name, type, isList, isLink, canSet, backing);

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

        public List<RealmObject> Links(RealmObject o) => GetList(o)?.OfType<RealmObject>().ToList() ?? new();
    }

    // The objects of one type in insertion order, with a primary-key index.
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
            if (_byKey == null) Reindex();
            if (!_byKey.TryGetValue(key, out var o)) return null;
            if (Equals(KeyOf(o), key)) return o;
            // A plain model can change a managed object's primary key in place here, which is how
            // the index goes stale; Realm instead throws when a managed object's primary key is
            // modified.
            Reindex(); // a key was changed in place since the index was built
            return _byKey.TryGetValue(key, out o) ? o : null;
        }

        public void Reindex()
        {
            _byKey = Meta.Pk == null ? null : new Dictionary<object, RealmObject>();
            if (_byKey != null) foreach (var o in Items) if (KeyOf(o) is { } k) _byKey[k] = o;
        }

        public void Insert(RealmObject o) { Items.Add(o); Index(o); }
        public void Replace(RealmObject old, RealmObject o) { Items[IndexOf(old)] = o; Index(o); }
        private void Index(RealmObject o) { if (_byKey != null && KeyOf(o) is { } k) _byKey[k] = o; }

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
            IncludeFields = false, ReferenceHandler = ReferenceHandler.IgnoreCycles,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        public readonly string Path;
        public readonly object Sync = new(); // guards the data; held briefly
        public readonly object Gate = new(); // held for a whole write transaction (re-entrant)
        public int Depth;                    // nested Write calls on the thread holding Gate
        public readonly Dictionary<Type, Table> Tables = new();
        public readonly List<Subscription> Subscriptions = new();
        private readonly ArrayBufferWriter<byte> _buffer = new();
        private Utf8JsonWriter _writer;
        private Realm _owner;
        private ulong _schemaVersion;
        private bool _loaded;
        private Store(string path) { Path = path; }

        public static Store For(string databasePath)
        {
            var path = System.IO.Path.GetFullPath(databasePath);
            lock (Stores) return Stores.TryGetValue(path, out var store) ? store : Stores[path] = new Store(path);
        }

        // The first Realm opened on a path in this process reads the file back.
        public void EnsureLoaded(RealmConfiguration config, Realm realm)
        {
            lock (Sync)
            {
                if (_loaded) return;
                _loaded = true;
                _owner = realm;
                _schemaVersion = config.SchemaVersion;
                Load(realm, config);
            }
        }

        public static void Delete(string databasePath)
        {
            var store = For(databasePath);
            List<Action> notify;
            lock (store.Gate)
            {
                lock (store.Sync) store.Clear(null);
                notify = store.Commit(null, save: false);
                foreach (var file in new[] { store.Path, store.Path + ".tmp" }) if (File.Exists(file)) File.Delete(file);
            }
            notify.ForEach(n => n());
        }

        public Table TableFor(Type type) => Tables.TryGetValue(type, out var table) ? table : Tables[type] = new Table(Meta.For(type));

        public T[] Snapshot<T>()
        {
            lock (Sync) return Tables.TryGetValue(typeof(T), out var t) ? t.Items.Cast<T>().ToArray() : Array.Empty<T>();
        }

        // ----- changes; callers hold Sync -----

        public void Add(Realm realm, RealmObject obj, bool update, HashSet<RealmObject> seen)
        {
            if (!seen.Add(obj)) return;
            if (obj._realm != null && obj._realm.Store != this) throw new InvalidOperationException("The object is already managed by a different Realm.");
            var table = TableFor(obj.GetType());
            var meta = table.Meta;
            var key = table.KeyOf(obj);
            var stored = key != null ? table.Find(key) : table.IndexOf(obj) >= 0 ? obj : null;
            if (stored == null)
            {
                var moveToRow = meta.Helper != null && obj._row == null;
                if (moveToRow) obj._row = key == null ? new() : new() { [meta.Pk.Name] = key };
                Attach(obj, realm);
                if (moveToRow) meta.Helper.CopyToRealm(obj, update, false); // woven: backing fields -> new row
                table.Insert(obj);
            }
            else if (!ReferenceEquals(stored, obj))
            {
                if (!update && !obj.IsManaged)
                    throw new InvalidOperationException($"An object of type '{meta.Type.Name}' with primary key '{key}' already exists. Pass update: true to overwrite it.");
                if (meta.Helper == null) meta.CopyValues(obj, stored); // plain: the old instance gets the new values too
                var shareRow = meta.Helper != null && obj._row == null;
                if (shareRow) obj._row = stored._row;                  // woven: both instances share the row
                Attach(obj, realm);
                if (shareRow) meta.Helper.CopyToRealm(obj, true, false);
                if (meta.Helper != null) table.Replace(stored, obj);   // plain: the stored instance stays, so every holder of it sees the values
            }
            if (meta.HasLinks)
                foreach (var p in meta.Props.Where(p => p.IsLink))
                    foreach (var child in p.Links(obj)) Add(realm, child, update, seen);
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

        // Removes every object of the type, or of every type when type is null.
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

        // Removed objects drop out of the lists and links of the remaining ones.
        private void StripLinks(HashSet<RealmObject> gone)
        {
            foreach (var table in Tables.Values.Where(t => t.Meta.HasLinks))
            foreach (var o in table.Items)
            foreach (var p in table.Meta.Props.Where(p => p.IsLink))
                if (p.GetList(o) is { } list)
                    for (var i = list.Count - 1; i >= 0; i--) if (list[i] is RealmObject r && gone.Contains(r)) list.RemoveAt(i);
        }

        private static void Attach(RealmObject o, Realm realm) { o._realm = realm; o._removed = false; }

        // ----- commit: snapshot, diff, save, collect notifications -----

        // Returns the notifications, to be run once the caller has released its locks.
        public List<Action> Commit(Realm realm, bool save)
        {
            var notify = new List<Action>();
            lock (Sync)
            {
                // Unmanaged objects put in a stored object's list are added, as Realm does.
                var orphans = Tables.Values.Where(t => t.Meta.HasLinks).ToList()
                    .SelectMany(t => t.Items.SelectMany(o => t.Meta.Props.Where(p => p.IsLink).SelectMany(p => p.Links(o))))
                    .Where(c => !c.IsManaged).ToList();
                var seen = new HashSet<RealmObject>(ReferenceEqualityComparer.Instance);
                // In this stub an unmanaged object put in a stored object's list only becomes
                // managed at commit; in Realm it becomes managed as soon as it is added to a
                // managed list.
                orphans.ForEach(child => Add(realm ?? _owner, child, true, seen));

                var changed = false;
                foreach (var table in Tables.Values.ToList())
                {
                    table.Reindex();
                    var snapshot = TakeSnapshot(table);
                    var changes = Diff(table.Snapshot, snapshot);
                    table.Snapshot = snapshot;
                    if (changes == null) continue;
                    changed = true;
                    foreach (var s in Subscriptions.Where(s => s.Type == table.Meta.Type)) notify.Add(() => s.Deliver(changes));
                }
                if (changed && save) Save();
            }
            return notify;
        }

        private List<(object Key, string Json)> TakeSnapshot(Table table) =>
            table.Items.Select(o => (table.KeyOf(o) ?? o, Serialize(o, table.Meta))).ToList();

        private static ChangeSet Diff(List<(object Key, string Json)> before, List<(object Key, string Json)> after)
        {
            Dictionary<object, int> oldIndex = new(), newIndex = new();
            for (var i = 0; i < before.Count; i++) oldIndex.TryAdd(before[i].Key, i);
            for (var j = 0; j < after.Count; j++) newIndex.TryAdd(after[j].Key, j);
            List<int> deleted = new(), inserted = new(), modified = new(), newModified = new();
            for (var i = 0; i < before.Count; i++)
            {
                if (!newIndex.TryGetValue(before[i].Key, out var j)) deleted.Add(i);
                else if (before[i].Json != after[j].Json) { modified.Add(i); newModified.Add(j); }
            }
            for (var j = 0; j < after.Count; j++) if (!oldIndex.ContainsKey(after[j].Key)) inserted.Add(j);
            return deleted.Count + inserted.Count + modified.Count == 0 ? null
                : new ChangeSet(inserted.ToArray(), deleted.ToArray(), modified.ToArray(), newModified.ToArray());
        }

        // ----- JSON file: {"schemaVersion": n, "tables": {"Type, Assembly": [ {prop: value}, ... ]}} -----

        private string Serialize(RealmObject o, Meta meta)
        {
            _buffer.ResetWrittenCount();
            if (_writer == null) _writer = new Utf8JsonWriter(_buffer); else _writer.Reset(_buffer);
            var w = _writer;
            w.WriteStartObject();
            foreach (var p in meta.Props)
            {
                w.WritePropertyName(p.Name);
                if (!p.IsList) { WriteValue(w, p.Get(o), p.Info.PropertyType); continue; }
                w.WriteStartArray();
                foreach (var item in (IEnumerable)p.GetList(o) ?? Array.Empty<object>())
                    if (p.IsLink) WriteLink(w, item as RealmObject); else WriteValue(w, item, p.Type);
                w.WriteEndArray();
            }
            w.WriteEndObject();
            w.Flush();
            return Encoding.UTF8.GetString(_buffer.WrittenSpan);
        }

        // Common types are written directly (the same text JsonSerializer writes), the rest through it.
        private static void WriteValue(Utf8JsonWriter w, object value, Type type)
        {
            if (value == null) w.WriteNullValue();
            else if (value is string s) w.WriteStringValue(s);
            else if (value is long l) w.WriteNumberValue(l);
            else if (value is bool b) w.WriteBooleanValue(b);
            else if (value is DateTimeOffset d) w.WriteStringValue(d);
            else if (value is Guid g) w.WriteStringValue(g);
            else JsonSerializer.Serialize(w, value, type, Json);
        }

        // A link is written as {"pk": key}, or {"idx": position} for a type without a key.
        private void WriteLink(Utf8JsonWriter w, RealmObject r)
        {
            Table t = null;
            var i = -1;
            if (r == null || r._removed || !Tables.TryGetValue(r.GetType(), out t) || (t.Meta.Pk == null && (i = t.IndexOf(r)) < 0)) return;
            w.WriteStartObject();
            if (t.Meta.Pk == null) w.WriteNumber("idx", i);
            else { w.WritePropertyName("pk"); WriteValue(w, t.KeyOf(r), t.Meta.Pk.Info.PropertyType); }
            w.WriteEndObject();
        }

        private static RealmObject ReadLink(Table target, JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object) return null;
            if (e.TryGetProperty("pk", out var pk) && target.Meta.Pk != null) return target.Find(pk.Deserialize(target.Meta.Pk.Info.PropertyType, Json));
            return e.TryGetProperty("idx", out var idx) && idx.TryGetInt32(out var i) && i >= 0 && i < target.Items.Count ? target.Items[i] : null;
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
            // A file that does not parse is treated as empty here, whereas Realm throws when it
            // opens a file that is not a valid Realm file.
            try { doc = JsonDocument.Parse(File.ReadAllBytes(Path)); }
            catch (JsonException) { return; } // unreadable: start empty; the next write replaces it
            using (doc)
            {
                var root = doc.RootElement;
                var version = root.TryGetProperty("schemaVersion", out var v) && v.TryGetUInt64(out var n) ? n : 0;
                // If the version differs and ShouldDeleteIfMigrationNeeded is false, the data
                // loads as it stands with no migration step, whereas Realm runs a migration when
                // the schema version rises.
                if (version != config.SchemaVersion && config.ShouldDeleteIfMigrationNeeded) { File.Delete(Path); return; }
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
                        if (table.Meta.Helper != null) o._row = new();
                        Attach(o, realm); // managed first, so woven setters write the row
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
                                // The stored shape no longer fits the model: the property keeps its default.
                            }
                        }
                        table.Items.Add(o);
                    }
                }
                foreach (var table in Tables.Values) table.Reindex();
                foreach (var (owner, p, value) in links)
                {
                    var target = TableFor(p.Type);
                    if (p.GetList(owner) is not { } list || value.ValueKind != JsonValueKind.Array) continue;
                    list.Clear();
                    foreach (var item in value.EnumerateArray()) if (ReadLink(target, item) is { } linked) list.Add(linked);
                }
            }
            foreach (var table in Tables.Values) table.Snapshot = TakeSnapshot(table);
        }

        private static Type ResolveType(string name)
        {
            try { if (Type.GetType(name, throwOnError: false) is { } type) return type; }
            catch (Exception ex) when (ex is FileLoadException or BadImageFormatException or ArgumentException) { }
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name.Split(',')[0].Trim(), false)).FirstOrDefault(t => t != null);
        }
    }
}
