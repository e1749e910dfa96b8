/*
 * Turns entity components, clips, clip groups and actions into trees of exposed-detail nodes by
 * using reflection over their members marked with ExposedPropertyAttribute. GetProperties builds a
 * root node and then walks every exposed member through GetExposedDetails. That walk picks a node
 * type for each member (reference, event list, array, class container or basic value) and fills
 * containers through PopulateExposedEventList and GetListItem. GetProperty instead follows a path
 * of member names and indices, builds only the nodes on that path through
 * GetDirectExposedDetailForMember and GetListItemDirect, and puts the last node under a fresh
 * root. BuildUniquePropertyTargetPath writes a separator-joined string from a prefix tag, the
 * element's guid and a path of the same kind. Every node gets the root detail and its parent
 * container when it is constructed, so the root must exist before any child is built.
 */
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.ClipPlayer;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.ExposedDetails.DetailContainers;
using Entities.ExposedDetails.RootContainers;
using Entities.Helper;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using static Entities.Connection.SerializedPropertyChange;

#pragma warning disable CS0693

namespace Entities.ExposedDetails
{
    /// <summary>
    /// This factory can create details instances for the basic datatypes and for the complex types populate an entity component.
    /// </summary>
    public static class ExposedPropertyFactory
    {
        /// <summary>
        /// Shared logger for the full tree walk. GetExposedDetails and GetListItem log a warning
        /// when they skip a dictionary, and an error when they skip or blank out an unsupported
        /// type, where the path lookup methods throw instead.
        /// </summary>
        public static readonly ILogger _logger = Logger.GetLogger().ForContext(typeof(ExposedPropertyFactory));

        /// <summary>
        /// Builds the full detail tree for a component. The root is created first because every
        /// child node is constructed with a reference to it. Its exposedDetails list is then filled
        /// with one node per supported exposed member of the component, with nested containers
        /// already populated. A null component throws ArgumentNullException before any node is
        /// made.
        /// </summary>
        public static ExposedComponent GetProperties(EntityComponent component, Persistence.World world)
        {
            if (component == null) { throw new ArgumentNullException(nameof(component)); }

            ExposedComponent rootNode = new ExposedComponent(world, component);
            // Top-level members are built with a null parent container, the default of
            // GetExposedDetails, so only nested members point to a container.
            rootNode.exposedDetails = GetExposedDetails(component, rootNode);
            return rootNode;
        }
        /// <summary>
        /// Same two-step build as for a component: the root for the clip comes first, then the
        /// clip's exposed members are walked into the root's detail list. A null clip throws
        /// ArgumentNullException.
        /// </summary>
        public static ExposedClip GetProperties(BaseClip clip, Persistence.World world)
        {
            if (clip == null) { throw new ArgumentNullException(nameof(clip)); }

            ExposedClip rootNode = new ExposedClip(world, clip);
            rootNode.exposedDetails = GetExposedDetails(clip, rootNode);
            return rootNode;
        }
        /// <summary>
        /// Same two-step build for a clip group; a null clip group throws ArgumentNullException.
        /// </summary>
        public static ExposedClipGroup GetProperties(ClipGroup clipGroup, Persistence.World world)
        {
            if (clipGroup == null) { throw new ArgumentNullException(nameof(clipGroup)); }

            ExposedClipGroup rootNode = new ExposedClipGroup(world, clipGroup);
            rootNode.exposedDetails = GetExposedDetails(clipGroup, rootNode);
            return rootNode;
        }

        /// <summary>
        /// Same two-step build for an action; a null action throws ArgumentNullException.
        /// </summary>
        public static ExposedAction GetProperties(BaseAction action, Persistence.World world)
        {
            if (action == null) { throw new ArgumentNullException(nameof(action)); }

            ExposedAction rootNode = new ExposedAction(world, action);
            rootNode.exposedDetails = GetExposedDetails(action, rootNode);
            return rootNode;
        }

        /// <summary>
        /// Will evaluate the given path against the given instance and retrieve the deepest child member's details.
        /// </summary>
        public static DetailType GetProperty<DetailType>(EntityComponent component, Persistence.World world, object[] names) where DetailType : BaseExposedDetail
        {
            // This root exists only for this lookup. After the walk, its detail list holds just
            // the node found at the end of the path, not the full tree. Containers crossed on the
            // way get only the one child on the path added to their nestedDetails.
            ExposedComponent root = new ExposedComponent(world, component);
            // Starts at segment 0 with no parent container. If the first name matches no exposed
            // member, the result is null, and the cast below then yields null instead of throwing.
            var result = GetProperty(component, root, null, 0, names);
            root.exposedDetails = new List<BaseExposedDetail>() { result };
            // A node of a different detail type than DetailType throws InvalidCastException here.
            return (DetailType)result;
        }

        /// <summary>
        /// Will evaluate the given path against the given instance and retrieve the deepest child member's details.
        /// </summary>
        public static DetailType GetProperty<DetailType>(EntityComponent component, Persistence.World world, string names) where DetailType : BaseExposedDetail
        {
            // Split returns a string[], which C# array covariance lets pass as object[]. Index
            // segments therefore reach the lookup as strings such as "[2]" or "2" and are parsed
            // by GetIndexFromDirectPropertyName. The first segment is matched against a member
            // name of the component itself.
            return GetProperty<DetailType>(component, world, names.Split(SerializedPropertyChange.PathSeparatorChar));
        }

        /// <summary>
        /// Clip version of the object[] path lookup: a fresh clip root ends up holding only the
        /// resolved node, and a type mismatch throws InvalidCastException at the cast.
        /// </summary>
        public static DetailType GetProperty<DetailType>(BaseClip clip, Persistence.World world, object[] names) where DetailType : BaseExposedDetail
        {
            ExposedClip root = new ExposedClip(world, clip);
            var result = GetProperty(clip, root, null, 0, names);
            root.exposedDetails = new List<BaseExposedDetail>() { result };
            return (DetailType)result;
        }
        public static DetailType GetProperty<DetailType>(BaseClip clip, Persistence.World world, string names) where DetailType : BaseExposedDetail
        {
            // The path is split on SerializedPropertyChange.PathSeparatorChar, the same character
            // BuildUniquePropertyTargetPath writes between pieces, and then resolved by the
            // object[] overload.
            return GetProperty<DetailType>(clip, world, names.Split(SerializedPropertyChange.PathSeparatorChar));
        }

        /// <summary>
        /// Clip group version of the object[] path lookup, with the same root handling and cast as
        /// the component version.
        /// </summary>
        public static DetailType GetProperty<DetailType>(ClipGroup clipGroup, Persistence.World world, object[] names) where DetailType : BaseExposedDetail
        {
            ExposedClipGroup root = new ExposedClipGroup(world, clipGroup);
            var result = GetProperty(clipGroup, root, null, 0, names);
            root.exposedDetails = new List<BaseExposedDetail>() { result };
            return (DetailType)result;
        }
        public static DetailType GetProperty<DetailType>(ClipGroup clipGroup, Persistence.World world, string names) where DetailType : BaseExposedDetail
        {
            // Splits the clip group path on PathSeparatorChar and resolves it through the object[]
            // overload.
            return GetProperty<DetailType>(clipGroup, world, names.Split(SerializedPropertyChange.PathSeparatorChar));
        }

        /// <summary>
        /// Action version of the object[] path lookup, with the same root handling and cast as the
        /// component version.
        /// </summary>
        public static DetailType GetProperty<DetailType>(BaseAction action, Persistence.World world, object[] names) where DetailType : BaseExposedDetail
        {
            ExposedAction root = new ExposedAction(world, action);
            var result = GetProperty(action, root, null, 0, names);
            root.exposedDetails = new List<BaseExposedDetail>() { result };
            return (DetailType)result;
        }
        public static DetailType GetProperty<DetailType>(BaseAction action, Persistence.World world, string names) where DetailType : BaseExposedDetail
        {
            // Splits the action path on PathSeparatorChar and resolves it through the object[]
            // overload.
            return GetProperty<DetailType>(action, world, names.Split(SerializedPropertyChange.PathSeparatorChar));
        }


        /// <summary>
        /// Target path for a component property. It is tagged "EntityComponentProperty" and keyed
        /// by the component's guid, so equal member paths on different components give different
        /// strings.
        /// </summary>
        public static string BuildUniquePropertyTargetPath(EntityComponent entityComponent, params object[] names)
            => BuildUniquePropertyTargetPath(
                elementGuid: entityComponent.guid,
                prefixTag: "EntityComponentProperty",
                names: names);

        /// <summary>
        /// Clips use the "TakeProperty" tag and read their guid through the IClip interface.
        /// </summary>
        public static string BuildUniquePropertyTargetPath(IClip clip, params object[] names)
            => BuildUniquePropertyTargetPath(
                elementGuid: clip.Guid,
                prefixTag: "TakeProperty",
                names: names);

        /// <summary>
        /// Clip groups use the "ClipGroupProperty" tag and their own guid.
        /// </summary>
        public static string BuildUniquePropertyTargetPath(ClipGroup clipGroup, params object[] names)
            => BuildUniquePropertyTargetPath(
                elementGuid: clipGroup.guid,
                prefixTag: "ClipGroupProperty",
                names: names);

        /// <summary>
        /// Actions use the "ActionProperty" tag and their own guid.
        /// </summary>
        public static string BuildUniquePropertyTargetPath(BaseAction action, params object[] names)
            => BuildUniquePropertyTargetPath(
                elementGuid: action.guid,
                prefixTag: "ActionProperty",
                names: names);


        /// <summary>
        /// Joins the prefix tag, the guid and each path element with PathSeparatorChar. Strings are
        /// written as they are, and ints are written as "[n]". For example, names ("points", 2,
        /// "x") give the prefix, the guid, "points", "[2]" and "x", with the separator between each
        /// pair. The guid is written in its default string form. With no names, the result ends in
        /// a separator after the guid.
        /// </summary>
        private static string BuildUniquePropertyTargetPath(Guid elementGuid, string prefixTag, params object[] names)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(prefixTag).Append(PathSeparatorChar);
            stringBuilder.Append(elementGuid).Append(PathSeparatorChar);
            for (int i = 0; i < names.Length; i += 1)
            {
                // An element that is neither a string nor an int writes nothing but still gets its
                // separator, which leaves an empty segment.
                if (names[i] is string name)
                {
                    stringBuilder.Append(name);
                }
                else if (names[i] is int index)
                {
                    stringBuilder.Append('[').Append(index).Append(']');
                }
                // No separator is written after the last element.
                if (i + 1 < names.Length)
                {
                    stringBuilder.Append(PathSeparatorChar);
                }
            }

            return stringBuilder.ToString();
        }


        /// <summary>
        /// Will evaluate the given path against the given instance and retrieve the deepest child member's details.
        /// </summary>
        private static BaseExposedDetail GetProperty(object instance, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, int index, object[] names)
        {
            // Resolves segment names[index] as an exposed member of instance, then recurses on the
            // resulting node until the last segment is reached. A null instance, such as a null
            // class-valued member reached partway along, returns null.
            if (instance != null)
            {
                // Searches public and non-public instance members that carry
                // ExposedPropertyAttribute, the same set the full walk in GetExposedDetails
                // visits.
                var memberList = instance.GetType().GetAllMembersOfAttribute(typeof(ExposedPropertyAttribute), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                object name = names[index];

                foreach (var member in memberList)
                {
                    // The segment is cast to string, so a segment in a member position must be a
                    // string; a boxed int here throws InvalidCastException. The first member with
                    // a matching name wins.
                    if (member.Name == (string)name)
                    {
                        // Only this one member's node is built; its children are not walked.
                        var detail = GetDirectExposedDetailForMember(member, rootDetail, parentDetail);

                        // When more segments remain, the node must be a container. A basic value
                        // or a reference with segments still left throws.
                        if (index + 1 < names.Length)
                        {
                            // Event lists are tested before arrays because an
                            // ExposedEventListContainer also converts to ExposedArrayContainer (it
                            // is passed as one to GetListItemDirect), so the array test would
                            // match it too. This order sends it to the overload that indexes
                            // through IEventList.
                            if (detail is ExposedEventListContainer exposedEventListContaner)
                            {
                                return GetProperty(exposedEventListContaner, rootDetail, index + 1, names);
                            }
                            else if (detail is ExposedClassContainer exposedClassContainer)
                            {
                                // A class container continues with the member's current value as
                                // the next instance and the container as parent, so the next
                                // segment is again a member name.
                                return GetProperty(exposedClassContainer.GetValue(), rootDetail, exposedClassContainer, index + 1, names);
                            }
                            else if (detail is ExposedArrayContainer exposedArrayContainer)
                            {
                                return GetProperty(exposedArrayContainer, rootDetail, index + 1, names);
                            }
                            else { throw new Exception(string.Format("End of the road but path contains more @{0} next name {1}", detail, names[index + 1])); }
                        }
                        else { return detail; }
                    }
                }
            }
            // Reached when instance is null or no exposed member has the segment's name.
            return null;
        }

        /// <summary>
        /// Will evaluate the given path against the given instance and retrieve the deepest child member's details.
        /// </summary>
        private static BaseExposedDetail GetProperty(ExposedEventListContainer instance, BaseExposedRootDetail rootDetail, int index, object[] names)
        {
            // Resolves segment names[index] as a position in an event list. The item at that
            // position is wrapped by GetListItemDirect and added to the container, and its node is
            // then either returned or descended into, depending on its type.
            if (instance != null)
            {
                object instanceValue = instance.GetValue();
                IEventList listInstance = instanceValue as IEventList;
                // The segment may be an int, or a string such as "3" or "[3]".
                int arrayIndex = GetIndexFromDirectPropertyName(names[index]);
                object item = listInstance[arrayIndex];
                var detail = GetListItemDirect(item, arrayIndex, rootDetail, instance);
                // The container lists only this one item, not the other elements of the list,
                // because only the nodes on the path are built.
                instance.nestedDetails.Add(detail);
                if (index + 1 < names.Length)
                {
                    // Same branch order as in the member-name overload: event lists before arrays,
                    // so that each kind of container reaches its own overload.
                    if (detail is ExposedEventListContainer exposedEventListContainer)
                    {
                        return GetProperty(exposedEventListContainer, rootDetail, index + 1, names);
                    }
                    else if (detail is ExposedArrayContainer exposedArrayContainer)
                    {
                        return GetProperty(exposedArrayContainer, rootDetail, index + 1, names);
                    }
                    else if (detail is ExposedClassContainer exposedClassContainer)
                    {
                        return GetProperty(exposedClassContainer.GetValue(), rootDetail, exposedClassContainer, index + 1, names);
                    }
                    else { throw new Exception("End of the road but path contains more."); }
                }
                else { return detail; }
            }
            // Reached only when the container passed in is null.
            return null;
        }

        /// <summary>
        /// Will evaluate the given path against the given instance and retrieve the deepest child member's details.
        /// </summary>
        private static BaseExposedDetail GetProperty(ExposedArrayContainer instance, BaseExposedRootDetail rootDetail, int index, object[] names)
        {
            // Same steps as the event-list overload, except that the element is read with
            // Array.GetValue. That call throws IndexOutOfRangeException for an index outside the
            // array.
            if (instance != null)
            {
                object instanceValue = instance.GetValue();
                Array listInstance = instanceValue as Array;
                int arrayIndex = GetIndexFromDirectPropertyName(names[index]);
                object item = listInstance.GetValue(arrayIndex);
                var detail = GetListItemDirect(item, arrayIndex, rootDetail, instance);
                // Only the element on the path is added under the array container.
                instance.nestedDetails.Add(detail);
                if (index + 1 < names.Length)
                {
                    if (detail is ExposedEventListContainer exposedEventListContainer)
                    {
                        return GetProperty(exposedEventListContainer, rootDetail, index + 1, names);
                    }
                    else if (detail is ExposedArrayContainer exposedArrayContainer)
                    {
                        return GetProperty(exposedArrayContainer, rootDetail, index + 1, names);
                    }
                    else if (detail is ExposedClassContainer exposedClassContainer)
                    {
                        return GetProperty(exposedClassContainer.GetValue(), rootDetail, exposedClassContainer, index + 1, names);
                    }
                    else { throw new Exception("End of the road but path contains more."); }
                }
                else { return detail; }
            }
            // Reached only when the container passed in is null.
            return null;
        }

        /// <summary>
        /// Turns a path segment into a list index. Strings in bracket form drop their first and
        /// last characters before parsing, so "[12]" (length 4) becomes Substring(1, 2) = "12" and
        /// then 12. Other strings, such as "12", are parsed directly. Text that is not a number
        /// throws FormatException from int.Parse. A non-string is unboxed as int, so any other type
        /// throws InvalidCastException.
        /// </summary>
        private static int GetIndexFromDirectPropertyName(object name)
        {
            if (name is string nameString)
            {
                if (nameString.StartsWith("["))
                {
                    return int.Parse(nameString.Substring(1, nameString.Length - 2));
                }
                else
                {
                    return int.Parse(nameString);
                }
            }
            else { return (int)name; }
        }

        /// <summary>
        /// This builds the detail for one member without walking its children, so path lookup
        /// creates only the nodes along the path. Unlike GetExposedDetails, it throws for
        /// dictionaries and unsupported types instead of logging and skipping them. Like the full
        /// walk, it treats a TimeFrameRate member as a basic type, not a class container.
        /// </summary>
        private static BaseExposedDetail GetDirectExposedDetailForMember(MemberInfo member, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail)
        {

            // The three reference types are matched by exact type, and action and component
            // references by assignability. All five are tested before the collection and class
            // tests, so a reference member never becomes a container even if its type would also
            // pass those tests.
            if (member.GetObjectType() == typeof(EntityReference))
            {
                return new ExposedEntityReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
            }
            else if (member.GetObjectType() == typeof(ClipReference))
            {
                return new ExposedClipReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
            }
            else if (member.GetObjectType() == typeof(ClipGroupReference))
            {
                return new ExposedClipGroupReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
            }
            else if (typeof(IActionReference).IsAssignableFrom(member.GetObjectType()))
            {
                return new ExposedActionReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
            }
            else if (typeof(IComponentReference).IsAssignableFrom(member.GetObjectType()))
            {
                return new ExposedComponentReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
            }
            else if (member.IsCollection())
            {
                // Within collections, IEventList is checked before the dictionary and array tests,
                // so a type that is both an event list and a dictionary or array is treated as an
                // event list.
                if (typeof(IEventList).IsAssignableFrom(member.GetObjectType()))
                {
                    // Built with addListeners false, where GetExposedDetails passes true for the
                    // same kind of member.
                    return new ExposedEventListContainer(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true), addListeners: false);
                }
                else if (typeof(IDictionary).IsAssignableFrom(member.GetObjectType()))
                {
                    throw new ArgumentException("Exposed dictionaries are not yet supported.");
                }
                else if (member.GetObjectType().IsArray)
                {
                    return new ExposedArrayContainer(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                }
                else { throw new ArgumentException(string.Format("Unsupported collection type: {0}:{1} ", member, member.GetObjectType())); }
            }
            else if (member.IsCustomClass() && member.GetObjectType() != typeof(TimeFrameRate))
            {
                return new ExposedClassContainer(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
            }
            else if (ExposedBasicType.CalculatePropertyType(member.GetObjectType()) != DetailContainers.ExposedPropertyType.Unknown)
            {
                return new ExposedBasicType(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
            }
            else { throw new ArgumentException(string.Format("Member with name:{0} and type:{1} is not supported by the details framework.", member?.Name, member.GetObjectType())); }
        }

        /// <summary>
        /// Walks every exposed member of instance and returns one node per supported member, in the
        /// order GetAllMembersOfAttribute returns them. Containers are filled right away: class
        /// members by recursing into their current value, and lists and arrays through
        /// PopulateExposedEventList. A null instance gives an empty list. Dictionaries and
        /// unsupported basic members are logged and left out, so the result can be shorter than the
        /// member list.
        /// </summary>
        private static List<BaseExposedDetail> GetExposedDetails(object instance, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail = null)
        {
            List<BaseExposedDetail> result = new List<BaseExposedDetail>();
            if (instance != null)
            {
                var memberList = instance.GetType().GetAllMembersOfAttribute(typeof(ExposedPropertyAttribute), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                foreach (var member in memberList)
                {
                    // The branch order matches GetDirectExposedDetailForMember, so for supported
                    // types the full tree and a path lookup give a member the same node type.
                    if (member.GetObjectType() == typeof(EntityReference))
                    {
                        ExposedEntityReference exposedEntityReference = new ExposedEntityReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                        result.Add(exposedEntityReference);
                    }
                    else if (member.GetObjectType() == typeof(ClipReference))
                    {
                        ExposedClipReference exposedClipReference = new ExposedClipReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                        result.Add(exposedClipReference);
                    }
                    else if (member.GetObjectType() == typeof(ClipGroupReference))
                    {
                        ExposedClipGroupReference exposedClipGroupReference = new ExposedClipGroupReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                        result.Add(exposedClipGroupReference);
                    }
                    else if (typeof(IActionReference).IsAssignableFrom(member.GetObjectType()))
                    {
                        ExposedActionReference exposedActionReference = new ExposedActionReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                        result.Add(exposedActionReference);
                    }
                    else if (typeof(IComponentReference).IsAssignableFrom(member.GetObjectType()))
                    {
                        ExposedComponentReference exposedComponentReference = new ExposedComponentReference(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                        result.Add(exposedComponentReference);
                    }
                    else if (member.IsCollection())
                    {
                        // Collections other than event lists, dictionaries and arrays throw
                        // ArgumentException here, while other unsupported members in this walk are
                        // only logged.
                        if (typeof(IEventList).IsAssignableFrom(member.GetObjectType()))
                        {
                            ExposedEventListContainer exposedEventListContainer = new ExposedEventListContainer(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true), addListeners: true);
                            // The member's current value is read now; a null list leaves the
                            // container with no items.
                            object listValue = member.GetValue(instance);
                            // Overload resolution picks the IEventList version here, because the
                            // argument's static type is ExposedEventListContainer.
                            PopulateExposedEventList(exposedEventListContainer, listValue, rootDetail);
                            result.Add(exposedEventListContainer);
                        }
                        else if (typeof(IDictionary).IsAssignableFrom(member.GetObjectType()))
                        {
                            // A dictionary member gets no node at all; only a warning is logged.
                            _logger.Warning("Exposed dictionaries are not yet supported.");
                        }
                        else if (member.GetObjectType().IsArray)
                        {
                            ExposedArrayContainer exposedArrayContainer = new ExposedArrayContainer(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                            object listValue = member.GetValue(instance);
                            // This call binds to the Array version, which reads elements with
                            // Array.GetValue.
                            PopulateExposedEventList(exposedArrayContainer, listValue, rootDetail);
                            result.Add(exposedArrayContainer);
                        }
                        else { throw new ArgumentException("Unsupported collection type"); }
                    }
                    else if (member.IsCustomClass() && member.GetObjectType() != typeof(TimeFrameRate))
                    {
                        ExposedClassContainer exposedClassContainer = new ExposedClassContainer(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                        // Children are built from the member's current value, with this container
                        // as their parent. A null value gives an empty child list, because
                        // GetExposedDetails returns an empty list for a null instance.
                        exposedClassContainer.nestedDetails.AddRange(GetExposedDetails(member.GetValue(instance), rootDetail, exposedClassContainer));
                        result.Add(exposedClassContainer);
                    }
                    else if (ExposedBasicType.CalculatePropertyType(member.GetObjectType()) != DetailContainers.ExposedPropertyType.Unknown)
                    {
                        ExposedBasicType basicTypeDetail = new ExposedBasicType(memberInfo: member, rootDetail: rootDetail, parentDetail: parentDetail, attribute: member.GetCustomAttribute<ExposedPropertyAttribute>(true));
                        result.Add(basicTypeDetail);
                    }
                    else
                    {
                        // Unsupported members are logged and skipped, while
                        // GetDirectExposedDetailForMember throws for the same case.
                        _logger.Error(string.Format("Member with name:{0} and type:{1} is not supported by the details framework.", member?.Name, member.GetObjectType()));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds the node for one list or array element from the item's runtime type, without
        /// walking the element's children; path lookup uses it so that only the nodes on the path
        /// are created. Every node gets the element's index and the parent's
        /// listItemFriendlyNameMethod. A null element becomes a basic-type node with no value type,
        /// since its type cannot be read. Dictionaries and other unsupported types throw
        /// ArgumentException.
        /// </summary>
        internal static BaseExposedDetail GetListItemDirect(object item, int index, BaseExposedRootDetail rootDetail, ExposedArrayContainer parentDetail)
        {
            if (item == null)
            {
                return new ExposedBasicType(index: index,
                                      valueType: null,
                                      rootDetail: rootDetail,
                                      parentDetail: parentDetail,
                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
            }
            else
            {
                Type itemType = item.GetType();
                // The checks run in the same order as for members: exact reference types, then
                // reference interfaces, then collections, custom classes and basic values.
                if (itemType == typeof(EntityReference))
                {
                    return new ExposedEntityReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (itemType == typeof(ClipReference))
                {
                    return new ExposedClipReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (itemType == typeof(ClipGroupReference))
                {
                    return new ExposedClipGroupReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (typeof(IActionReference).IsAssignableFrom(itemType))
                {
                    return new ExposedActionReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (typeof(IComponentReference).IsAssignableFrom(itemType))
                {
                    return new ExposedComponentReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (itemType.IsCollection())
                {
                    if (typeof(IEventList).IsAssignableFrom(itemType))
                    {
                        // As with members in path lookup, a nested event list is built with
                        // addListeners false.
                        return new ExposedEventListContainer(index: index,
                                                             valueType: itemType,
                                                             rootDetail: rootDetail,
                                                             parentDetail: parentDetail,
                                                             listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod,
                                                             addListeners: false);
                    }
                    else if (typeof(IDictionary).IsAssignableFrom(itemType))
                    {
                        throw new ArgumentException("Exposed dictionaries are not yet supported.");
                    }
                    else if (itemType.IsArray)
                    {
                        return new ExposedArrayContainer(index: index,
                                                         valueType: itemType,
                                                         rootDetail: rootDetail,
                                                         parentDetail: parentDetail,
                                                         listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                    }
                    else { throw new ArgumentException("Unsupported collection type"); }
                }
                else if (itemType.IsCustomClass())
                {
                    return new ExposedClassContainer(index: index,
                                                     valueType: itemType,
                                                     rootDetail: rootDetail,
                                                     parentDetail: parentDetail,
                                                     listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (ExposedBasicType.CalculatePropertyType(itemType) != DetailContainers.ExposedPropertyType.Unknown)
                {
                    return new ExposedBasicType(index: index,
                                                valueType: itemType,
                                                rootDetail: rootDetail,
                                                parentDetail: parentDetail,
                                                listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else { throw new ArgumentException(string.Format("Member with index:{0} and type:{1} is not supported by the details framework.", index, itemType)); }
            }
        }

        /// <summary>
        /// Full-walk version of GetListItemDirect, called once per element by
        /// PopulateExposedEventList. It classifies the element the same way but fills containers
        /// straight away: nested event lists and arrays through PopulateExposedEventList, and class
        /// elements through GetExposedDetails with the new container as parent. Failures are
        /// handled more softly: a dictionary logs a warning and returns null, and an unsupported
        /// type logs an error and returns a basic-type node with no value type.
        /// </summary>
        internal static BaseExposedDetail GetListItem(object item, int index, BaseExposedRootDetail rootDetail, ExposedArrayContainer parentDetail, Func<object, string> listItemFriendlyNameMethod)
        {
            if (item == null)
            {
                // A null element cannot be inspected for its type, so it becomes a basic-type node
                // with a null value type.
                return new ExposedBasicType(index: index,
                                      valueType: null,
                                      rootDetail: rootDetail,
                                      parentDetail: parentDetail,
                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
            }
            else
            {
                Type itemType = item.GetType();
                if (itemType == typeof(EntityReference))
                {
                    return new ExposedEntityReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (itemType == typeof(ClipReference))
                {
                    return new ExposedClipReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (itemType == typeof(ClipGroupReference))
                {
                    return new ExposedClipGroupReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (typeof(IActionReference).IsAssignableFrom(itemType))
                {
                    return new ExposedActionReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (typeof(IComponentReference).IsAssignableFrom(itemType))
                {
                    return new ExposedComponentReference(index: index,
                                                      valueType: itemType,
                                                      rootDetail: rootDetail,
                                                      parentDetail: parentDetail,
                                                      listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else if (itemType.IsCollection())
                {
                    if (typeof(IEventList).IsAssignableFrom(itemType))
                    {
                        ExposedEventListContainer exposedEventListContainer = new ExposedEventListContainer(index: index,
                                                             valueType: itemType,
                                                             rootDetail: rootDetail,
                                                             parentDetail: parentDetail,
                                                             listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                        // The element itself is the nested list value, so the nested container is
                        // filled from it directly.
                        PopulateExposedEventList(exposedEventListContainer, item, rootDetail);
                        return exposedEventListContainer;
                    }
                    else if (typeof(IDictionary).IsAssignableFrom(itemType))
                    {
                        _logger.Warning("Exposed dictionaries are not yet supported.");
                        // PopulateExposedEventList adds this null to the parent's nestedDetails as
                        // it is, so that slot holds no node.
                        return null;
                    }
                    else if (itemType.IsArray)
                    {
                        ExposedArrayContainer exposedArrayContainer = new ExposedArrayContainer(index: index,
                                                         valueType: itemType,
                                                         rootDetail: rootDetail,
                                                         parentDetail: parentDetail,
                                                         listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                        // A nested array is filled from the element itself through the Array
                        // version of PopulateExposedEventList.
                        PopulateExposedEventList(exposedArrayContainer, item, rootDetail);
                        return exposedArrayContainer;
                    }
                    else { throw new ArgumentException("Unsupported collection type"); }
                }
                else if (itemType.IsCustomClass())
                {
                    ExposedClassContainer exposedClassContainer = new ExposedClassContainer(index: index,
                                                     valueType: itemType,
                                                     rootDetail: rootDetail,
                                                     parentDetail: parentDetail,
                                                     listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                    // A class element's exposed members become this container's children, walked
                    // recursively with the container as parent.
                    exposedClassContainer.nestedDetails.AddRange(GetExposedDetails(item, rootDetail, exposedClassContainer));
                    return exposedClassContainer;
                }
                else if (ExposedBasicType.CalculatePropertyType(itemType) != DetailContainers.ExposedPropertyType.Unknown)
                {
                    return new ExposedBasicType(index: index,
                                                valueType: itemType,
                                                rootDetail: rootDetail,
                                                parentDetail: parentDetail,
                                                listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
                else
                {
                    _logger.Error(string.Format("Member with index:{0} and type:{1} is not supported by the details framework.", index, itemType));
                    // This placeholder node keeps the element in the parent's nestedDetails, so
                    // the container still has one entry for each element.
                    return new ExposedBasicType(index: index,
                                                valueType: null,
                                                rootDetail: rootDetail,
                                                parentDetail: parentDetail,
                                                listItemFriendlyNameMethod: parentDetail.listItemFriendlyNameMethod);
                }
            }
        }

        /// <summary>
        /// Adds one node per element, in index order, through GetListItem, so node i is built with
        /// index i. A null list value leaves the container empty.
        /// </summary>
        private static void PopulateExposedEventList(ExposedEventListContainer exposedEventList, object listValue, BaseExposedRootDetail rootDetail)
        {
            if (listValue != null)
            {
                // The value is read as an IEventList through its Count and indexer.
                IEventList list = listValue as IEventList;
                for (int i = 0; i < list.Count; i++)
                {
                    object item = list[i];
                    // The event list container is passed as the ExposedArrayContainer parent that
                    // GetListItem expects.
                    exposedEventList.nestedDetails.Add(GetListItem(item: item, index: i, parentDetail: exposedEventList, listItemFriendlyNameMethod: exposedEventList.listItemFriendlyNameMethod, rootDetail: rootDetail));
                }
            }
        }

        /// <summary>
        /// Array counterpart: reads each element with Array.GetValue up to Length and adds one node
        /// per element at its index. A null value adds nothing.
        /// </summary>
        private static void PopulateExposedEventList(ExposedArrayContainer exposedArrayContainer, object listValue, BaseExposedRootDetail rootDetail)
        {
            if (listValue != null)
            {
                Array list = listValue as Array;
                for (int i = 0; i < list.Length; i++)
                {
                    object item = list.GetValue(i);
                    exposedArrayContainer.nestedDetails.Add(GetListItem(item: item, index: i, parentDetail: exposedArrayContainer, listItemFriendlyNameMethod: exposedArrayContainer.listItemFriendlyNameMethod, rootDetail: rootDetail));
                }
            }
        }
    }
}
