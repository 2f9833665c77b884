// Stand-in for the Unity engine (UnityEngine): JsonUtility through System.Text.Json with Unity's rules (fields only, [Serializable] types, no dictionaries, no null nested objects after reading); only the members the client calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        static readonly JsonSerializerOptions compact = Options(false), pretty = Options(true);

        static JsonSerializerOptions Options(bool indented) => new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            IgnoreReadOnlyFields = true,
            WriteIndented = indented,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            return JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? pretty : compact);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            object o;
            try { o = JsonSerializer.Deserialize(json, type, compact); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            Fill(o, 0);
            return o;
        }

        // Keeps only the fields Unity's serializer would write: public, not [NonSerialized], not a
        // dictionary, an engine object or a class without [Serializable].
        static void FieldsOnly(JsonTypeInfo ti)
        {
            if (ti.Kind != JsonTypeInfoKind.Object) return;
            for (int i = ti.Properties.Count - 1; i >= 0; i--)
            {
                var f = ti.Properties[i].AttributeProvider as FieldInfo;
                if (f == null || !Serialized(f)) ti.Properties.RemoveAt(i);
            }
        }
        static bool Serialized(FieldInfo f)
        {
            // Every non-public field is left out, even one marked [SerializeField], unlike Unity's
            // JsonUtility, which reads and writes private fields that carry [SerializeField].
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || !f.IsPublic || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            return SupportedType(f.FieldType);
        }
        static bool SupportedType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && SupportedType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SupportedType(t.GetGenericArguments()[0]);
            if (t.IsGenericType) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == typeof(Object).Assembly;
        }

        static readonly Dictionary<Type, FieldInfo[]> refFields = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] RefFields(Type t)
        {
            lock (refFields)
            {
                if (refFields.TryGetValue(t, out var r)) return r;
                var l = new List<FieldInfo>();
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (Serialized(f) && !f.FieldType.IsValueType && f.FieldType != typeof(string)) l.Add(f);
                return refFields[t] = l.ToArray();
            }
        }

        // Unity's serializer has no null nested objects or lists: missing ones come back empty.
        static void Fill(object o, int depth)
        {
            if (o == null || depth > 10) return;
            var t = o.GetType();
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return;
            if (o is IList list)
            {
                foreach (var e in list) if (e != null && !e.GetType().IsValueType) Fill(e, depth + 1);
                return;
            }
            foreach (var f in RefFields(t))
            {
                var v = f.GetValue(o);
                if (v == null)
                {
                    var ft = f.FieldType;
                    if (ft.IsArray) v = Array.CreateInstance(ft.GetElementType(), 0);
                    else if (ft.GetConstructor(Type.EmptyTypes) != null) v = Activator.CreateInstance(ft);
                    else continue;
                    f.SetValue(o, v);
                }
                Fill(v, depth + 1);
            }
        }
    }
}
