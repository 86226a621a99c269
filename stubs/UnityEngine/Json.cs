// Stand-in for the Unity engine's JsonUtility, with Unity's field rules: public and
// [SerializeField] fields only (no properties, no dictionaries), enums as numbers, nested
// serializable classes and lists never null after a read; engine objects by name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Serializes through Newtonsoft with a contract resolver that exposes only the fields Unity
    /// would keep and a converter for engine objects. Every read ends with a pass that fills null
    /// arrays, lists and serializable classes, recursing up to ten levels deep.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Converters = { new EngineObjectConverter() },
        };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_settings);

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var obj = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, obj);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            JsonConvert.PopulateObject(json, objectToOverwrite, s_settings);
            FillNulls(objectToOverwrite, 0);
        }

        static void FillNulls(object obj, int depth)
        {
            if (obj == null || depth > 10) return;
            foreach (var f in UnityContractResolver.Fields(obj.GetType()))
            {
                var v = f.GetValue(obj);
                var t = f.FieldType;
                if (v == null && t != typeof(string) && !typeof(Object).IsAssignableFrom(t))
                {
                    if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                    else if (typeof(IList).IsAssignableFrom(t) || t.IsDefined(typeof(SerializableAttribute), false)) v = Activator.CreateInstance(t, true);
                    if (v != null) f.SetValue(obj, v);
                }
                if (v != null && t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !(v is IList) && t != typeof(string)) FillNulls(v, depth + 1);
                if (v is IList list) foreach (var item in list) if (item != null && !(item is Object) && item.GetType().IsClass && !(item is string)) FillNulls(item, depth + 1);
            }
        }

        class UnityContractResolver : DefaultContractResolver
        {
            internal static IEnumerable<FieldInfo> Fields(Type type)
            {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                    list.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly
                            && !(typeof(IDictionary).IsAssignableFrom(f.FieldType)) && !typeof(Delegate).IsAssignableFrom(f.FieldType)));
                return list;
            }
            protected override List<MemberInfo> GetSerializableMembers(Type objectType) => Fields(objectType).Cast<MemberInfo>().ToList();
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                p.Required = Required.Default; // Newtonsoft's [JsonRequired] means nothing to Unity
                return p;
            }
            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType.IsPrimitive || objectType == typeof(string) || objectType.IsEnum || typeof(IList).IsAssignableFrom(objectType) || typeof(Object).IsAssignableFrom(objectType))
                    return base.CreateContract(objectType);
                return CreateObjectContract(objectType);
            }
        }

        /// <summary>
        /// Engine objects (sprites, textures) are written by name and read back as a registered or
        /// blank object; a ScriptableObject is read inline, as its asset would be.
        /// </summary>
        class EngineObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                if (value == null) { writer.WriteNull(); return; }
                // Writes only the name, unlike Unity, which writes an instanceID for an engine
                // object reference.
                new JObject { ["name"] = ((Object)value).name }.WriteTo(writer);
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                if (token.Type != JTokenType.Object) return null;
                if (typeof(ScriptableObject).IsAssignableFrom(objectType))
                {
                    var so = ScriptableObject.CreateInstance(objectType);
                    FromJsonOverwrite(token.ToString(), so);
                    return so;
                }
                string name = (string)token["name"];
                var found = name == null ? null : Resources.Load(name, objectType);
                if (found != null) return found;
                if (objectType.GetConstructor(Type.EmptyTypes) == null || objectType.IsAbstract || typeof(Component).IsAssignableFrom(objectType)) return null;
                var blank = (Object)Activator.CreateInstance(objectType);
                blank.name = name;
                return blank;
            }
        }
    }
}
