/*
 * Carries a change addressed by a slash-separated path together with one or more values. Each
 * value is stored as bytes from HeaderLZ4MessagePackDataSerializer plus its type name and assembly
 * name, so the receiver can rebuild its runtime type. The constructor serializes eagerly;
 * ReadValues deserializes once and caches the array. Type lookup first checks a small table
 * mapping old type names to current types, then falls back to Type.GetType. GetChangeType reads
 * the path's prefix and GetGuidFromMessagePath its second segment.
 */
using Entities.Abstractions.Helper;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Persistence.Serializer;
using MessagePack;
using Serilog;
using System;
using System.Collections.Generic;

namespace Entities.Connection
{
    [MessagePackObject()]
    public class SerializedPropertyChange
    {
        /// <summary>
        /// Path prefixes; GetChangeType tests four of them with StartsWith.
        /// </summary>
        public const string MULTIPLE_PROPERTIES_PREFIX = "MultiplePropertiesPrefix";
        public const string ENTITY_COMPONENT_PROPERTY_PREFIX = "EntityComponentProperty";
        public const string CLIP_PROPERTY_PREFIX = "TakeProperty";
        public const string BASECLIP_PREFIX = "BaseClip";
        public const string CLIP_GROUP_PROPERTY_PREFIX = "ClipGroupProperty";
        public const string CLIP_GROUP_PREFIX = "ClipGroup";

        public const string ACTION_PROPERTY_PREFIX = "ActionProperty";
        public static char PathSeparatorChar { get => Convert.ToChar(PATH_SEPERATOR); }
        public const string ENTITY_COMPONENT_METHOD_PREFIX = "EntityComponentMethod";
        public const string ENTITY_PREFIX = "Entity";
        public const string ACTION_PREFIX = "Action";
        public const string CLIPACTION_PREFIX = "ClipAction";
        public const string PATH_SEPERATOR = "/";
        public const string EXPOSEDEVENTLIST_METHOD_ADD = "#Add";
        public const string EXPOSEDEVENTLIST_METHOD_REMOVEAT = "#RemoveAt";
        public const string EXPOSEDEVENTLIST_METHOD_MOVE = "#Move";
        public const string EXPOSEDEVENTLIST_METHOD_INSERTAT = "#InsertAt";


        /// <summary>
        /// Cache filled by the first ReadValues call; ignored by serialization, so a freshly
        /// deserialized instance decodes its values anew.
        /// </summary>
        [IgnoreMember]
        private object[] deserializedObjects;
        [IgnoreMember]
        private readonly ILogger _logger;

        [Key("MessageID")]
        public Guid messageID { get; set; }

        [Key("path")]
        public string path { get; set; }

        [Key("serializedProperties")]
        public List<byte[]> serializedProperties { get; set; } = new List<byte[]>();
        /// <summary>
        /// types and assemblyNames run parallel to serializedProperties: entry i describes value i.
        /// </summary>
        [Key("types")]
        private List<string> types = new List<string>();
        [Key("assemblyNames")]
        private List<string> assemblyNames = new List<string>();

        [IgnoreMember]
        private IDataSerializer serializer = new HeaderLZ4MessagePackDataSerializer();

        /// <summary>
        /// Built on first use in GetTypeAndCheckRenamed and keyed by the string hash code of an old
        /// full type name.
        /// </summary>
        private static Dictionary<int, Type> _renamedTypesMap;


        public SerializedPropertyChange()
        {
            _logger = Logger.GetLogger<SerializedPropertyChange>();
        }

        public SerializedPropertyChange(string path, object value, Guid messageId = default(Guid)) :
            this(path, new object[] { value }, messageId)
        {

        }

        public SerializedPropertyChange(string path, object[] objects, Guid messageId = default(Guid)) : this()
        {
            this.path = path;
            this.messageID = messageId;

            // A null array logs a warning and leaves the lists empty, so ReadValues returns an
            // empty array. A null element instead stores null bytes with type object.
            if (objects == null)
            {
                this._logger.Warning(path + " object is null");
            }
            else
            {
                foreach (var value in objects)
                {
                    byte[] objectBytes = value == null ? null : serializer.Serialize(value);
                    serializedProperties.Add(objectBytes);
                    Type type = value == null ? typeof(object) : value.GetType();
                    // Type.ToString gives the full name, such as System.Int32, which
                    // GetTypeAndCheckRenamed later joins with the assembly name.
                    types.Add(type.ToString());
                    assemblyNames.Add(type.Assembly.ToString());
                }
            }
        }

        private static Type GetTypeAndCheckRenamed(string serializedTypeName, string assemblyTypeName)
        {
            if (_renamedTypesMap == null)
            {
                _renamedTypesMap = new Dictionary<int, Type>();

                _renamedTypesMap.Add("Entities.Helper.AnimationRange".GetHashCode(), typeof(TimeRange));
                _renamedTypesMap.Add("EntitiesUserFunctions.Commands.Enums.EntityVisibilityState".GetHashCode(), typeof(EntityVisibilityState));
            }

            // Renamed types take precedence over Type.GetType; the lookup compares hash codes of
            // the names, not the strings themselves.
            if (_renamedTypesMap.TryGetValue(serializedTypeName.GetHashCode(), out Type renamedType))
            {
                return renamedType;
            }

            // Builds the form "TypeName, AssemblyName"; Type.GetType returns null when no such
            // type is found.
            return Type.GetType(serializedTypeName + ", " + assemblyTypeName);
        }

        public object[] ReadValues()
        {
            if (deserializedObjects == null)
            {
                deserializedObjects = new object[serializedProperties.Count];

                for (int index = 0; index < deserializedObjects.Length; index++)
                {
                    byte[] objBytes = serializedProperties[index];
                    string typeString = types[index];
                    string assemblyTypeString = assemblyNames[index];

                    Type objType = GetTypeAndCheckRenamed(typeString, assemblyTypeString);
                    object result = null;

                    // Null bytes with a resolvable type give a null slot; an unresolvable type
                    // throws whatever the bytes are.
                    if (objBytes != null && objType != null)
                    {
                        result = serializer.Deserialize(objType, objBytes);
                    }
                    else if (objType == null)
                    {
                        throw new InvalidOperationException("A type " + typeString + " in assembly " + assemblyTypeString + " is not found!");
                    }

                    deserializedObjects[index] = result;
                }
            }
            return deserializedObjects;
        }

        public PropertyChangeObjectType GetChangeType()
        {
            // Anything unmatched returns None, including paths that start with ClipGroup or Entity
            // only; a null path throws.
            if (path.StartsWith(ENTITY_COMPONENT_PROPERTY_PREFIX))
            {
                return PropertyChangeObjectType.EntityComponentProperty;
            }
            else if (path.StartsWith(ACTION_PROPERTY_PREFIX))
            {
                return PropertyChangeObjectType.ActionProperty;
            }
            else if (path.StartsWith(CLIP_PROPERTY_PREFIX))
            {
                return PropertyChangeObjectType.TakeProperty;
            }
            else if (path.StartsWith(CLIP_GROUP_PROPERTY_PREFIX))
            {
                return PropertyChangeObjectType.ClipGroup;
            }

            return PropertyChangeObjectType.None;
        }


        /// <summary>
        /// Returns the text between the first and second separators parsed as a Guid; for example,
        /// "Entity/&lt;guid&gt;/name" yields the guid. A path with fewer than two separators gives
        /// a negative Substring length and throws, as does a segment that is not a Guid.
        /// </summary>
        public static Guid GetGuidFromMessagePath(string path)
        {
            int firstSeparator = path.IndexOf(PathSeparatorChar);
            int secondSeparator = path.IndexOf(PathSeparatorChar, firstSeparator + 1);
            string guidString = path.Substring(firstSeparator + 1, secondSeparator - (firstSeparator + 1));

            return new Guid(guidString);
        }
        /// <summary>
        /// Joins segments with "/"; for example, BuildPath("Entity", id, "name") gives
        /// "Entity/id/name", whose second segment GetGuidFromMessagePath reads.
        /// </summary>
        public static string BuildPath(params string[] segments)
        {
            return String.Join(SerializedPropertyChange.PATH_SEPERATOR, segments);
        }
    }
}
