/*
 * Serializes an object graph into a single gzip-compressed binary blob by walking instance fields
 * through reflection, and rebuilds the graph from that blob. Write runs a Writer over the graph,
 * which gives each reference object an id in the order it is first visited and records every type
 * it meets in a table; the blob then holds a magic string, a schema fingerprint, the
 * assembly-qualified type names, the object count and the encoded body. Read decodes that header
 * and resolves the names, then recomputes the fingerprint from the current field layout and
 * rejects a mismatch before a Reader rebuilds objects in the same visiting order. FieldsOf and
 * Resolve share lock-guarded static caches, so both directions see one field order per type.
 */
using System.Collections;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
namespace NorroRia.Utilities;

/// <summary>
/// オブジェクトの木を二進へ書き、読み戻す。<b>フィールドを列挙して戻す</b>ので、クラスに
/// <c>[DataContract]</c> を付けて回る必要がない。
/// <para>デリゲートは書かず、その場所を <see cref="Written.Skipped"/> に残す。</para>
/// <para>読むには <see cref="Written.Schema"/>（どんな形かの指印）の照合を通す。</para>
/// </summary>
public static class ObjectGraphFile
{
    /// <summary>
    /// Exactly eight ASCII bytes, which is what Read pulls with ReadBytes(8) before comparing.
    /// </summary>
    private const string Magic = "ATOBJ1\0\0";
    /// <summary>
    /// Every reference-typed slot in the body begins with one of these tags. TagRef is followed by
    /// an earlier object id, TagNew and TagBoxed by a type-table index and the contents; null and
    /// skipped delegates both use TagNull.
    /// </summary>
    private const byte TagNull = 0;
    private const byte TagRef = 1;
    private const byte TagNew = 2;
    private const byte TagBoxed = 3;

    /// <summary>
    /// DeclaredOnly makes each class in the hierarchy report only its own fields, private ones
    /// included; FieldsOf climbs the base types to gather the inherited ones.
    /// </summary>
    private static readonly BindingFlags Decl =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Both caches are static, shared by all threads, and read or written only while holding a lock
    /// on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo[]> s_fields = new();
    private static readonly Dictionary<string, Type> s_resolved = new();

    // 基底から順
    public static FieldInfo[] FieldsOf(Type t)
    {
        // The result lists the most-base class first, and each class's fields in ordinal name
        // order. For `class B : A` with A declaring z and B declaring a, the result is z then a.
        // Writer and Reader both iterate this array, so it is the wire order. NonSerialized,
        // delegate-typed and pointer fields are left out.
        lock (s_fields)
        {
            if (s_fields.TryGetValue(t, out var cached)) return cached;
            // GetFields(Decl) は継承した分を返さないので、登った先で拾う。
            var chain = new List<Type>();
            // The climb stops at object and ValueType, so fields of those roots never join the
            // list.
            for (var c = t; c is not null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
                chain.Add(c);
            chain.Reverse();
            var all = new List<FieldInfo>();
            foreach (var c in chain)
                all.AddRange(c.GetFields(Decl)
                    .Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !f.FieldType.IsPointer)
                    .OrderBy(f => f.Name, StringComparer.Ordinal));
            // The first computed array for a type is cached and returned on every later call.
            return s_fields[t] = all.ToArray();
        }
    }

    /// <summary>
    /// Objects is the number of ids given out. Skipped holds the paths where delegates were
    /// replaced by null. Big lists the array and list paths whose encoded size reached the
    /// threshold, largest first. Types is the type table in index order.
    /// </summary>
    public sealed record Written(
        byte[] Bytes,
        string Schema,
        int Objects,
        IReadOnlyList<string> Skipped,
        IReadOnlyList<(string Path, long Bytes)> Big,
        IReadOnlyList<Type> Types);

    /// <summary>
    /// Type.GetTypeCode reports Object for nint and nuint, and neither Primitive nor ElementSize
    /// has a case for that.
    /// </summary>
    private static bool IsPrimitiveLike(Type t) => t.IsPrimitive && t != typeof(nint) && t != typeof(nuint);

    private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
    private static bool IsDictionary(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>);
    private static bool IsHashSet(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(HashSet<>);

    /// <summary>
    /// These are the types whose field layout feeds the fingerprint. Strings, arrays and the three
    /// supported collection kinds are encoded by their shape, not by their fields.
    /// </summary>
    private static bool HasFields(Type t)
        => !t.IsArray && t != typeof(string) && !IsList(t) && !IsDictionary(t) && !IsHashSet(t);

    /// <summary>
    /// Builds names without assembly versions, so the fingerprint follows layout, not assembly
    /// identity. For example, List&lt;int[]&gt; becomes
    /// "System.Collections.Generic.List`1&lt;System.Int32[]&gt;".
    /// </summary>
    private static string Plain(Type t)
        => t.IsArray ? Plain(t.GetElementType()!) + "[]"
        : t.IsGenericType ? t.GetGenericTypeDefinition().FullName
            + "<" + string.Join(",", t.GetGenericArguments().Select(Plain)) + ">"
        : t.FullName ?? t.Name;

    /// <summary>型ごとのフィールドの並びから作る指印 — どんな形の二進が読めるかの印。</summary>
    public static string SchemaOf(IEnumerable<Type> types)
    {
        // Distinct removes repeated types, so each field contributes exactly one line.
        var lines = new List<string>();
        foreach (var t in types.Distinct())
            foreach (var f in FieldsOf(t)) lines.Add($"{Plain(t)}|{f.Name}|{Plain(f.FieldType)}");
        // Sorting makes the fingerprint independent of the order in which the types were met
        // during writing.
        lines.Sort(StringComparer.Ordinal);
        // Keeps the first 16 hex characters of the SHA-256 digest (64 bits), in lowercase.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines)))).Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>書く。フィールドは型ごとに <see cref="FieldsOf"/> の順。</summary>
    public static Written Write(object root, int bigBytes = 16 * 1024)
    {
        // The root's runtime type serves as its declared type.
        var ctx = new Writer(bigBytes);
        ctx.Value(root, root.GetType(), "root");
        var body = ctx.Body.ToArray();
        // Structs walked inline never receive an index while the body is written. Appending them
        // here puts them in the header so Read can fingerprint the same set. Indices already used
        // in the body do not change.
        foreach (var t in ctx.SchemaTypes) ctx.TypeIndex(t);
        var schema = SchemaOf(ctx.Types.Where(HasFields));
        using var ms = new MemoryStream();
        // The gzip stream must be disposed at the end of this block so its trailer is flushed
        // before ms.ToArray. leaveOpen keeps ms usable afterwards.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
        using (var w = new BinaryWriter(gz, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(Encoding.ASCII.GetBytes(Magic));
            // BinaryWriter prefixes strings with a 7-bit-encoded length, and
            // BinaryReader.ReadString reads it back.
            w.Write(schema);
            w.Write(ctx.Types.Count);
            foreach (var t in ctx.Types) w.Write(t.AssemblyQualifiedName ?? throw new InvalidOperationException($"型の名前が無い（{t}）"));
            w.Write(ctx.Objects);
            // The explicit length lets Read fetch the whole body with one call and detect
            // truncation.
            w.Write(body.Length);
            w.Write(body);
        }
        return new Written(ms.ToArray(), schema, ctx.Objects, ctx.Skipped, ctx.Big.OrderByDescending(b => b.Item2).ToList(), ctx.Types);
    }

    /// <summary>読む。指印の合わないものは <see cref="InvalidDataException"/>。</summary>
    /// <param name="stream">中身（gzip で包んだ 1 本）。</param>
    /// <param name="schema">書いてあった指印。</param>
    public static T Read<T>(Stream stream, out string schema) where T : class
    {
        // leaveOpen leaves the caller's stream open after decompression.
        using var gz = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
        using var r = new BinaryReader(gz, Encoding.UTF8, leaveOpen: true);
        var magic = Encoding.ASCII.GetString(r.ReadBytes(8));
        if (magic != Magic) throw new InvalidDataException($"ATOBJ1 でない（{magic.TrimEnd('\0')}）");
        schema = r.ReadString();
        var nTypes = r.ReadInt32();
        var types = new Type[nTypes];
        // Type indices in the body are positions in this array, in the order Writer.TypeIndex
        // assigned them.
        for (int i = 0; i < nTypes; i++) types[i] = Resolve(r.ReadString());
        var objects = r.ReadInt32();
        var bodyLen = r.ReadInt32();
        var body = r.ReadBytes(bodyLen);
        // ReadBytes は尽きると短くなって返すので、短いまま使わない。
        if (body.Length != bodyLen) throw new InvalidDataException($"中身が短い（{body.Length}/{bodyLen} バイト）");
        // 書いてあったものの指印と、今いる側のそれを合わせる。
        var now = SchemaOf(types.Where(HasFields));
        if (now != schema) throw new InvalidDataException($"構造の指紋が違う（ファイル {schema}・いま {now}）：型が変わった古いファイル");
        // The object count sizes the Reader's id table in advance.
        var ctx = new Reader(body, types, objects);
        return (T)(ctx.Value(typeof(T)) ?? throw new InvalidDataException("根が null"));
    }

    private static Type Resolve(string aqn)
    {
        // The lock covers both the cache lookup and the resolution, so concurrent reads resolve
        // each name once.
        lock (s_resolved)
        {
            if (s_resolved.TryGetValue(aqn, out var cached)) return cached;
            var t = Type.GetType(aqn, throwOnError: false);
            if (t is null)
            {
                // For a generic name such as "System.Collections.Generic.List`1[[Foo, Asm, ...]]",
                // the first comma falls inside the brackets. The cut name then matches no
                // assembly, so the lookup falls through to the resolver that matches assemblies by
                // simple name only.
                var comma = aqn.IndexOf(',');
                var full = comma > 0 ? aqn.Substring(0, comma) : aqn;
                t = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(full, false))
                    .FirstOrDefault(x => x is not null)
                    // 総称の引数の型のアセンブリも、読み込み済みのものから名前で探す。
                    ?? Type.GetType(aqn, n => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == n.Name), null, false);
            }
            // Only successful lookups are cached; a missing type throws and is tried again next
            // time.
            return s_resolved[aqn] = t ?? throw new InvalidDataException("型が見つからない：" + aqn);
        }
    }

    // 既定の比べ方は 0。名前を書けない比べ方を既定として書くと読み戻しで引き方が変わるので、書かない。
    private static byte ComparerKind(object comparer, Type t, string path) => comparer switch
    {
        _ when comparer == StringComparer.Ordinal => 1,
        _ when comparer == StringComparer.OrdinalIgnoreCase => 2,
        _ when comparer == typeof(EqualityComparer<>).MakeGenericType(t).GetProperty("Default")!.GetValue(null) => 0,
        _ => throw new NotSupportedException($"{path}: 比べ方 {comparer.GetType()} は書けない"),
    };

    /// <summary>
    /// Kind 0, or any unknown byte, gives null, which tells Reader to use the collection's
    /// parameterless constructor.
    /// </summary>
    private static object? ComparerOf(byte kind) => kind switch
    {
        1 => StringComparer.Ordinal,
        2 => StringComparer.OrdinalIgnoreCase,
        _ => null,
    };

    /// <summary>
    /// Bytes per element for Buffer.BlockCopy; an int[3] occupies 12 bytes.
    /// </summary>
    private static int ElementSize(Type t)
        => t == typeof(bool) || t == typeof(byte) || t == typeof(sbyte) ? 1
         : t == typeof(short) || t == typeof(ushort) || t == typeof(char) ? 2
         : t == typeof(int) || t == typeof(uint) || t == typeof(float) ? 4
         : t == typeof(long) || t == typeof(ulong) || t == typeof(double) ? 8
         : throw new NotSupportedException($"配列の要素 {t}");

    /// <summary>
    /// Holds the state of one Write call and encodes into Body while recording ids, types, skipped
    /// paths and large collections.
    /// </summary>
    private sealed class Writer
    {
        public readonly MemoryStream Body = new();
        private readonly BinaryWriter _w;
        /// <summary>
        /// Reference equality gives two distinct but equal instances separate ids, while one shared
        /// instance is written once and then as TagRef.
        /// </summary>
        private readonly Dictionary<object, int> _ids = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// This is the next id to assign, so after writing it equals the number of objects.
        /// </summary>
        public int Objects;
        public readonly List<Type> Types = [];
        private readonly Dictionary<Type, int> _typeIndex = [];
        /// <summary>
        /// Struct and class types whose fields were walked; Write gives them table indices for the
        /// fingerprint.
        /// </summary>
        public readonly HashSet<Type> SchemaTypes = [];
        public readonly List<string> Skipped = [];
        public readonly List<(string, long)> Big = [];
        private readonly int _bigBytes;

        public Writer(int bigBytes)
        {
            // leaveOpen keeps Body alive; Body.Position is read to measure how many bytes each
            // collection took.
            _w = new BinaryWriter(Body, Encoding.UTF8, leaveOpen: true);
            _bigBytes = bigBytes;
        }

        /// <summary>
        /// Indices follow first-seen order, and a type already present keeps its index.
        /// </summary>
        public int TypeIndex(Type t)
        {
            if (_typeIndex.TryGetValue(t, out var i)) return i;
            _typeIndex[t] = Types.Count;
            Types.Add(t);
            return Types.Count - 1;
        }

        /// <summary>
        /// The declared slot type decides the encoding. Value-typed slots are written inline with
        /// no tag, reference-typed slots get a tag, and a boxed int in an object field becomes
        /// TagBoxed.
        /// </summary>
        public void Value(object? v, Type declared, string path)
        {
            if (declared.IsValueType) { Struct(v, declared, path); return; }
            Ref(v, declared, path);
        }

        private void Struct(object? v, Type t, string path)
        {
            if (IsPrimitiveLike(t)) { Primitive(v, t); return; }
            // An enum is written as its underlying integer, so it costs the same bytes as that
            // integer.
            if (t.IsEnum) { Primitive(Convert.ChangeType(v, Enum.GetUnderlyingType(t)), Enum.GetUnderlyingType(t)); return; }
            if (Nullable.GetUnderlyingType(t) is { } u)
            {
                // Nullable slots carry a flag byte, 0 for null and 1 followed by the inline value.
                if (v is null) { _w.Write((byte)0); return; }
                _w.Write((byte)1); Struct(v, u, path); return;
            }
            // These framework structs are refused by name rather than having their private fields
            // walked.
            if (t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid)) throw new NotSupportedException($"{path}: {t} は書けない");
            // Other structs are written field by field inline, with no tag and no id.
            SchemaTypes.Add(t);
            foreach (var f in FieldsOf(t)) Value(f.GetValue(v), f.FieldType, path + "." + f.Name);
        }

        /// <summary>
        /// Fixed-size writes per type code; Reader.Primitive reads them back in the same order.
        /// </summary>
        private void Primitive(object? v, Type t)
        {
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: _w.Write((bool)v!); break;
                case TypeCode.Byte: _w.Write((byte)v!); break;
                case TypeCode.SByte: _w.Write((sbyte)v!); break;
                case TypeCode.Int16: _w.Write((short)v!); break;
                case TypeCode.UInt16: _w.Write((ushort)v!); break;
                case TypeCode.Int32: _w.Write((int)v!); break;
                case TypeCode.UInt32: _w.Write((uint)v!); break;
                case TypeCode.Int64: _w.Write((long)v!); break;
                case TypeCode.UInt64: _w.Write((ulong)v!); break;
                case TypeCode.Single: _w.Write((float)v!); break;
                case TypeCode.Double: _w.Write((double)v!); break;
                case TypeCode.Char: _w.Write((char)v!); break;
                default: throw new NotSupportedException($"数値でない {t}");
            }
        }

        private void Ref(object? v, Type declared, string path)
        {
            if (v is null) { _w.Write(TagNull); return; }
            // デリゲートは書かず、場所だけ残す。
            if (v is Delegate) { _w.Write(TagNull); Skipped.Add(path); return; }
            var actual = v.GetType();
            // A boxed value gets no id, so every reference to it is written out in full and read
            // back as a separate box.
            if (actual.IsValueType) { _w.Write(TagBoxed); _w.Write(TypeIndex(actual)); Struct(v, actual, path); return; }
            // An instance that already has an id is written as its id only, which keeps shared
            // references shared on read.
            if (_ids.TryGetValue(v, out var id)) { _w.Write(TagRef); _w.Write(id); return; }
            _ids[v] = Objects++; // 中身を書きに降りる前に付ける。参照共有と循環を守る。
            _w.Write(TagNew); _w.Write(TypeIndex(actual));
            // The start is taken after the tag and type index, so Big measures contents only.
            var start = Body.Position;
            // A string returns here, which keeps strings out of Big.
            if (actual == typeof(string)) { _w.Write((string)v); return; }
            if (actual.IsArray)
            {
                var a = (Array)v;
                if (a.Rank != 1) throw new NotSupportedException(path + ": 多次元配列");
                var et = actual.GetElementType()!;
                _w.Write(a.Length);
                // Primitive arrays are copied as raw memory in one block, so an int[1000] takes
                // 4000 bytes after the length. Any other element type is written element by
                // element through Value.
                if (IsPrimitiveLike(et)) { var buf = new byte[a.Length * ElementSize(et)]; Buffer.BlockCopy(a, 0, buf, 0, buf.Length); _w.Write(buf); }
                else for (int i = 0; i < a.Length; i++) Value(a.GetValue(i), et, path + "[]");
            }
            else if (IsList(actual))
            {
                var et = actual.GetGenericArguments()[0];
                var l = (IList)v;
                _w.Write(l.Count);
                foreach (var x in l) Value(x, et, path + "[]");
            }
            else if (IsDictionary(actual))
            {
                var args = actual.GetGenericArguments();
                var d = (IDictionary)v;
                // The comparer kind precedes the count; a comparer outside the three known kinds
                // throws.
                _w.Write(ComparerKind(actual.GetProperty("Comparer")!.GetValue(v)!, args[0], path));
                _w.Write(d.Count);
                // Each key is written before its value, and Reader reads them in the same order.
                foreach (DictionaryEntry e in d) { Value(e.Key, args[0], path + ".key"); Value(e.Value, args[1], path + "[]"); }
            }
            else if (IsHashSet(actual))
            {
                var et = actual.GetGenericArguments()[0];
                // HashSet<T> は非総称の ICollection を持たないので、数は Count から読む。
                var n = (int)actual.GetProperty("Count")!.GetValue(v)!;
                _w.Write(ComparerKind(actual.GetProperty("Comparer")!.GetValue(v)!, et, path));
                _w.Write(n);
                // Elements are written in the set's enumeration order.
                foreach (var x in (IEnumerable)v) Value(x, et, path + "[]");
            }
            else
            {
                var ns = actual.Namespace;
                // Other framework types have no defined encoding. Plain object is let through; it
                // has no fields, so only its tag and type are written.
                if (ns is not null && ns.StartsWith("System", StringComparison.Ordinal) && actual != typeof(object))
                    throw new NotSupportedException($"{path}: {actual} は書き方を決めていない");
                SchemaTypes.Add(actual);
                foreach (var f in FieldsOf(actual)) Value(f.GetValue(v), f.FieldType, path + "." + f.Name);
            }
            // The measured length includes nested objects written for the first time beneath this
            // collection.
            var len = Body.Position - start;
            if (len >= _bigBytes && (actual.IsArray || IsList(actual))) Big.Add((path, len));
        }
    }

    /// <summary>
    /// Mirrors Writer over a fully loaded body, consuming bytes in exactly the order Writer
    /// produced them.
    /// </summary>
    private sealed class Reader(byte[] body, Type[] types, int objects)
    {
        private readonly BinaryReader _r = new(new MemoryStream(body, writable: false), Encoding.UTF8);
        private readonly Type[] _types = types;
        /// <summary>
        /// Filled by id. Ids are taken in the same order as Writer's Objects++, so every TagRef
        /// points back to a filled slot.
        /// </summary>
        private readonly object?[] _objects = new object?[objects];
        private int _next;

        public object? Value(Type declared)
            => declared.IsValueType ? Struct(declared) : Ref(declared);

        private object? Struct(Type t)
        {
            if (IsPrimitiveLike(t)) return Primitive(t);
            if (t.IsEnum) return Enum.ToObject(t, Primitive(Enum.GetUnderlyingType(t))!);
            // A zero flag byte gives null; any other value reads the inline struct.
            if (Nullable.GetUnderlyingType(t) is { } u) return _r.ReadByte() == 0 ? null : Struct(u);
            // No constructor or field initializer runs. Every field FieldsOf lists is then set
            // from the stream, and excluded fields stay at their default.
            var o = RuntimeHelpers.GetUninitializedObject(t);
            foreach (var f in FieldsOf(t)) f.SetValue(o, Value(f.FieldType));
            return o;
        }

        private object? Primitive(Type t) => Type.GetTypeCode(t) switch
        {
            TypeCode.Boolean => _r.ReadBoolean(),
            TypeCode.Byte => _r.ReadByte(),
            TypeCode.SByte => _r.ReadSByte(),
            TypeCode.Int16 => _r.ReadInt16(),
            TypeCode.UInt16 => _r.ReadUInt16(),
            TypeCode.Int32 => _r.ReadInt32(),
            TypeCode.UInt32 => _r.ReadUInt32(),
            TypeCode.Int64 => _r.ReadInt64(),
            TypeCode.UInt64 => _r.ReadUInt64(),
            TypeCode.Single => _r.ReadSingle(),
            TypeCode.Double => _r.ReadDouble(),
            TypeCode.Char => _r.ReadChar(),
            _ => throw new NotSupportedException($"数値でない {t}"),
        };

        private object? Ref(Type declared)
        {
            var tag = _r.ReadByte();
            if (tag == TagNull) return null;
            // An id whose slot is still empty throws.
            if (tag == TagRef) return _objects[_r.ReadInt32()] ?? throw new InvalidDataException("参照の先がまだ無い");
            var actual = _types[_r.ReadInt32()];
            // The stored runtime type must fit the slot before anything is built, so a mismatched
            // table fails here.
            if (!declared.IsAssignableFrom(actual)) throw new InvalidDataException($"型が合わない（{actual}・置き場は {declared}）");
            // A boxed value takes no id, which matches Writer, where TagBoxed returns before
            // Objects++.
            if (tag == TagBoxed) return Struct(actual);
            if (tag != TagNew) throw new InvalidDataException($"札が変（{tag}）");
            // The id is reserved before the contents are read, and the object is stored under it
            // before its children, so cycles back to it resolve.
            var id = _next++;
            if (actual == typeof(string)) { var s = _r.ReadString(); _objects[id] = s; return s; }
            if (actual.IsArray)
            {
                var et = actual.GetElementType()!;
                var len = _r.ReadInt32();
                var arr = Array.CreateInstance(et, len);
                _objects[id] = arr;
                if (IsPrimitiveLike(et)) { var buf = _r.ReadBytes(len * ElementSize(et)); Buffer.BlockCopy(buf, 0, arr, 0, buf.Length); }
                else for (int i = 0; i < len; i++) arr.SetValue(Value(et), i);
                return arr;
            }
            if (IsList(actual))
            {
                var et = actual.GetGenericArguments()[0];
                var n = _r.ReadInt32();
                var l = (IList)Activator.CreateInstance(actual)!;
                _objects[id] = l;
                for (int i = 0; i < n; i++) l.Add(Value(et));
                return l;
            }
            if (IsDictionary(actual))
            {
                var args = actual.GetGenericArguments();
                var comparer = ComparerOf(_r.ReadByte());
                var n = _r.ReadInt32();
                // The comparer goes to the constructor overload that takes an IEqualityComparer.
                var d = (IDictionary)(comparer is null ? Activator.CreateInstance(actual)! : Activator.CreateInstance(actual, comparer)!);
                _objects[id] = d;
                // The key is read before the value. IDictionary.Add throws if two keys compare
                // equal under the restored comparer.
                for (int i = 0; i < n; i++) { var k = Value(args[0]); d.Add(k!, Value(args[1])); }
                return d;
            }
            if (IsHashSet(actual))
            {
                var et = actual.GetGenericArguments()[0];
                var comparer = ComparerOf(_r.ReadByte());
                var n = _r.ReadInt32();
                var set = comparer is null ? Activator.CreateInstance(actual)! : Activator.CreateInstance(actual, comparer)!;
                _objects[id] = set;
                var add = actual.GetMethod("Add")!;
                // HashSet<T>.Add is called through reflection because the set has no non-generic
                // add interface. An element the set already holds is ignored.
                for (int i = 0; i < n; i++) add.Invoke(set, [Value(et)]);
                return set;
            }
            // 書く側がフィールドを辿らない型は、読む側でも作らない。
            if (typeof(Delegate).IsAssignableFrom(actual)
                || (actual.Namespace is { } ns && ns.StartsWith("System", StringComparison.Ordinal) && actual != typeof(object)))
                throw new InvalidDataException($"{actual} は読み方を決めていない");
            // Registered before its fields are read, like the collections above, so
            // self-references resolve.
            var obj = RuntimeHelpers.GetUninitializedObject(actual);
            _objects[id] = obj;
            foreach (var f in FieldsOf(actual)) f.SetValue(obj, Value(f.FieldType));
            return obj;
        }
    }
}
