/*
 * Holds settings as named values in one dictionary and converts each value to the requested type
 * on read. It also writes or reads the whole tree as JSON. GetBundle nests bundles under keys, and
 * Save and Load share one set of serializer settings. Load checks every $type name in the file
 * with IsAllowedTypeName before deserializing, and throws if any name fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Generators.Configuration
{
    [DataContract]
    public class Bundle
    {
        public void SetValue<T>(string key, T value)
        {
            _objects[key] = value;
        }

        /// <summary>
        /// Returns defaultValue when the key is absent or conversion fails; failures are logged,
        /// not thrown. A value read back from JSON may come with another numeric type than the one
        /// stored, such as a long where an int was set, which is why the value is converted rather
        /// than cast.
        /// </summary>
        public T GetValue<T>(string key, T defaultValue)
        {
            object o;
            if (_objects.TryGetValue(key, out o))
            {
                try
                {
                    // Enums are converted through their underlying type. A stored long 3 read as
                    // DacRange becomes int 3, which is defined, so Minus10Plus10 is returned. An
                    // undefined number is logged and falls through to the general conversion.
                    if (typeof (T).IsEnum)
                    {
                        var ut = Enum.GetUnderlyingType(typeof(T));
                        var v = Convert.ChangeType(o, ut);
                        if (Enum.IsDefined(typeof (T), v))
                            return (T) v;
                        else
                            ApplicationLog.Warning("Bundle: unpacking enum failed: " + v + " is not defined in " +
                                                   typeof (T).Name);
                    }
                    if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(Nullable<>))
                    {
                        var ut = Nullable.GetUnderlyingType(typeof(T));
                        var v = Convert.ChangeType(o, ut);
                        return (T) v;
                    }
                    return (T)Convert.ChangeType(o, typeof(T));
                }
                catch (Exception e)
                {
                    ApplicationLog.Warning("Bundle: unpacking object failed: (" + typeof(T).Name + ")" + o.GetType(), e);
                }
            }
            
            return defaultValue;
        }
        
        /// <summary>
        /// With DataContract on the class, only DataMember members are serialized, so this private
        /// dictionary is what Save writes and Load fills.
        /// </summary>
        [DataMember]
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        
        /// <summary>
        /// Creates an empty bundle when the key is absent or its value can't be read as a Bundle.
        /// The result is stored back so that changes made to the returned object are saved with
        /// this bundle.
        /// </summary>
        public Bundle GetBundle(string key)
        {
            Bundle res = GetValue(key, new Bundle());
            SetValue(key, res);
            return res;
        }

        static JsonSerializerSettings GetSerializerSettings()
        {
            // TypeNameHandling.All writes $type names, so stored values come back as their own
            // types.
            return new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
                TypeNameHandling = TypeNameHandling.All,
                TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple
            };
        }

        public void Save(string fileName)
        {
            var json_string = JsonConvert.SerializeObject(this, GetSerializerSettings());
            File.WriteAllText(fileName, json_string, Encoding.UTF8);
        }

        public static Bundle Load(string fileName)
        {
            var json_string = File.ReadAllText(fileName, Encoding.UTF8);
            var root = JToken.Parse(json_string) as JContainer;
            if (root != null)
            {
                // Each $type in the tree, nested ones included, is checked before any object is
                // created.
                foreach (var property in root.DescendantsAndSelf().OfType<JProperty>())
                {
                    if (property.Name != "$type")
                        continue;
                    var typeName = property.Value.Type == JTokenType.String ? (string) property.Value : null;
                    if (typeName == null || !IsAllowedTypeName(typeName))
                        throw new JsonSerializationException("Type is not allowed in bundle: " + property.Value);
                }
            }
            return JsonConvert.DeserializeObject<Bundle>(json_string, GetSerializerSettings());
        }

        private static bool IsAllowedTypeName(string typeName)
        {
            // Resolves only against assemblies already loaded, matched by simple name. With
            // throwOnError false, an unknown name gives null and is rejected.
            var type = Type.GetType(typeName,
                name => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name),
                null, false);
            return type != null && IsAllowedType(type);
        }

        /// <summary>
        /// Allows the types of this assembly and of GeneratorsLib and a fixed set of core library
        /// types, checking array elements and generic arguments recursively.
        /// </summary>
        private static bool IsAllowedType(Type type)
        {
            if (type.IsArray)
                return IsAllowedType(type.GetElementType());
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return IsAllowedType(type.GetGenericTypeDefinition()) &&
                       type.GetGenericArguments().All(t => IsAllowedType(t));
            if (type.Assembly == typeof(Bundle).Assembly || type.Assembly == typeof(GeneratorsLib.IGenerator).Assembly)
                return true;
            // Nullable<int> reaches this line as its definition Nullable<> through the generic
            // branch above. Dictionary<string, object> passes by its namespace, plus string and
            // object.
            return type.Assembly == typeof(object).Assembly &&
                   (type.IsPrimitive || type.IsEnum || type == typeof(object) || type == typeof(string) ||
                    type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan) ||
                    type == typeof(Guid) || type == typeof(Nullable<>) ||
                    type.Namespace == "System.Collections.Generic");
        }

    }
}
