/*
 * Provides reflection utilities over fields, properties and methods. They enumerate members of a
 * type, read and write values generically, classify member types, and build a tree of
 * HierarchyMemberInfo nodes for members carrying a given attribute. Lookups made with the default
 * instance, public and non-public flags are cached per type in static dictionaries, each guarded
 * by its own lock. Any other flag combination is computed fresh on every call. The value accessors
 * dispatch on MemberTypes and accept only fields and properties; the copy helpers combine
 * enumeration with these accessors.
 */
using MessagePack;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Entities.Helper
{
    public static class ReflectionHelper
    {
        /* This subsections reflects the default binding flags that one would usually want to use
         * All members are usually private as there is no need right now to access e.g. properties.
         */
        const BindingFlags DEFAULT_BINDING_FLAGS = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /*
        * The vanilla IsPrimitive doesn't count strings as primitives
        * Depending on how they get it, causes problems to be treated as a class.
        */

        public static bool IsCollection(this Type type)
        {
            // Strings implement IEnumerable of char, so they are excluded explicitly. Arrays,
            // lists and dictionaries all count as collections.
            return typeof(IEnumerable).IsAssignableFrom(type) &&
                   !typeof(string).IsAssignableFrom(type);
        }

        public static bool IsPrimitiveType(this Type type)
        {
            // IsValueType makes every struct and enum count as primitive, not only the built-in
            // numeric types. String is added so it is never treated as a class to recurse into.
            return type.IsPrimitive || type.IsValueType || (type == typeof(string));
        }
        /*
         * This subsection does the same reflection actions but adds the ability to cache all the members of a type.
         * Reason is performance, a lot of reflection actions have to be made and caching those lookups saves a lot of time.
         */

        static Dictionary<Type, IEnumerable<MemberInfo>> cachedTypeToMembersDictionary = new Dictionary<Type, IEnumerable<MemberInfo>>();
        /// <summary>
        /// Keyed by the (type, attribute type) pair, because the same type may be filtered by
        /// different attributes.
        /// </summary>
        static Dictionary<(Type, Type), IEnumerable<MemberInfo>> cachedTypeToMembersWithAttributeDictionary = new Dictionary<(Type, Type), IEnumerable<MemberInfo>>();
        static Dictionary<Type, IEnumerable<MemberInfo>> cachedTypeToMethodsDictionary = new Dictionary<Type, IEnumerable<MemberInfo>>();

        //thread safe
        static readonly object cachedTypeToMembersDictionaryLock = new object();
        /// <summary>
        /// Each cache has its own lock object, so a lookup in one cache does not wait on another.
        /// </summary>
        static readonly object cachedTypeToMembersWithAttributeDictionaryLock = new object();
        static readonly object cachedTypeToMethodsDictionaryLock = new object();

        /// <summary>
        /// Properties and fields come first, then methods. The result is a new list on each call,
        /// so adding to it leaves the caches untouched.
        /// </summary>
        public static IEnumerable<MemberInfo> GetAllMembersAndMethods(this Type type, BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            var list = new List<MemberInfo>();
            list.AddRange(GetAllMembers(type, flags));
            list.AddRange(GetAllMethods(type, flags));
            return list;
        }

        public static IEnumerable<MemberInfo> GetAllMethods(this Type type, BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            // Only this exact flag combination is cached. Any other flags bypass the cache and
            // rebuild the list every time.
            if (flags == (BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                //if asked for instance + nonpublic + public, de defaults
                lock (cachedTypeToMethodsDictionaryLock)
                {
                    // The lookup and the Add happen under one lock. Without it, two threads could
                    // both miss and then both add the same key, which Dictionary.Add rejects with
                    // an exception.
                    if (cachedTypeToMethodsDictionary.ContainsKey(type))
                        return cachedTypeToMethodsDictionary[type];

                    var list = new List<MemberInfo>(type.GetMethods(flags));

                    cachedTypeToMethodsDictionary.Add(type, list);
                    // The cached list instance itself is returned, so later callers with the same
                    // type receive the same object.
                    return list;
                }
            }
            else
            {
                return new List<MemberInfo>(type.GetMethods(flags));
            }
        }

        public static IEnumerable<MemberInfo> GetAllMethodsOfAttribute(this Type type, Type attribute, BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            var list = new List<MemberInfo>();
            // The method list underneath may come from the cache, but the filtered result is
            // rebuilt on every call.
            foreach (var member in type.GetAllMethods(flags))
            {
                if (member.IsDefined(attribute, true))
                    list.Add(member);
            }
            return list;
        }

        public static IEnumerable<MemberInfo> GetAllMembers(this Type type, BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            // Static members are never included, because the flags carry Instance but not Static.
            if (flags == (BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                //if asked for instance + nonpublic + public, de defaults
                lock (cachedTypeToMembersDictionaryLock)
                {
                    if (cachedTypeToMembersDictionary.ContainsKey(type))
                        return cachedTypeToMembersDictionary[type];

                    var list = new List<MemberInfo>();
                    // Properties are listed before fields. Later callers, such as
                    // FindMemberOfAttribute, depend on this order when they take the first match.
                    list.AddRange(type.GetProperties(flags));
                    list.AddRange(type.GetFields(flags));

                    cachedTypeToMembersDictionary.Add(type, list);
                    return list;
                }
            }
            else
            {
                // Non-default flags build the same property-then-field list without caching it.
                var list = new List<MemberInfo>();
                list.AddRange(type.GetProperties(flags));
                list.AddRange(type.GetFields(flags));
                return list;
            }
        }

        //gets all members of a type marked with [attribute]
        public static IEnumerable<MemberInfo> GetAllMembersOfAttribute(this Type type, Type attribute, BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            if (flags == (BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                //if asked for instance + nonpublic + public, de defaults
                lock (cachedTypeToMembersWithAttributeDictionaryLock)
                {
                    // Cached per type and attribute pair, so repeated queries for one attribute
                    // cost a single dictionary lookup.
                    if (cachedTypeToMembersWithAttributeDictionary.ContainsKey((type, attribute)))
                        return cachedTypeToMembersWithAttributeDictionary[(type, attribute)];

                    var list = new List<MemberInfo>();
                    // Calls GetAllMembers, which takes the members lock while the attribute lock
                    // is held. The locks are always taken in that order.
                    foreach (var member in type.GetAllMembers(flags))
                    {
                        if (member.IsDefined(attribute, true))
                            list.Add(member);
                    }

                    cachedTypeToMembersWithAttributeDictionary.Add((type, attribute), list);
                    return list;
                }
            }
            else
            {
                var list = new List<MemberInfo>();
                foreach (var member in type.GetAllMembers(flags))
                {
                    if (member.IsDefined(attribute, true))
                        list.Add(member);
                }
                return list;
            }
        }

        /// <summary>
        /// Returns the first field or property, in property-then-field order, whose attribute of
        /// the given type satisfies the predicate, or null if none does. GetCustomAttribute throws
        /// if a member carries more than one attribute of that type.
        /// </summary>
        public static MemberInfo FindMemberOfAttribute<AttributeType>(this Type type, Func<AttributeType, bool> predicate, BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) where AttributeType : Attribute
        {
            foreach (var member in type.GetAllMembers(flags))
            {
                var attribute = member.GetCustomAttribute<AttributeType>(true);
                if (attribute != null)
                {
                    if (predicate(attribute))
                    {
                        return member;
                    }
                }
            }
            return null;
        }

        public static IEnumerable<MemberInfo> GetAllMembersOfType(this Type type, Type memberType, BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            var list = new List<MemberInfo>();
            foreach (var member in type.GetAllMembers(flags))
            {
                // Compares the declared type, not the runtime value. Asking for IEnumerable
                // matches a List<int> field and also a string field.
                if (memberType.IsAssignableFrom(member.GetObjectType()))
                    list.Add(member);
            }
            return list;
        }

        /// <summary>
        /// Attribute-filtered fields and properties come first, then attribute-filtered methods.
        /// Both halves use the same flags, so only the default flags hit the caches.
        /// </summary>
        public static IEnumerable<MemberInfo> GetAllMembersAndMethods(this Type type, Type attribute, BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            var list = new List<MemberInfo>();
            list.AddRange(GetAllMembersOfAttribute(type, attribute, flags));
            list.AddRange(GetAllMethodsOfAttribute(type, attribute, flags));
            return list;
        }

        public static object GetValue(this MemberInfo memberInfo, object instance)
        {
            // Only fields and properties are handled; methods, events and other member kinds throw
            // NotImplementedException.
            switch (memberInfo.MemberType)
            {
                case MemberTypes.Field:   return ((FieldInfo)memberInfo).GetValue(instance);
                case MemberTypes.Property: return ((PropertyInfo)memberInfo).GetValue(instance);
                default: throw new NotImplementedException();
            }
        }

        public static void SetValue(this MemberInfo memberInfo, object instance, object value)
        {
            switch (memberInfo.MemberType)
            {
                // Fields get no type check here; FieldInfo.SetValue performs its own and throws on
                // a mismatch.
                case MemberTypes.Field:  
                    ((FieldInfo)memberInfo).SetValue(instance, value);
                    break;

                case MemberTypes.Property:
                    // A property without a setter is skipped silently, so copying onto a read-only
                    // property leaves it unchanged instead of failing.
                    if(((PropertyInfo)memberInfo).CanWrite)
                    {
                        var memberType = memberInfo.GetObjectType();
                        // For properties the value's runtime type must be assignable to the
                        // declared type, so a boxed value of an unrelated type throws. Null is let
                        // through.
                        if (value != null && !memberType.IsAssignableFrom(value.GetType()))
                        {
                            throw new ArgumentException($"Object type {value.GetType()} differs from {memberType}, cannot SetValue");
                        }
                        ((PropertyInfo)memberInfo).SetValue(instance, value);
                    }
                    break;

                default: throw new NotImplementedException();
            }
        }

        //readonly properties are often meant readonly in a business logic sense or lack a meaningful set/unserialization logic
        //it is therefore safer to ignore those members
        public static bool IsReadOnly(this MemberInfo memberInfo)
        {
            // A field counts as read-only when it is declared readonly. A property counts as
            // read-only when it has no set accessor of any visibility.
            switch (memberInfo.MemberType)
            {
                case MemberTypes.Field:    return ((FieldInfo)memberInfo).IsInitOnly;
                case MemberTypes.Property: return !((PropertyInfo)memberInfo).CanWrite;
                default: throw new NotImplementedException();
            }
        }

        public static bool IsCollection(this MemberInfo memberInfo)
        {
            return IsCollection(memberInfo.GetObjectType());
        }

        /// <summary>
        /// Returns the declared type, so a field declared as object that holds a List still reports
        /// object.
        /// </summary>
        public static Type GetObjectType(this MemberInfo memberInfo)
        {
            switch (memberInfo.MemberType)
            {
                case MemberTypes.Field:    return ((FieldInfo)memberInfo).FieldType;
                case MemberTypes.Property: return ((PropertyInfo)memberInfo).PropertyType;
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Walks an object graph from instance and creates one node per member marked with
        /// attribute, with parent links. A collection member holding an IList gets one
        /// ListMemberInfo child per element; elements are not expanded further. A non-string class
        /// member with a non-null value is recursed into. Every other member, and any member whose
        /// value is null, becomes a node without children.
        /// </summary>
        public static List<HierarchyMemberInfo> GetAllMembersRecursively(object instance, Type attribute, HierarchyMemberInfo parent = null)
        {
            var allMembers = GetAllMembersOfAttribute(instance.GetType(), attribute);
            List<HierarchyMemberInfo> hierarchyMemberInfos = new List<HierarchyMemberInfo>();
            foreach(var member in allMembers)
            {
                HierarchyMemberInfo memberInfo = new InstanceMemberInfo(member, instance) { parent = parent };

                // Collections are tested before custom classes because list types are classes too.
                // Swapping the order would recurse into a List's own members instead of its
                // elements.
                if (memberInfo.IsCollection())
                {
                    var val = memberInfo.GetValue();
                    if (val != null)
                    {
                        // Collections that are not IList, such as a HashSet or a Dictionary,
                        // produce no children, because elements are addressed by index.
                        var collectionInstance = val as IList;
                        for(int i = 0; collectionInstance != null && i < collectionInstance.Count; i++) {
                            // Each element node holds the list object as its instance, so reading
                            // or writing it goes through the list's indexer.
                            var listMemberInfo = new ListMemberInfo(member, collectionInstance, i) { parent = memberInfo };
                            memberInfo.children.Add(listMemberInfo);
                        }
                    }
                }
                else if (memberInfo.IsCustomClass())
                {
                    var val = memberInfo.GetValue();
                    if (val != null)
                    {
                        List<HierarchyMemberInfo> children = GetAllMembersRecursively(val, attribute, memberInfo);
                        memberInfo.children = children;
                    }
                }

                hierarchyMemberInfos.Add(memberInfo);
            }
            return hierarchyMemberInfos;
        }

        public static bool IsClass(this MemberInfo memberInfo)
        {
            switch (memberInfo.MemberType)
            {
                // Type.IsClass is true for string, arrays and delegates as well as ordinary
                // classes; it is false for structs and interfaces.
                case MemberTypes.Field:    return ((FieldInfo)memberInfo).FieldType.IsClass;
                case MemberTypes.Property: return ((PropertyInfo)memberInfo).PropertyType.IsClass;
                default: throw new NotImplementedException();
            }
        }

        public static bool IsClass(this Type typeInfo)
        {
            return typeInfo.IsClass;
        }

        public static bool IsPrimitiveType(this MemberInfo memberInfo)
        {
            return memberInfo.GetObjectType().IsPrimitiveType();
        }

        public static bool IsCustomClass(this MemberInfo memberInfo)
        {
            // Because IsPrimitiveType only excludes value types and string, this reduces to "a
            // class type other than string".
            return memberInfo.IsClass() && !memberInfo.IsPrimitiveType();
        }

        public static bool IsCustomClass(this Type typeInfo)
        {
            return typeInfo.IsClass() && !typeInfo.IsPrimitiveType();
        }

        //gets all messagepack key members and copies the value from one to the other
        public static T CopyMessagePackKeyValues<T>(T source, T destination) where T : class
        {
            // Members come from the static type T, not source's runtime type, so members declared
            // only on a derived class are not copied. Values are copied by reference, and
            // properties without a setter are skipped by SetValue.
            foreach (var member in GetAllMembersOfAttribute(typeof(T), typeof(KeyAttribute)))
            {
                var memberValue = ReflectionHelper.GetValue(member, source);
                ReflectionHelper.SetValue(member, destination, memberValue);
            }
            return destination;
        }

        public static object GetItemAtIndex(object instance, int index)
        {
            // The indexer getter is looked up on each call, whereas ListMemberInfo caches it. The
            // index is passed as a boxed int.
            var type = instance.GetType();
            var getter = type.GetMethod("get_Item");
            return getter.Invoke(instance, new object[] { index });
        }
        public static void SetItemAtIndex(object instance, int index, object value)
        {
            var type = instance.GetType();
            var setter = type.GetMethod("set_Item");
            setter.Invoke(instance, new object[] { index, value });
        }
        
        public static bool HasParameterlessConstructor(this Type type)
        {
            // GetConstructors with no flags returns only public instance constructors, so a
            // non-public parameterless constructor does not count.
            var ctors = type.GetConstructors();
            foreach(var ctor in ctors)
            {
                if (ctor.GetParameters().Length == 0)
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Creates a new T through its public parameterless constructor, then copies each field and
        /// property value by reference. Nested objects are therefore shared between the original
        /// and the copy. Members come from T, not the runtime type. With the default flags the
        /// cached member list is used. Properties without a setter keep whatever the constructor
        /// set.
        /// </summary>
        public static T ShallowCopyClass<T>(T givenClass, BindingFlags flags = DEFAULT_BINDING_FLAGS) where T : class
        {
            var copyEntity = System.Activator.CreateInstance(typeof(T)) as T;

            //logic only deals with Properties and fields
            //trying to copy methods will fail
            var allMembers = GetAllMembers(typeof(T), flags);
            foreach (var member in allMembers)
            {
                //shallow copy
                var entityMemberValue = ReflectionHelper.GetValue(member, givenClass);
                ReflectionHelper.SetValue(member, copyEntity, entityMemberValue);
            }
            return copyEntity;
        }
    }
}
