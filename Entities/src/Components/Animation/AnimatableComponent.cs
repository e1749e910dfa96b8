/*
 * Builds and resolves animation paths. Each path pairs the chain of entities from this component's
 * entity down to a target, a component, and a reflected accessor (plus an optional sub-accessor)
 * for one animatable member. Paths come from builder methods given a component and a member name
 * or curve tag, from enumeration methods that scan members carrying AnimationTargetAttribute and
 * recurse into dynamic lists, and from ResolvePath, which parses dot-separated strings marked with
 * '@', '!', '&', '#' and '='. Resolved strings, failures included as null, are memoized in a
 * concurrent dictionary. Handlers hooked across the hierarchy by InitEntity clear it on renames,
 * component changes and child removal, and Dispose unhooks them.
 */
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.CustomProperties;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Helper.Enums;
using Entities.Reflection;
using MessagePack;
using Serilog;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Extensions;
using JetBrains.Annotations;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Entities.Components.Animation
{
    /// <summary>
    /// MessagePack uses the explicit Key attributes here, so only the two visibility states are
    /// serialized. Caches, locks and the logger are marked IgnoreMember and are rebuilt with each
    /// instance rather than persisted.
    /// </summary>
    [MessagePackObject(false)]
    public class AnimatableComponent : EntityComponent, IDisposable
    {
        [IgnoreMember]
        public readonly object AnimatableAccessLock = new();
        
        /// <summary>
        /// Maps a full path string to its resolved path. A null value records a failed lookup, so
        /// the same bad string returns null without being parsed again. TryAdd keeps the first
        /// entry stored for a key, and the event handlers below clear the whole map.
        /// </summary>
        [IgnoreMember]
        readonly ConcurrentDictionary<string, AnimatablePath> _animatableCacheDictionary = new();

        /// <summary>
        /// Reflected members carrying AnimationTargetAttribute, keyed by component type. It is an
        /// instance field, filled lazily by the two GetPathsForAnimationTargets overloads while
        /// holding _sharedCacheAccessLock.
        /// </summary>
        [IgnoreMember]
        private readonly Dictionary<Type, List<(MemberInfo, AnimationTargetAttribute)>> _memberInfoWithAttributeSharedCache = new();

        /// <summary>
        /// Taken only around filling and pruning _memberInfoWithAttributeSharedCache. Reads of the
        /// cache after the fill happen outside it.
        /// </summary>
        [IgnoreMember]
        private readonly object _sharedCacheAccessLock = new();

        [IgnoreMember]
        readonly ILogger _logger;

        /// <summary>
        /// Uses the bare label until an entity is attached, since entity is null before then.
        /// </summary>
        [IgnoreMember]
        public override string FriendlyName => (entity != null ? entity.name + " Animatable" : "Animatable");

        /// <summary>
        /// The exposed setter is SetEntityVisibilityState rather than the private property setter,
        /// so edits made through the exposed property also reach child entities.
        /// </summary>
        [Key("visibilityState")]
        [ExposedProperty("entityVisibilityState", nameof(SetEntityVisibilityState))]
        [AnimationTarget(curveTag: "entityVisibilityState", true)]
        public EntityVisibilityState entityVisibilityState { get; private set; }

        [IgnoreMember]
        public bool IsVisible { get => entityVisibilityState.IsVisible(); }

        [IgnoreMember]
        public bool IsHidden { get => entityVisibilityState.IsHidden(); }

        /// <summary>
        /// Stores the state, then hands this component's entity to the helper that carries the
        /// visibility change down to its children.
        /// </summary>
        public void SetEntityVisibilityState(EntityVisibilityState state)
        {
            entityVisibilityState = state;
            EntityTypeHelper.PropagateVisibilityChangeToChildren(this.entity);
        }

        /// <summary>
        /// Defaults to FULLBODY for new and deserialized-without-key instances. Unlike entity
        /// visibility, changing it does nothing beyond storing the value.
        /// </summary>
        [Key("humanoidVisibilityState")]
        [ExposedProperty("Humanoid Mesh Visibility", nameof(SetHumanoidMeshVisibilityState))]
        [AnimationTarget(curveTag: "HumanoidMeshVisibilityState", true)]
        public MeshVisibilityState HumanoidMeshVisibilityState { get; private set; } = MeshVisibilityState.FULLBODY;

        public void SetHumanoidMeshVisibilityState(MeshVisibilityState state)
        {
            HumanoidMeshVisibilityState = state;
        }

        /// <summary>
        /// For MessagePack
        /// </summary>
        public AnimatableComponent()
        {
            _logger = Logger.GetLogger<AnimatableComponent>();
        }

        /// <summary>
        /// After the base attaches the entity, reuses the child-added handler with a null sender to
        /// hook rename, child and component events on this entity's hierarchy.
        /// </summary>
        public override void InitEntity(Entity entity)
        {
            base.InitEntity(entity);

            OnChildEntityAdded(null, entity);
        }

        /// <summary>
        /// Builds an uncached property path for any member DeepAccessorFactory can reach by name.
        /// The member need not carry AnimationTargetAttribute; without it preExtrapolateAsDefault
        /// falls back to false.
        /// </summary>
        public AnimatablePath GetPathForPropertyInComponent(EntityComponent component, string propertyName)
        {
            // The accessor is bound to this component instance, so the returned path reads and
            // writes this exact object.
            IDeepAccessor deepAccessor = DeepAccessorFactory.Create(component, propertyName);
            AnimationTargetAttribute animationTargetAttribute = deepAccessor.GetCustomAttribute<AnimationTargetAttribute>();
            // The entity list is walked from this component's entity to the component's own
            // entity. Scale detection ignores inherited ScaleVectorAttribute because false is
            // passed for inherit.
            return new AnimatablePropertyPath
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
                property = deepAccessor,
                isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                preExtrapolateAsDefault = animationTargetAttribute?.preExtrapolateAsDefault ?? false
            };
        }

        /// <summary>
        /// Same as the two-argument overload, then narrows the path to one sub-member of the
        /// property's value, such as one element of a multi-value property.
        /// </summary>
        public AnimatablePath GetPathForPropertyInComponent(EntityComponent component, string property, string subProperty)
        {
            IDeepAccessor deepAccessor = DeepAccessorFactory.Create(component, property);
            AnimationTargetAttribute animationTargetAttribute = deepAccessor.GetCustomAttribute<AnimationTargetAttribute>();
            var path = new AnimatablePropertyPath
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
                property = deepAccessor,
                isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                preExtrapolateAsDefault = animationTargetAttribute?.preExtrapolateAsDefault ?? false
            };
            // The sub-accessor is derived from the property accessor, so subProperty is resolved
            // relative to the property's value rather than the component.
            IDeepAccessor subPropertyDeepAccessor = path.property.GetAccessor(subProperty);
            path.subProperty = subPropertyDeepAccessor;

            return path;
        }

        /// <summary>
        /// Resolves a member by name and requires it to carry AnimationTargetAttribute, since its
        /// flag is read without a null check. A name with exactly one dot, such as "offset.x",
        /// splits into two parts and goes to the sub-target overload, which additionally requires
        /// hasSubTargets.
        /// </summary>
        public AnimatablePath GetPathForAnimationAttributeInComponentByPropertyName(EntityComponent component,
            string propertyName)
        {
            if (propertyName.Contains("."))
            {
                string[] ar = propertyName.Split('.');
                // A name with two or more dots, such as "a.b.c", splits into three or more parts.
                // It is not redirected and reaches DeepAccessorFactory whole.
                if (ar.Length == 2)
                {
                    return GetPathForAnimationAttributeInComponentByPropertyName(component, ar[0], ar[1]);
                }
            }
            IDeepAccessor deepAccessor = DeepAccessorFactory.Create(component, propertyName);
            // An unknown name throws rather than returning null, unlike ResolvePath, which logs
            // and caches null.
            if (deepAccessor == null)
            {
                throw new ArgumentException("Specified AnimationTargetAttribute '" + propertyName +
                                            "' does not exist in given component '" + component.Name + "'.");
            }
            var attribute = deepAccessor.GetCustomAttribute<AnimationTargetAttribute>();
            return new AnimatableAnimationTargetPath
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
                property = deepAccessor,
                attribute = attribute,
                isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                preExtrapolateAsDefault = attribute.preExtrapolateAsDefault
            };
        }

        /// <summary>
        /// Maps names to paths in input order. The first name that fails throws and discards the
        /// paths already built.
        /// </summary>
        public AnimatablePath[] GetPathForAnimationAttributeInComponentByPropertyNames(EntityComponent component,
            string[] propertyNames)
        {
            AnimatablePath[] ar = new AnimatablePath[propertyNames.Length];
            for (int i = 0; i < propertyNames.Length; i++)
            {
                ar[i] = GetPathForAnimationAttributeInComponentByPropertyName(component, propertyNames[i]);
            }

            return ar;
        }

        /// <summary>
        /// Finds the member whose AnimationTargetAttribute.curveTag equals the given tag using
        /// ordinal string equality. Only single-value targets are accepted; a tag whose attribute
        /// has sub targets throws and must go through the three-argument overload.
        /// </summary>
        public AnimatablePath GetPathForAnimationAttributeInComponent(EntityComponent component, string curveTag)
        {
            if (component == null)
            {
                throw new ArgumentException("Component cannot be null.");
            }
            // The entity chain is built before the lookup, so it is computed even when the tag is
            // missing and the method throws.
            var path = new AnimatableAnimationTargetPath
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
            };

            var memberInfo = ReflectionHelper.FindMemberOfAttribute<AnimationTargetAttribute>(component.GetType(),
                (a) => a.curveTag.Equals(curveTag));

            if (memberInfo != null)
            {
                var attribute = memberInfo.GetCustomAttribute<AnimationTargetAttribute>();

                // A target with sub targets must be addressed one sub-member at a time, so this
                // overload refuses it instead of returning a path for the whole value.
                if (attribute.hasSubTargets) throw new ArgumentException("Specified AnimationTargetAttribute has sub targets.");

                // The accessor is recreated from the member's name rather than from memberInfo, so
                // DeepAccessorFactory decides how that name is reached.
                var deepAccessor = DeepAccessorFactory.Create(component, memberInfo.Name);

                path.property = deepAccessor;

                path.attribute = attribute;
                path.isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false);
                path.preExtrapolateAsDefault = attribute.preExtrapolateAsDefault;

                return path;
            }

            throw new ArgumentException("Specified AnimationTargetAttribute '" + curveTag +
                                        "' does not exist in given component '" + component.Name + "'.");
        }

        /// <summary>
        /// Writes the entity part of a path string by emitting "@.", the name and "." for each
        /// entity the enumerable yields. For example, if it yields Arm then Hand, the result is
        /// "@.Arm.@.Hand.". The trailing dot lets a component part such as "!.TypeName" be appended
        /// directly, and ResolvePath consumes each "@" and name pair in the same order.
        /// </summary>
        internal string GetPathForEntity(Entity entity)
        {
            StringBuilder pathBuilder = new StringBuilder();
            foreach(Entity e in new List<Entity>(new EntityFromParentToChildEnumerable(this.entity, entity)))
            {
                pathBuilder.Append("@.");
                pathBuilder.Append(e.name);
                pathBuilder.Append('.');
            }
            return pathBuilder.ToString();
        }

        /// <summary>
        /// Mirror of the one-dot case of the name overload. The member must exist and its
        /// AnimationTargetAttribute must declare sub targets, otherwise ArgumentException is
        /// thrown.
        /// </summary>
        public AnimatablePath GetPathForAnimationAttributeInComponentByPropertyName(EntityComponent component,
            string propertyName, string subProperty)
        {
            IDeepAccessor deepAccessor = DeepAccessorFactory.Create(component, propertyName);

            if (deepAccessor == null)
            {
                throw new ArgumentException("Specified AnimationTargetAttribute '" + propertyName +
                                            "' does not exist in given component '" + component.Name + "'.");
            }
            var attribute = deepAccessor.GetCustomAttribute<AnimationTargetAttribute>();
            // Reading hasSubTargets here also requires the attribute to be present on the member.
            if (!attribute.hasSubTargets) throw new ArgumentException("Specified AnimationTargetAttribute does not have sub targets.");
            return new AnimatableAnimationTargetPath
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
                property = deepAccessor,
                attribute = attribute,
                isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                preExtrapolateAsDefault = attribute.preExtrapolateAsDefault,
                subProperty = deepAccessor.GetAccessor(subProperty)
            };
        }

        /// <summary>
        /// Tag lookup like the two-argument overload, but the rule is reversed: the attribute must
        /// declare sub targets, and subProperty is taken from the resolved property accessor.
        /// </summary>
        public AnimatableAnimationTargetPath GetPathForAnimationAttributeInComponent(EntityComponent component,
            string curveTag, string subProperty)
        {
            var path = new AnimatableAnimationTargetPath
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
            };

            MemberInfo memberInfo = ReflectionHelper.FindMemberOfAttribute<AnimationTargetAttribute>(component.GetType(),
                (a) => a.curveTag.Equals(curveTag));

            if (memberInfo != null)
            {
                var attribute = memberInfo.GetCustomAttribute<AnimationTargetAttribute>();

                if (!attribute.hasSubTargets) throw new ArgumentException("Specified AnimationTargetAttribute does not have sub targets.");

                IDeepAccessor deepAccessor = DeepAccessorFactory.Create(component, memberInfo.Name);

                path.property = deepAccessor;

                path.attribute = attribute;
                path.isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false);
                path.preExtrapolateAsDefault = attribute.preExtrapolateAsDefault;

                IDeepAccessor subPropertyDeepAccessor = path.property.GetAccessor(subProperty);
                path.subProperty = subPropertyDeepAccessor;

                return path;
            }

            throw new ArgumentException("Specified AnimationTargetAttribute '" + curveTag +
                                        "' does not exist in given component '" + component.Name + "'.");
        }

        /// <summary>
        /// Looks up a public property by its exact name through Type.GetProperty, so fields are not
        /// considered here. Unlike the tag overloads, it neither requires nor rejects sub targets;
        /// the given subProperty is always applied.
        /// </summary>
        public AnimatableAnimationTargetPath GetPathForAnimationMemberInComponent(EntityComponent component,
            string memberName, string subProperty)
        {
            var path = new AnimatableAnimationTargetPath
            {
                entities = new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)),
                component = component,
            };

            AnimationTargetAttribute attribute =
                component.GetType().GetProperty(memberName).GetCustomAttribute<AnimationTargetAttribute>();

            // A property without AnimationTargetAttribute ends in the ArgumentException below
            // rather than a plain property path.
            if (attribute != null)
            {
                IDeepAccessor deepAccessor = DeepAccessorFactory.Create(component, memberName);

                path.property = deepAccessor;

                path.attribute = attribute;
                path.isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false);
                path.preExtrapolateAsDefault = attribute.preExtrapolateAsDefault;

                IDeepAccessor subPropertyDeepAccessor = path.property.GetAccessor(subProperty);
                path.subProperty = subPropertyDeepAccessor;

                return path;
            }

            throw new ArgumentException("Specified AnimationTargetAttribute '" + memberName +
                                        "' does not exist in given component '" + component.Name + "'.");
        }

        /// <summary>
        /// Expands a member marked as a dynamic list into paths for every animatable member of
        /// every list element, recursing into nested dynamic lists. Each element is identified by
        /// the value of its propertyID member, and attributeChain carries the (attribute, id) pairs
        /// of the enclosing lists. A null list value yields an empty list. Paths report
        /// parentComponent as their component, but their accessors are bound to the element object.
        /// </summary>
        private List<AnimatableAnimationTargetPath> GetPathsForDynamicAnimationTarget(EntityComponent parentComponent, Entity animatableEntity, object parentObject, MemberInfo memberInfo, DynamicListAnimationTargetAttribute dynamicListAnimationTargetAttribute, IEnumerable<(DynamicListAnimationTargetAttribute, string)> attributeChain)
        {
            List<AnimatableAnimationTargetPath> r = new();

            // GetValue reads the member on parentObject. On the first call that is the component;
            // in recursion it is the enclosing element.
            object instance = memberInfo.GetValue(parentObject);

            // The entity chain is built once per call, on the first non-list member, and shared by
            // every path from this call. Recursive calls build their own.
            List<Entity> e = null;
            
            if (instance != null)
            {
                IEnumerable l = instance as IEnumerable;
                foreach (var i in l)
                {
                    // Null elements are skipped, so they produce no paths and no warning.
                    if (i == null) continue;
                    
                    // GetMember can return several members with the same name; the first one is
                    // used as the id source.
                    MemberInfo[] propertIDMembers = i.GetType().GetMember(dynamicListAnimationTargetAttribute.propertyID);
                    
                    // A missing id member is treated as a declaration error and throws, aborting
                    // the whole enumeration.
                    if (propertIDMembers == null || propertIDMembers.Length == 0)
                    {
                        throw new Exception($"AnimatableComponent.GetPathsForDynamicAnimationTarget a propertyID member cannot be found in '{i}:{i.GetType()}' for '{dynamicListAnimationTargetAttribute.propertyID}'.");
                    }
                    
                    MemberInfo propertyIDMemberInfo = propertIDMembers[0];
                    var dynamicName = propertyIDMemberInfo.GetValue(i);
                    
                    
                    // The id is compared as text elsewhere, so an element whose id is null or
                    // renders as an empty string is unaddressable. It is logged and skipped rather
                    // than failing the scan.
                    if (dynamicName == null || dynamicName.ToString().Length == 0)
                    {
                        _logger.Warning($"AnimatableComponent.GetPathsForDynamicAnimationTarget propertyID is null or empty '{dynamicName ?? "<NULL>"}' and cannot be used in '{i}:{i.GetType()}' for '{dynamicListAnimationTargetAttribute.propertyID}'.");
                        continue;
                    }
                    
                    // A fresh list per element keeps siblings from sharing one chain. For example,
                    // element "left" of outer list A containing element "hand" of inner list B
                    // records the chain [(A,"left"),(B,"hand")], ordered outer to inner.
                    var activeDynamicAttributes = new List<(DynamicListAnimationTargetAttribute, string)>(attributeChain)
                    {
                        (dynamicListAnimationTargetAttribute, dynamicName.ToString())
                    };
                    
                    IEnumerable<MemberInfo> dynamicMemberInfos = i.GetType().GetAllMembersOfAttribute(typeof(AnimationTargetAttribute));
                    
                    foreach (var dynMemberInfo in dynamicMemberInfos)
                    {
                        var animationTargetAttribute = dynMemberInfo.GetCustomAttribute<AnimationTargetAttribute>();

                        // DynamicListAnimationTargetAttribute is itself an
                        // AnimationTargetAttribute, so the list check must come first or nested
                        // lists would be treated as plain values.
                        if (animationTargetAttribute is DynamicListAnimationTargetAttribute { } dynamicList)
                        {
                           
                            // The element becomes the new parent object while parentComponent and
                            // animatableEntity pass through unchanged, so nested paths still point
                            // at the top-level component and entity.
                            var l1 = GetPathsForDynamicAnimationTarget(parentComponent, animatableEntity, i, dynMemberInfo,
                                dynamicList, activeDynamicAttributes);
                            r.AddRange(l1);
                        }
                        else
                        {
                            IDeepAccessor deepAccessor = null;

                            // Only properties and fields can be animated; any other member kind
                            // carrying the attribute throws.
                            if (dynMemberInfo.MemberType == MemberTypes.Property)
                            {
                                deepAccessor = new PropertyDeepAccessor(i, (PropertyInfo) dynMemberInfo);
                            }
                            else if (dynMemberInfo.MemberType == MemberTypes.Field)
                            {
                                deepAccessor = new FieldDeepAccessor(i, (FieldInfo) dynMemberInfo);
                            }
                            else
                            {
                                throw new Exception($"Unsupported MemberType '{dynMemberInfo.MemberType}'");
                            }

                            if (e == null)
                            {
                                e = new List<Entity>(
                                    new EntityFromParentToChildEnumerable(entity, animatableEntity));
                            }
                    
                            // A value with sub targets yields one path per listed sub target, all
                            // sharing the same property accessor and differing only in
                            // subProperty.
                            if (animationTargetAttribute.hasSubTargets)
                            {
                                foreach (string subTargetString in animationTargetAttribute.subTargets)
                                {
                                    // aka multi-value property e.g. using Vector3
                            
                                    var path = new AnimatableDynamicAnimationTargetPath
                                    {
                                        entities = e,
                                        component = parentComponent,
                                        attribute = animationTargetAttribute,
                                        dynamicAttributes = activeDynamicAttributes,
                                        property = deepAccessor,
                                        isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                                        preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault,
                                        subProperty = deepAccessor.GetAccessor(subTargetString)
                                    };
                                    r.Add(path);
                                }
                            }
                            else
                            {
                                var path = new AnimatableDynamicAnimationTargetPath
                                {
                                    entities = e,
                                    component = parentComponent,
                                    attribute = animationTargetAttribute,
                                    dynamicAttributes = activeDynamicAttributes,
                                    property = deepAccessor,
                                    isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                                    preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault
                                };
                                r.Add(path);
                            }
                        }
                        
                    }
                    
                }
            }
            return r;
        }

        public IEnumerable<(MemberInfo, AnimationTargetAttribute)> GetMemberInfosWithAttributes<T>()
        {
            return GetMemberInfosWithAttributes(typeof(T));
        }
        
        /// <summary>
        /// Returns the cached list itself, not a copy, and reads it without taking the lock. A type
        /// that no GetPathsForAnimationTargets call has scanned yet gives an empty sequence,
        /// because this method never fills the cache.
        /// </summary>
        public IEnumerable<(MemberInfo, AnimationTargetAttribute)> GetMemberInfosWithAttributes(Type type)
        {
            if (_memberInfoWithAttributeSharedCache.TryGetValue(type, out var l))
            {
                return l;
            }
            else
            {
                return Enumerable.Empty<(MemberInfo, AnimationTargetAttribute)>();
            }
            
        }

        /// <summary>
        /// Lists every animation-target path for one component. Under the lock, the member list for
        /// the component's type is scanned into the cache if absent. Each cached member then
        /// becomes either a set of dynamic-list paths or one path per sub target, or a single path
        /// when there are none.
        /// </summary>
        public List<AnimatableAnimationTargetPath> GetPathsForAnimationTargets(EntityComponent component)
        {
            List<AnimatableAnimationTargetPath> r = new();
            
            lock (_sharedCacheAccessLock)
            {
                // An empty cached list is dropped and rescanned, so a type with no animation
                // targets is reflected again on every call to this overload.
                if (_memberInfoWithAttributeSharedCache.ContainsKey(component.GetType()) &&
                    _memberInfoWithAttributeSharedCache[component.GetType()].Count == 0)
                {
                    _memberInfoWithAttributeSharedCache.Remove(component.GetType());
                }
                    
                if (!_memberInfoWithAttributeSharedCache.ContainsKey(component.GetType()))
                {
                    List<(MemberInfo, AnimationTargetAttribute)> l = new List<(MemberInfo, AnimationTargetAttribute)>();
                    IEnumerable<MemberInfo> memberInfos = ReflectionHelper.GetAllMembersOfAttribute(component.GetType(), typeof(AnimationTargetAttribute));
                    foreach (var memberInfo in memberInfos)
                    {
                        var attribute = memberInfo.GetCustomAttribute<AnimationTargetAttribute>();
                        l.Add((memberInfo, attribute));
                    }
                    _memberInfoWithAttributeSharedCache.Add(component.GetType(), l);
                }
            }
            
            Entity parentEntity = component.entity;
            List<Entity> parentEntities = null;
            
            // The cache is read again outside the lock. If the type is absent, this returns null
            // rather than an empty list, so callers must handle null.
            if (!_memberInfoWithAttributeSharedCache.ContainsKey(component.GetType()))
            {
                _logger.Error($"AnimatableComponent.GetPathsForAnimationTargets, cache misaligned with {component.GetType()}");
                return null;
            }
            foreach (var (memberInfo, animationTargetAttribute) in _memberInfoWithAttributeSharedCache[component.GetType()])
            {
                if (animationTargetAttribute is DynamicListAnimationTargetAttribute dynamicListAnimationTargetAttribute)
                {
                    // For a top-level list the component is both the reported component and the
                    // object whose member is read, and the chain of dynamic ids starts empty.
                    var l1 = GetPathsForDynamicAnimationTarget(component, parentEntity, component,
                        memberInfo, dynamicListAnimationTargetAttribute, new List<(DynamicListAnimationTargetAttribute, string)>());
                    r.AddRange(l1);
                }
                else
                {
                    IDeepAccessor deepAccessor = null;

                    if (memberInfo.MemberType == MemberTypes.Property)
                    {
                        deepAccessor = new PropertyDeepAccessor(component, (PropertyInfo)memberInfo);
                    }
                    else if (memberInfo.MemberType == MemberTypes.Field)
                    {
                        deepAccessor = new FieldDeepAccessor(component, (FieldInfo)memberInfo);
                    }
                    else
                    {
                        throw new Exception($"Unsupported MemberType '{memberInfo.MemberType}'");
                    }
                    
                    // The entity chain is built lazily, only once a non-list member appears, and
                    // shared by all plain paths of this component.
                    if (parentEntities == null) 
                        parentEntities = new List<Entity>(
                            new EntityFromParentToChildEnumerable(entity, parentEntity));
                    if (animationTargetAttribute.hasSubTargets)
                    {
                        foreach (string subTargetString in animationTargetAttribute.subTargets)
                        {
                            // aka multi-value property e.g. using Vector3
                            
                            var path = new AnimatableAnimationTargetPath
                            {
                                entities = parentEntities,
                                component = component,
                                attribute = animationTargetAttribute,
                                property = deepAccessor,
                                isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                                preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault,
                                subProperty = deepAccessor.GetAccessor(subTargetString)
                            };
                            r.Add(path);
                        }
                    }
                    else
                    {
                        var path = new AnimatableAnimationTargetPath
                        {
                            entities = parentEntities,
                            component = component,
                            attribute = animationTargetAttribute,
                            property = deepAccessor,
                            isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                            preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault
                        };
                        r.Add(path);
                    }
                }
            }
            
            return r;
        }

        /// <summary>
        /// Collects animation-target paths for every component on every entity in this hierarchy.
        /// It fills the member cache for all component types under one lock, then builds paths
        /// outside it. Unlike the per-component overload, it does not rescan types cached with an
        /// empty list.
        /// </summary>
        public List<AnimatableAnimationTargetPath> GetPathsForAnimationTargets()
        {
            List<AnimatableAnimationTargetPath> r = new();

            // The hierarchy is copied to a list once so both passes walk the same entities.
            List<Entity> allEntities = new(new AllEntitiesInHierarchyEnumerable(entity));

            lock (_sharedCacheAccessLock)
            {
                foreach (Entity e in allEntities)
                {
                    foreach (EntityComponent component in e.components)
                    {
                        if (!_memberInfoWithAttributeSharedCache.ContainsKey(component.GetType()))
                        {
                            List<(MemberInfo, AnimationTargetAttribute)> l = new List<(MemberInfo, AnimationTargetAttribute)>();
                            IEnumerable<MemberInfo> memberInfos = ReflectionHelper.GetAllMembersOfAttribute(component.GetType(), typeof(AnimationTargetAttribute));
                            foreach (var memberInfo in memberInfos)
                            {
                                var attribute = memberInfo.GetCustomAttribute<AnimationTargetAttribute>();
                                l.Add((memberInfo, attribute));
                            }
                            _memberInfoWithAttributeSharedCache.Add(component.GetType(), l);
                        }
                    }
                    
                }
            }

            foreach (Entity e in allEntities)
            {
                // The chain from this entity to e is built at most once per entity and shared by
                // the plain paths of all its components.
                List<Entity> parentEntities = null;
                foreach (EntityComponent component in e.components)
                {
                    // A type missing here is logged and skipped, so one bad component does not
                    // drop the paths of the others.
                    if (!_memberInfoWithAttributeSharedCache.ContainsKey(component.GetType()))
                    {
                        _logger.Error($"AnimatableComponent.GetPathsForAnimationTargets, cache misaligned with {component.GetType()}");
                        continue;
                    }
                    foreach (var (memberInfo, animationTargetAttribute) in _memberInfoWithAttributeSharedCache[component.GetType()])
                    {
                        if (animationTargetAttribute is DynamicListAnimationTargetAttribute dynamicListAnimationTargetAttribute)
                        {
                            var l1 = GetPathsForDynamicAnimationTarget(component, e, component,
                                memberInfo, dynamicListAnimationTargetAttribute, new List<(DynamicListAnimationTargetAttribute, string)>());
                            r.AddRange(l1);
                        }
                        else
                        {
                            IDeepAccessor deepAccessor = null;

                            if (memberInfo.MemberType == MemberTypes.Property)
                            {
                                deepAccessor = new PropertyDeepAccessor(component, (PropertyInfo)memberInfo);
                            }
                            else if (memberInfo.MemberType == MemberTypes.Field)
                            {
                                deepAccessor = new FieldDeepAccessor(component, (FieldInfo)memberInfo);
                            }
                            else
                            {
                                throw new Exception($"Unsupported MemberType '{memberInfo.MemberType}'");
                            }
                    
                            if (parentEntities == null) 
                                parentEntities = new List<Entity>(
                                    new EntityFromParentToChildEnumerable(entity, e));
                            if (animationTargetAttribute.hasSubTargets)
                            {
                                foreach (string subTargetString in animationTargetAttribute.subTargets)
                                {
                                    // aka multi-value property e.g. using Vector3
                            
                                    var path = new AnimatableAnimationTargetPath
                                    {
                                        entities = parentEntities,
                                        component = component,
                                        attribute = animationTargetAttribute,
                                        property = deepAccessor,
                                        isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                                        preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault,
                                        subProperty = deepAccessor.GetAccessor(subTargetString)
                                    };
                                    r.Add(path);
                                }
                            }
                            else
                            {
                                var path = new AnimatableAnimationTargetPath
                                {
                                    entities = parentEntities,
                                    component = component,
                                    attribute = animationTargetAttribute,
                                    property = deepAccessor,
                                    isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                                    preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault
                                };
                                r.Add(path);
                            }
                        }
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Parses a dot-separated path relative to this component's entity. The form is zero or
        /// more "@.&lt;child&gt;" pairs, then "!.&lt;ComponentType&gt;", then a target part. The
        /// target is "&amp;.&lt;curveTag&gt;[.&lt;sub&gt;]", "#.&lt;customProperty&gt;", a chain of
        /// "=.&lt;listTag&gt;.+.&lt;id&gt;" steps, or a plain member name with an optional sub
        /// part. Because the split is on '.', names containing dots cannot be addressed. Results,
        /// including null for failures, are cached per exact string.
        /// </summary>
        public AnimatablePath ResolvePath([NotNull] string path)
        {
            if (!string.IsNullOrEmpty(path))
            {
                // A cached failure is stored as null, so this branch returns null for it without
                // logging again.
                if (_animatableCacheDictionary.ContainsKey(path))
                {
                    return _animatableCacheDictionary[path];
                }
                else
                {
                    // Example: "@.Arm.!.LightComponent.&.color.r" splits into seven parts. "@" and
                    // "Arm" select the child Arm, "!" and "LightComponent" select the component,
                    // and "&" hands "color" and "r" to ResolveAnimationTargetPath.
                    string[] pathParts = path.Split('.');
                    int currentIndex = 0;
                    List<Entity> entities = new List<Entity>();

                    // first find entity
                    Entity currentEntity = entity;
                    // Each '@' segment consumes itself and the following name. Only the entities
                    // walked are collected, so the list excludes this component's own entity and
                    // is empty for a component on it.
                    while (pathParts[currentIndex][0] == '@')
                    {
                        Entity lastEntity = currentEntity;
                        currentIndex++;
                        currentEntity = currentEntity.FindImmediateChild(pathParts[currentIndex]);
                        if (currentEntity == null)
                        {
                            // The failure is cached as null, so the same string keeps returning
                            // null until a hierarchy event clears the cache.
                            _logger.Warning($"AnimatableComponent.ResolvePath => cannot find child entity with name '{pathParts[currentIndex]}' in path '{path}' in {lastEntity}:{lastEntity.parent}:{lastEntity.childCount}:{pathParts[currentIndex-1]}");
                            _animatableCacheDictionary.TryAdd(path, null);
                            return null;
                        }

                        entities.Add(currentEntity);
                        currentIndex++;
                    }

                    EntityComponent component = null;
                    // should be component now
                    if (pathParts[currentIndex][0] == '!')
                    {
                        currentIndex++;
                        string componentName = pathParts[currentIndex];
                        // Matches the type's simple name, without namespace. When several
                        // components share that name, the first in list order wins.
                        component = currentEntity.components.Find((x) => x.GetType().Name == componentName);
                        if (component == null)
                        {
                            _logger.Warning(
                                $"AnimatableComponent.ResolvePath => cannot find component with name '{componentName}' in path '{path}' in entity '{currentEntity}'");
                            _animatableCacheDictionary.TryAdd(path, null);
                            return null;
                        }

                        currentIndex++;
                    }
                    else
                    {
                        // A missing component part throws and is not cached, so every call with
                        // that string throws again.
                        throw new ArgumentException("Given path does not include a component part '" + path + "'");
                    }


                    // The first character of the segment after the component name picks the
                    // resolver. Any character other than '&', '#' or '=' means the segment is a
                    // plain member name.
                    bool isAnimationTargetAttribute = pathParts[currentIndex][0] == '&';
                    if (isAnimationTargetAttribute)
                    {
                        return ResolveAnimationTargetPath(path, currentIndex, pathParts, component, entities);
                    }
                    
                    else if (pathParts[currentIndex][0] == '#')
                    {
                        return ResolveCustomPropertyPath(path, currentIndex, pathParts, component, entities);
                    }
                    
                    else if (pathParts[currentIndex][0] == '=')
                    {
                        return ResolveDynamicAnimationTargetPath(path, currentIndex, pathParts, component, entities);
                    }

                    else return ResolvePropertyTargetPath(path, currentIndex, pathParts, component, entities);
                }
            }
            else
            {
                _animatableCacheDictionary.TryAdd(path, null);
                return null;
            }
        }
        
        /// <summary>
        /// Resolves "&amp;.&lt;curveTag&gt;[.&lt;sub&gt;]" starting at the '&amp;' segment. For
        /// example, "&amp;.color.r" gives tag "color" and sub-accessor "r", while "&amp;.color"
        /// gives a path for the whole value. The tag is compared ordinally with each
        /// AnimationTargetAttribute.curveTag on the component's type. More than one segment after
        /// the tag throws.
        /// </summary>
        private AnimatablePath ResolveAnimationTargetPath(string path, int idx, string[] pathParts, EntityComponent component, List<Entity> entities)
        {
            idx++;
            IDeepAccessor deepAccessor = null;
            IDeepAccessor deepSubAccessor = null;
            string animationTargetID = pathParts[idx];
            idx++;
            bool hasSubAccessor = idx < pathParts.Length;
            string animationTargetAttributeTag = animationTargetID + (hasSubAccessor ? pathParts[idx] : "");

            AnimationTargetAttribute animationTargetAttribute = null;
            ScaleVectorAttribute scaleVectorAttribute = null;
                

            MemberInfo memberInfo = null;
            // A curve tag that matches no member gives a null memberInfo, which returns a cached
            // null.
            memberInfo = ReflectionHelper.FindMemberOfAttribute<AnimationTargetAttribute>(component.GetType(),
                (attr) => attr.curveTag == animationTargetID);
            if (memberInfo == null)
            {
                _logger.Warning($"AnimatableComponent.ResolvePath => cannot find AnimationTargetAttribute with tag '{animationTargetID}'");
                _animatableCacheDictionary.TryAdd(path, null);
                return null;
            }
            animationTargetAttribute = memberInfo.GetCustomAttribute<AnimationTargetAttribute>();
            // isScale comes from ScaleVectorAttribute looked up directly on the member here,
            // rather than through the accessor as in the builder methods.
            scaleVectorAttribute = memberInfo.GetCustomAttribute<ScaleVectorAttribute>();
            if (memberInfo.MemberType == MemberTypes.Property)
            {
                deepAccessor = new PropertyDeepAccessor(component, (PropertyInfo)memberInfo);
            }
            else if (memberInfo.MemberType == MemberTypes.Field)
            {
                deepAccessor = new FieldDeepAccessor(component, (FieldInfo)memberInfo);
            }
            else
            {
                throw new Exception($"Unsupported MemberType '{memberInfo.MemberType}'");
            }

            // An unknown sub name is cached as null before the extra-segment check runs. So
            // "&.color.q.z" returns null when "q" is missing, and throws only when "q" exists.
            if (hasSubAccessor)
            {
                deepSubAccessor =
                    deepAccessor.GetAccessor(pathParts[idx]);
                if (deepSubAccessor == null)
                {
                    _logger.Warning($"AnimatableComponent.ResolvePath => cannot find sub-accessor with name '{pathParts[idx]}'");
                    _animatableCacheDictionary.TryAdd(path, null);
                    return null;
                }

                if (idx + 1 < pathParts.Length)
                {
                    throw new ArgumentException("Given path does not follow expected format '" + path + "'.");
                }
            }

            if (deepAccessor != null)
            {
                var path1 = new AnimatableAnimationTargetPath
                {
                    entities = entities,
                    component = component,
                    property = deepAccessor,
                    subProperty = deepSubAccessor,
                    attribute = animationTargetAttribute,
                    isScale = scaleVectorAttribute != null,
                    preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault
                };
                // If two threads resolve the same string at once, the first stored path stays in
                // the cache while this call still returns its own instance.
                _animatableCacheDictionary.TryAdd(path, path1);
                return path1;
            }
            else
            {
                _logger.Warning($"AnimatableComponent.ResolvePath => cannot find AnimationTargetAttribute with tag '{animationTargetID}'");
                _animatableCacheDictionary.TryAdd(path, null);
                return null;
            }
        }
        
        /// <summary>
        /// Resolves "#.&lt;name&gt;" against a component that exposes custom properties, producing
        /// a path to that property's "value" member. Segments after the name are ignored. A
        /// component without custom properties, or a failed accessor, caches null without a
        /// warning.
        /// </summary>
        private AnimatablePath ResolveCustomPropertyPath(string path, int idx, string[] pathParts, EntityComponent component, List<Entity> entities)
        {
            idx++;
            if (component is IHaveCustomProperties haveCustomProperties)
            {
                string customPropertyName = pathParts[idx];
                        
                BaseCustomProperty propertyByName = haveCustomProperties.GetPropertyByName(customPropertyName);

                IDeepAccessor propAccessor =
                    DeepAccessorFactory.Create(propertyByName, "value");
                if (propAccessor != null)
                {
                    var ap = new AnimatableCustomPropertyPath(entities, component, propAccessor, customPropertyName);
                    _animatableCacheDictionary.TryAdd(path, ap);
                    return ap;
                }
            }
            _animatableCacheDictionary.TryAdd(path, null);
            return null;
        }

        //=object_type#curve_tag+dyn_id#curve_tag+dyn_id&anim-dyn_list-tag-anim_attr
        private AnimatablePath ResolveDynamicAnimationTargetPath(string path, int idx, string[] pathParts, EntityComponent component, List<Entity> entities)
        {
            // Descends through nested dynamic lists before resolving the final curve tag on the
            // innermost element. For "=.limbs.+.left.&.angle", the loop reads "limbs", checks "+",
            // then finds the element of the "limbs" list whose id is "left" and stops at "&". The
            // segment after the last id is consumed as the separator without being inspected,
            // "angle" is the tag, and one further segment, if present, is the sub-accessor.
            IDeepAccessor deepAccessor = null;
            IDeepAccessor deepSubAccessor = null;
            
            List<(DynamicListAnimationTargetAttribute, string)> dynamicAttributes = new();

            object currentObject = component;
            
            while (pathParts[idx][0] == '=')
            {
                idx++;
                string curveTag = pathParts[idx];
                idx++;
                // Every list tag must be followed by a "+" segment before its id; otherwise the
                // path throws as malformed.
                if (pathParts[idx][0] != '+') throw new ArgumentException("Given path does not follow expected format '" + path + "'.");
                idx++;
                string dynId = pathParts[idx];

                MemberInfo listMemberInfo = null;

                // The list member is searched on the current object's type, which changes each
                // step from the component to the selected element.
                listMemberInfo = ReflectionHelper.FindMemberOfAttribute<DynamicListAnimationTargetAttribute>(currentObject.GetType(),
                    (attr) => attr.curveTag == curveTag);
                var dynamicAttribute =
                    listMemberInfo.GetCustomAttribute<DynamicListAnimationTargetAttribute>();
                
                IEnumerable l = listMemberInfo.GetValue(currentObject) as IEnumerable;
                bool found = false;
                foreach (var target in l)
                {
                    
                    if (target == null) continue;
                    
                    // Each element's id is read from the member named by the list attribute's
                    // propertyID, as during enumeration, so ids produced there resolve here.
                    MemberInfo[] propertIDMembers = target.GetType().GetMember(dynamicAttribute.propertyID);
                    
                    if (propertIDMembers == null || propertIDMembers.Length == 0)
                    {
                        throw new Exception($"AnimatableComponent.ResolvePath a propertyID member cannot be found in '{target}:{target.GetType()}' for '{dynamicAttribute.propertyID}'.");
                    }
                    
                    MemberInfo propertyIDMemberInfo = propertIDMembers[0];
                    var dynamicName = propertyIDMemberInfo.GetValue(target);
                    
                    
                    if (dynamicName == null || dynamicName.ToString().Length == 0)
                    {
                        _logger.Warning($"AnimatableComponent.ResolvePath propertyID is null or empty '{dynamicName ?? "<NULL>"}' and cannot be used in '{target}:{target.GetType()}' for '{dynamicAttribute.propertyID}'.");
                        continue;
                    }
                    
                    // Ids are compared as text and the first match wins, so a later element with a
                    // duplicate id is unreachable.
                    if (dynamicName.ToString() == dynId)
                    {
                        currentObject = target;
                        found = true;
                        break;
                    }
                }
                
                // A missing id returns null without caching, so a later call can succeed once an
                // element with that id appears.
                if (!found)
                {
                    _logger.Warning($"AnimatableComponent.ResolvePath => cannot find dynamicTarget with propertyID '{dynId}' in path '{path}'.");
                    return null;
                }
                
                // Pairs are appended outer to inner, matching the chain order recorded during
                // enumeration.
                dynamicAttributes.Add((dynamicAttribute, dynId));

                idx++;
            }
            idx++;
            
            string animationTargetID = pathParts[idx];
            idx++;
            bool hasSubAccessor = idx < pathParts.Length;
            string animationTargetAttributeTag = animationTargetID + (hasSubAccessor ? pathParts[idx] : "");

            AnimationTargetAttribute animationTargetAttribute = null;
            ScaleVectorAttribute scaleVectorAttribute = null;
                

            MemberInfo memberInfo = null;
            // The final tag is looked up on the innermost element's type, not on the component.
            memberInfo = ReflectionHelper.FindMemberOfAttribute<AnimationTargetAttribute>(currentObject.GetType(),
                (attr) => attr.curveTag == animationTargetID);
            if (memberInfo == null)
            {
                _logger.Warning($"AnimatableComponent.ResolvePath => cannot find AnimationTargetAttribute with tag '{animationTargetID}'");
                _animatableCacheDictionary.TryAdd(path, null);
                return null;
            }
            animationTargetAttribute = memberInfo.GetCustomAttribute<AnimationTargetAttribute>();
            scaleVectorAttribute = memberInfo.GetCustomAttribute<ScaleVectorAttribute>();
            if (memberInfo.MemberType == MemberTypes.Property)
            {
                deepAccessor = new PropertyDeepAccessor(currentObject, (PropertyInfo)memberInfo);
            }
            else if (memberInfo.MemberType == MemberTypes.Field)
            {
                deepAccessor = new FieldDeepAccessor(currentObject, (FieldInfo)memberInfo);
            }
            else
            {
                throw new Exception($"Unsupported MemberType '{memberInfo.MemberType}'");
            }

            if (hasSubAccessor)
            {
                deepSubAccessor =
                    deepAccessor.GetAccessor(pathParts[idx]);
                if (deepSubAccessor == null)
                {
                    _logger.Warning($"AnimatableComponent.ResolvePath => cannot find sub-accessor with name '{pathParts[idx]}'");
                    _animatableCacheDictionary.TryAdd(path, null);
                    return null;
                }
                if (idx + 1 < pathParts.Length)
                {
                    throw new ArgumentException("Given path does not follow expected format '" + path + "'.");
                }
            }

            if (deepAccessor != null)
            {
                // The path reports the top-level component while its accessors are bound to the
                // innermost element, and dynamicAttributes records how that element was reached.
                var path1 = new AnimatableDynamicAnimationTargetPath
                {
                    entities = entities,
                    component = component,
                    property = deepAccessor,
                    subProperty = deepSubAccessor,
                    attribute = animationTargetAttribute,
                    dynamicAttributes = dynamicAttributes,
                    isScale = scaleVectorAttribute != null,
                    preExtrapolateAsDefault = animationTargetAttribute.preExtrapolateAsDefault
                };
                _animatableCacheDictionary.TryAdd(path, path1);
                return path1;
            }
            else
            {
                _logger.Warning($"AnimatableComponent.ResolvePath => cannot find AnimationTargetAttribute with tag '{animationTargetID}'");
                _animatableCacheDictionary.TryAdd(path, null);
                return null;
            }
        }
        
        /// <summary>
        /// Handles a segment without a marker as a member name reachable through
        /// DeepAccessorFactory, optionally followed by exactly one sub segment. For example,
        /// "offset.y" gives accessor "offset" with sub-accessor "y". The member needs no
        /// AnimationTargetAttribute; without it preExtrapolateAsDefault is false.
        /// </summary>
        private AnimatablePath ResolvePropertyTargetPath(string path, int idx, string[] pathParts, EntityComponent component, List<Entity> entities)
        {
            string accessorString = pathParts[idx];

            IDeepAccessor deepAccessor =
                DeepAccessorFactory.Create(component, accessorString);
            if (deepAccessor != null)
            {
                AnimationTargetAttribute animationTargetAttribute = deepAccessor.GetCustomAttribute<AnimationTargetAttribute>();
                AnimatablePropertyPath path1 = new AnimatablePropertyPath
                {
                    entities = entities,
                    component = component,
                    property = deepAccessor,
                    isScale = deepAccessor.IsAttributeDefined<ScaleVectorAttribute>(false),
                    preExtrapolateAsDefault = animationTargetAttribute?.preExtrapolateAsDefault ?? false

                };
                idx++;
                if (idx < pathParts.Length)
                {
                    IDeepAccessor accessor =
                        deepAccessor.GetAccessor(pathParts[idx]);
                    if (accessor == null)
                    {
                        _logger.Warning($"AnimatableComponent.ResolvePath => cannot find sub-accessor with name '{pathParts[idx]}'");
                        _animatableCacheDictionary.TryAdd(path, null);
                        return null;
                    }

                    // More than one segment after the member throws instead of descending further,
                    // so only one level of sub-access is supported.
                    if (idx + 1 < pathParts.Length)
                    {
                        throw new ArgumentException("Given path does not follow expected format '" + path + "'.");
                    }

                    path1.subProperty = accessor;
                }

                _animatableCacheDictionary.TryAdd(path, path1);
                return path1;
            }
            else
            {
                _logger.Warning($"AnimatableComponent.ResolvePath => cannot find accessor with name '{accessorString}'");
                _animatableCacheDictionary.TryAdd(path, null);
                return null;
            }
        }

        /// <summary>
        /// Delegates formatting to AnimatablePath, passing the entity chain from this entity to the
        /// component's entity together with the component type.
        /// </summary>
        public string GetPathForComponent(EntityComponent component)
        {
            return AnimatablePath.BuildPathForComponent(new List<Entity>(new EntityFromParentToChildEnumerable(entity, component.entity)), component.GetType());
        }
        
        /// <summary>
        /// Static variant that formats a component part from the type alone, with no entity chain.
        /// </summary>
        public static string GetPathForComponentOfType(Type type)
        {
            return AnimatablePath.BuildPathForComponent(type);
        }

        /// <summary>
        /// Resolves only the entity and component parts of a path using the same "@" and "!" rules
        /// as ResolvePath, and returns the component itself. Nothing is cached, and segments after
        /// the component name are ignored. Missing entities or components return null, while a path
        /// with no component marker throws.
        /// </summary>
        public EntityComponent ResolvePathForComponent([NotNull]string componentpath)
        {
            if (!string.IsNullOrEmpty(componentpath))
            {
                string[] pathParts = componentpath.Split('.');
                int currentIndex = 0;
                List<Entity> entities = new List<Entity>();

                // first find entity
                Entity currentEntity = entity;
                // Each "@" and name pair walks one level down from this component's entity. The
                // collected list is not used beyond the walk.
                while (pathParts[currentIndex][0] == '@')
                {
                    currentIndex++;
                    string entityName = pathParts[currentIndex];
                    currentEntity = currentEntity.FindImmediateChild(entityName);
                    if (currentEntity == null)
                    {
                        _logger.Warning($"AnimatableComponent.ResolvePathForComponent => cannot find child entity with name '{entityName}' in path '{componentpath}' in {entity.name}");
                        return null;
                    }

                    entities.Add(currentEntity);
                    currentIndex++;
                } 
                
                // should be component now
                if (pathParts[currentIndex][0] == '!')
                {
                    currentIndex++;
                    string componentName = pathParts[currentIndex];
                    // Matches the simple type name, and the first component in list order wins, as
                    // in ResolvePath.
                    EntityComponent component = currentEntity.components.Find((x) => x.GetType().Name == componentName);
                    if (component == null)
                    {
                        _logger.Warning($"AnimatableComponent.ResolvePathForComponent => cannot find component with name '{componentName}'");
                        return null;
                    }

                    return component;
                }

                throw new ArgumentException("Given component path does not lead to a component '" + componentpath + "'");
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Subscribes this component's handlers on every entity enumerated from the given one.
        /// Hooking children.onItemAdded back to this method means entities attached later, at any
        /// depth, get hooked as they arrive. It leaves the path cache as is.
        /// </summary>
        private void OnChildEntityAdded(object eventObject, Entity entity1)
        {
            var allEntities = new AllEntitiesInHierarchyEnumerable(entity1);
            foreach (var e in allEntities)
            {
                
                e.onEntityRenamed += OnEntityNameChanged;
                e.children.onItemRemoved += OnChildEntityRemoved;
                e.components.onItemRemoved += OnEntityComponentListChanged;
                e.components.onItemAdded += OnEntityComponentListChanged;
                e.children.onItemAdded += OnChildEntityAdded;
            }
        }
        /// <summary>
        /// Cached paths hold direct component references, so any component added or removed
        /// anywhere in the hooked hierarchy discards the whole cache.
        /// </summary>
        private void OnEntityComponentListChanged(object sender, EntityComponent e)
        {
            _animatableCacheDictionary.Clear();
        }

        /// <summary>
        /// Detaches the same five handlers from the removed subtree, then clears the cache, because
        /// cached paths may hold entities or components from that subtree.
        /// </summary>
        private void OnChildEntityRemoved(object eventObject, Entity entity1)
        {
            var allEntities = new AllEntitiesInHierarchyEnumerable(entity1);
            foreach (var e in allEntities)
            {
                e.onEntityRenamed -= OnEntityNameChanged;
                e.children.onItemRemoved -= OnChildEntityRemoved;
                e.components.onItemRemoved -= OnEntityComponentListChanged;
                e.components.onItemAdded -= OnEntityComponentListChanged;
                e.children.onItemAdded -= OnChildEntityAdded;
            }
            _animatableCacheDictionary.Clear();
            
        }

        /// <summary>
        /// Path strings are keyed by entity names, so a rename can change what any cached string
        /// points to, and the cache is cleared entirely.
        /// </summary>
        private void OnEntityNameChanged(object sender, string s)
        {
            _animatableCacheDictionary.Clear();
        }
        
        
        /// <summary>
        /// Reuses the removal handler on this component's own entity to unhook the whole hierarchy
        /// and empty the path cache.
        /// </summary>
        public void Dispose()
        {
            OnChildEntityRemoved(null, entity);
        }
        
        /// <summary>
        /// Reports whether a constraint of the given type exists on the clip the world considers
        /// active for this component as main target. Layers are scanned in order and the first one
        /// holding such a constraint decides isActive. actorClip is set whenever the active clip is
        /// an actor clip, even if false is returned because no layer holds the constraint.
        /// </summary>
        public bool TryGetConstraintActive(Type constraintType, out IActorClip actorClip, out bool isActive)
        {
            isActive = false;
            actorClip = null;
            // search for the main target constraint status
            if ((entity.world as Entities.Persistence.World).TryGetActiveClipForMainTarget(this, out IClip clip))
            {
                if (clip is IActorClip activeActorClip)
                {
                    actorClip = activeActorClip;
                    foreach (var layer in activeActorClip.GetLayers())
                    {
                        BaseConstraint c = layer.action.baseConstraints.GetConstraintByType(constraintType);
                        if (c != null)
                        {
                            isActive = c.isConstraintActive;
                            return true;
                        }
                    }
            
                }
            }
            return false;
        }
        
    }
}
