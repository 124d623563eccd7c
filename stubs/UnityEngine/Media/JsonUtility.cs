// Stand-in for UnityEngine.JsonUtility (Unity engine): public and [SerializeField] fields of plain values, Unity's serialization rules.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                foreach (var f in Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType);
                }
                w.WriteEndObject();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            var obj = Activator.CreateInstance(typeof(T), true);
            // Malformed JSON throws System.Text.Json's JsonException here, where Unity throws an
            // ArgumentException.
            using var doc = JsonDocument.Parse(json);
            foreach (var f in Fields(typeof(T)))
                if (doc.RootElement.TryGetProperty(f.Name, out var value))
                    f.SetValue(obj, ReadValue(value, f.FieldType, f.GetValue(obj)));
            return (T)obj;
        }

        // The app's request and response classes hold plain values only: nested objects and arrays are left out.
        static IEnumerable<FieldInfo> Fields(Type t)
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object); b = b.BaseType) chain.Insert(0, b);
            foreach (var type in chain)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.Attributes & FieldAttributes.NotSerialized) == 0 && (f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        && (f.FieldType.IsPrimitive || f.FieldType.IsEnum || f.FieldType == typeof(string)))
                        yield return f;
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) w.WriteStringValue((string)v ?? "");
            else if (t == typeof(bool)) w.WriteBooleanValue((bool)v);
            else if (t == typeof(float)) w.WriteNumberValue((float)v);
            else if (t == typeof(double)) w.WriteNumberValue((double)v);
            else if (t == typeof(ulong)) w.WriteNumberValue((ulong)v);
            else w.WriteNumberValue(Convert.ToInt64(v));
        }

        static object ReadValue(JsonElement v, Type t, object current)
        {
            if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : current;
            if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True;
            var num = v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
            if (t.IsEnum) return Enum.ToObject(t, (long)num);
            return Convert.ChangeType(t == typeof(float) || t == typeof(double) ? num : Math.Truncate(num), t);
        }
    }
}
