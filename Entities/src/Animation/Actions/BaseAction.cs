using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Keys.TimeKeys;
using Entities.Components.Animation;
using Entities.Connection;
using Entities.Helper;
using Entities.Persistence.IWorld;
using Entities.Synchronization;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;
using System;
using System.Collections.Generic;

namespace Entities.Animation.Actions
{
    /// <summary>
    /// Base class for all actions in an animation processor.
    /// An action is similar to how an animation layer works, except that an action
    /// cannot do any mixing and animation processors will sequence those actions.
    /// Furthermore, an action has user-defined references to the objects it can target.
    /// This makes them more reusable and easier to manage.
    /// </summary>
    [Union(0, typeof(TimeAction))]
    [Union(1, typeof(SpatialAction))]
    [Union(2, typeof(RotationalAction))]
    [MessagePackObject]
    public abstract class BaseAction : SceneElement, ISynchronizedMemberPathSegment
    {
        /// <summary>
        /// The key used by the main reference (the default one is the <c>main</c> reference).
        /// </summary>
        /// <remarks>
        /// This constant is initially used to hide the implementation
        /// detail in the UI where it should not appear to users.
        /// Since it's initially defined as "main" in the constructor it will
        /// be serialized/deserialized correctly even if it's changed to something
        /// else in a future version of the software since this constant is only used to
        /// fill this initial key.
        /// </remarks>
        public const string MAIN_TARGET_REFERENCE_KEY = "*MainTarget*";

        public const string ROOT_LAYER_NAME = "Root Layer";

        #region Legacy sync variables
        [IgnoreMember]
        private readonly ILogger _logger;

        [Obsolete("Do not use. Use MOVE_KEY_FCURVE instead.")]
        public const string MOVE_KEY = "MoveKey";

        [Obsolete("Do not use. Use MOVE_MULTIPLE_KEYS_FCURVE instead.")]
        public const string MOVE_MULTIPLE_KEYS = "MoveMultipleKeys";

        [Obsolete("Do not use. Use ADD_KEY_FCURVE instead.")]
        public const string ADD_KEY = "AddKey";

        [Obsolete("Do not use. Use REMOVE_KEY_FCURVE instead.")]
        public const string REMOVE_KEY = "RemoveKey";

        [Obsolete("Do not use. Use CLEAR_AND_ADD_KEY_FCURVE instead.")]
        public const string CLEAR_AND_ADD_KEY = "ClearAndAddKey";

        [Obsolete("Do not use. Use CLEAR_AND_ADD_KEYS_FCURVE instead.")]
        public const string CLEAR_AND_ADD_KEYS = "ClearAndAddKeys";

        [Obsolete("Do not use. Use ADD_CURVE_FCURVE instead.")]
        public const string ADD_CURVE = "AddCurve";

        [Obsolete("Do not use. Use REMOVE_CURVE_FCURVE instead.")]
        public const string REMOVE_CURVE = "RemoveCurve";
        #endregion
        #region AnimX sync variables
        /// <summary>
        /// Target path to a AnimX curve
        /// Do not use. Use <c>SyncMoveKey</c> instead.
        /// </summary>
        public const string MOVE_KEY_FCURVE = "MoveKey_FCURVE";

        /// <summary>
        /// Target path to a AnimX curve
        /// Do not use. Use <c>SyncMoveMultipleKeys</c> instead.
        /// </summary>
        public const string MOVE_MULTIPLE_KEYS_FCURVE = "MoveMultipleKeys_FCURVE";

        /// <summary>
        /// Target path to a AnimX curve
        /// Do not use. Use <c>SyncAddKey</c> instead.
        /// </summary>
        public const string ADD_KEY_FCURVE = "AddKey_FCURVE";

        /// <summary>
        /// Target path to a AnimX curve
        /// Do not use. Use <c>SyncRemoveKey</c> instead.
        /// </summary>
        public const string REMOVE_KEY_FCURVE = "RemoveKey_FCURVE";

        /// <summary>
        /// Target path to a AnimX curve
        /// Do not use. Use <c>SyncClearAndAddKey</c> instead.
        /// </summary>
        public const string CLEAR_AND_ADD_KEY_FCURVE = "ClearAndAddKey_FCURVE";

        /// <summary>
        /// Target path to a AnimX curve
        /// Do not use. Use <c>SyncClearAndAddKeys</c> instead.
        /// </summary>
        public const string CLEAR_AND_ADD_KEYS_FCURVE = "ClearAndAddKeys_FCURVE";

        /// <summary>
        /// Target path to a AnimX curve
        /// Do not use. Use <c>SyncAddCurve</c> instead.
        /// </summary>
        public const string ADD_CURVE_FCURVE = "AddCurve_FCURVE";

        /// <summary>
        /// Target path to a AnimX curve
        /// Do not use. Use <c>SyncRemoveCurve</c> instead.
        /// </summary>
        public const string REMOVE_CURVE_FCURVE = "RemoveCurve_FCURVE";
        #endregion
        #region AnimX migration sync variables
        public const string MIGRATE_FROM_VERSION_0_TO_VERSION_1 = "migrate_from_0_to_1";

        public const string CHANGE_VERSION_NUMBER = "change_ver_number";
        #endregion

        /// <summary>
        /// The Curve Collection that holds the curves of this action. This is the legacy
        /// curves storage, it is used for backward compatibility with old animation curves.
        /// </summary>
        // legacy @remarks Curve collection that holds the curves of this action.
        // It is an interface so that we can accept both a time collection with time curves
        // but also a spatial collection with spatial curves.
        [IgnoreMember]
        [Obsolete("Replaced by baseFCurves")]
        public abstract CurveCollection baseCurves { get; }

        /// <summary>
        /// A list of curves for AnimX. In Jalvorix Studio animationProcessors also use the AnimX curve format,
        /// however AnimX as a library does not support AnimationProcessors.
        /// </summary>
        [IgnoreMember]
        public abstract AnimationCurveCollection baseFCurves { get; }

        /// <summary>
        /// Constraints associated to the time action.
        /// Time actions have a special third kind of constraint that defines how the values are mixed.
        /// This is not stored in the constraint itself since it must be unique per action.
        /// </summary>
        [IgnoreMember]
        public abstract ConstraintCollection baseConstraints { get; }

        /// <summary>
        /// Adds a constraint to this action.
        /// </summary>
        /// <param name="constraint"></param>
        public abstract void AddConstraint(BaseConstraint constraint);

        /// <summary>
        /// Removes the constraint with the provided id from this action.
        /// </summary>
        /// <param name="constraintId"></param>
        public abstract void RemoveConstraint(Guid constraintId);

        /// <summary>
        /// Number of legacy curves held by this action.
        /// </summary>
        [Obsolete("Replaced by curveCount")]
        [IgnoreMember]
        public int legacyCurveCount => baseCurves.count;

        /// <summary>
        /// Number of AnimX curves held by this action.
        /// </summary>
        [IgnoreMember]
        public int curveCount => baseFCurves.count;

        /// <summary>
        /// The key of the main target reference, which cannot be removed.
        /// </summary>
        [IgnoreMember]
        public virtual string targetReferenceKey => MAIN_TARGET_REFERENCE_KEY;

        /// <summary>
        /// A list of references that this action can use to define,
        /// so to understand what the target of the action should be (and it's hierarchical target as well).
        /// Since actions in isolation cannot know what they should target, this list will allow the
        /// animation processor to understand how to apply those actions to the correct targets.
        /// Actions implement an <c>IAnimatable</c> interface that helps them deal with this
        /// more easily.
        /// </summary>
        [ExposedPropertyList("Animatable Keys", true, false, false, typeof(AnimatableReferenceKey), null, "GetFriendlyName")]
        [Key("AnimatableKeys")]
        public readonly EventList<BaseAnimatableReference> animatables = new EventList<BaseAnimatableReference>()
        {
            new AnimatableReference(MAIN_TARGET_REFERENCE_KEY)
        };

        /// <summary>
        /// A value that points to the version of the recorded animation data hold by this action.
        /// This value starts at 0 by default (when new members are added and versioning is forgotten)
        /// but it is rarely used by a constant value 0 in actions.
        /// In action collections inside animations though this version number will tell the animation
        /// that this action is from an older version and it requires different handling.
        /// We generally incremented the version of the ClipAction to support compatibility.
        /// </summary>
        /// <remarks>
        ///   Versions:
        ///     - Version (empty): Before versioning was implemented.
        ///     - Version 1: Jalvorix studio 2.0 initial version with AnimX changes, unity uses AnimX format.
        ///                  (official)
        /// </remarks>
        [Key("asset_version")]
        public int version { get; set; } = 1;

        [SerializationConstructor]
        public BaseAction()
        {
            // The logger is ignored by MessagePack, so it is created here, including on the
            // deserialization path that uses this constructor.
            _logger = Logger.GetLogger<BaseAction>();
        }

        /// <summary>
        /// This function is used to deserialize the action, loading
        /// values in ram based on curves paths when needed.
        /// </summary>
        /// <param name="world"></param>
        public virtual void Deserialize(IWorldOfEntities world)
        {
            // Each reference resolves its target against the world before curves or constraints
            // need it.
            animatables.ForEach(a => a.Deserialize(world));

            // Any legacy curve found after loading marks the action as version 0, overriding the
            // serialized version. This flags it as still needing the 0 to 1 migration.
            if (legacyCurveCount > 0)
                version = 0;
        }

        public virtual void ResolveDependencies(IWorldOfEntities world)
        {
            foreach (var animatable in animatables)
            {
                animatable.target.Deserialize(world);
            }
        }

        /// <summary>
        /// Add a reference with a unique key.
        /// </summary>
        /// <param name="referenceKey"></param>
        /// <param name="defaultTarget"></param>
        /// <returns></returns>
        public AnimatableReferenceKey AddOrEditReference(string referenceKey, AnimatableComponent defaultTarget = null)
        {
            // A missing key creates a new keyed reference. An existing one is edited in place, and
            // its target is replaced even when defaultTarget is null.
            BaseAnimatableReference r = FindReference(referenceKey);

            if (r == null)
            {
                var animatableReference = new AnimatableReferenceKey(referenceKey, defaultTarget);
                animatables.Add(animatableReference);
                return animatableReference;
            }
            else
            {
                // Only AnimatableReferenceKey entries can be edited. A plain AnimatableReference
                // with the same key, such as the main target created in the field initializer,
                // makes this throw.
                if (r is AnimatableReferenceKey keyReference)
                {
                    // The lookup matched on this same key, so this assignment does not change the
                    // key.
                    keyReference.Key = referenceKey;
                    keyReference.SetTarget(defaultTarget);
                }
                else
                    throw new ArgumentException("AnimatableReference is not of type 'AnimatableReferenceKey' and key cannot be modified.");

                return (AnimatableReferenceKey)r;
            }
        }

        /// <summary>
        /// Add a reference with a unique key.
        /// </summary>
        /// <param name="referenceKey"></param>
        /// <param name="defaultTarget"></param>
        /// <returns></returns>
        public AnimatableReferenceKey AddReference(string referenceKey, AnimatableComponent defaultTarget = null)
        {
            // Unlike AddOrEditReference, an existing key here is an error rather than an edit,
            // which keeps keys unique within animatables.
            BaseAnimatableReference r = FindReference(referenceKey);

            if (r == null)
            {
                var animatableReference = new AnimatableReferenceKey(referenceKey, defaultTarget);
                animatables.Add(animatableReference);
                return animatableReference;
            }
            else
                throw new Exception("Provided reference already exist '" + referenceKey + "'");
        }
        
        /// <summary>
        /// Removes a reference with a provided key.
        /// </summary>
        /// <returns></returns>
        public bool RemoveReference(string referenceKey)
        {
            // This compares against the virtual targetReferenceKey. A subclass that overrides it
            // protects its own key instead of MAIN_TARGET_REFERENCE_KEY.
            if (referenceKey == targetReferenceKey)
            {
                throw new ArgumentException("Cannot remove main target reference.");
            }

            BaseAnimatableReference r = FindReference(referenceKey);

            // A missing key is only logged and reported as false, so callers must check the return
            // value.
            if (r == null)
            {
                _logger.Warning("Provided reference does not exist '" + referenceKey + "'");
                return false;
            }
            else
            {
                animatables.Remove(r);
            }
                

            return true;
        }

        /// <summary>
        /// Tries to find a reference with a specific key and returns it if it finds it.
        /// In case it does not find it, it will return null.
        /// </summary>
        /// <param name="referenceKey"></param>
        /// <returns></returns>
        public BaseAnimatableReference FindReference(string referenceKey)
        {
            // Matching uses exact ordinal string equality, and the first match wins.
            return animatables.Find(r => r.GetKey() == referenceKey);
        }

        /// <summary>
        /// This method returns true in case one or more animatable references are refer to the specified animatableComponent.
        /// </summary>
        /// <param name="animatableComponent"></param>
        /// <returns></returns>
        public bool HaveAnyReferenceTo(AnimatableComponent animatableComponent)
        {
            // This dereferences target on every reference, so it expects each reference to have a
            // target.
            return animatables.Find(r => r.target.component == animatableComponent) != null;
        }

        /// <summary>
        /// Returns a constraint with a specific id. In case it does not find it, it will return null.
        /// </summary>
        /// <param name="constraintId"></param>
        /// <returns></returns>
        public BaseConstraint GetConstraintById(Guid constraintId)
        {
            return baseConstraints.GetConstraintById(constraintId);
        }

        /// <summary>
        /// This function returns the <c>BaseConstraint</c> at the provided index.
        /// It will return null it the index is out of bounds.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public BaseConstraint GetConstraintByIndex(int index)
        {
            return baseConstraints.GetConstraintByIndex(index);
        }

        /// <summary>
        /// Returns the first constraint of the type specified (or derived from it).
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public BaseConstraint GetFirstConstraintByType(Type type)
        {
            return baseConstraints.GetConstraintByType(type);
        }

        /// <summary>
        /// Finds the first constraint that derives from <c>T</c> or is of class <c>T</c>.
        /// This function searches the sub constraints as well.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetFirstConstraintByType<T>()
            where T : BaseConstraint
        {
            // The cast throws if the collection's type lookup returns something that is not a T.
            // When nothing is found, it returns null.
            return (T)GetFirstConstraintByType(typeof(T));
        }

        /// <summary>
        /// Finds the first constraint that derives from <c>T</c> or is of class <c>T</c> and implements the interface specified.
        /// This function searches the sub constraints as well.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T GetFirstConstraintWithInterface<T>()
            where T : class
        {
            return baseConstraints.GetConstraintWithInterface<T>();
        }

        /// <summary>
        /// Finds a constraint with a custom predicate.
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public BaseConstraint FindConstraint(Predicate<BaseConstraint> predicate)
        {
            return baseConstraints.FindConstraint(predicate);
        }

        /// <summary>
        /// Returns the <c>ConstraintContainer</c> that contains the constraint of the provided index.
        /// Use it only for GUI and editing purposes and private animation usage.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        internal ConstraintContainer GetConstraintContainerByIndex(int index)
        {
            return baseConstraints.GetConstraintContainerByIndex(index);
        }

        /// <summary>
        /// Returns the <c>ConstraintContainer</c> that contains the constraint with the provided <c>constraintId</c>.
        /// Use it only for GUI and editing purposes and private animation usage.
        /// </summary>
        /// <param name="constraintId"></param>
        /// <returns></returns>
        internal ConstraintContainer GetConstraintContainerById(Guid constraintId)
        {
            return baseConstraints.GetConstraintContainerById(constraintId);
        }

        #region Legacy Syncable methods
        /// <summary>
        /// LEGACY function for syncing purposes to edit this time curve collection.
        /// Moves a key on a curve in a specific index to a new time and modify its value.
        /// </summary>
        /// <param name="curvePath"></param>
        /// <param name="keyIndex"></param>
        /// <param name="newTime"></param>
        /// <param name="newValue"></param>
        [Obsolete("Do not use. Use MoveKey_FCURVE instead.")]
        [Syncable(MOVE_KEY)]
        public void MoveKey(string curvePath, int keyIndex, Time newTime, object newValue)
        {
            if (baseCurves.GetBaseCurve(curvePath) is not TimeCurve curve)
                return;

            // Out-of-range indices are logged and ignored here, while the AnimX versions throw
            // instead.
            if (keyIndex < 0 || keyIndex >= curve.keyCount)
            {
                _logger.Error($"[{nameof(MoveKey)}] Key index {keyIndex} is out of curve {curvePath} scope");
                return;
            }

            // The value is set before the conflict check, so a rejected move still leaves the new
            // value on the key at its old time.
            TimeCurveKey key = (TimeCurveKey)curve.GetBaseKeyAt(keyIndex);
            key.SetValue(newValue);

            // A move is refused when another key already sits at exactly the target time, as
            // judged by TimeHelper.AreEqual. Moving a key onto its own current time also matches
            // itself and is refused.
            var conflictingKey = curve.FindClosestKey(newTime, out int conflictingKeyIndex);
            if (conflictingKey is not null && TimeHelper.AreEqual(newTime, (Time)conflictingKey.GetTime()))
            {
                _logger.Error($"[{nameof(MoveKey)}] For curve {curvePath} trying to move key {keyIndex} on the existing key {conflictingKeyIndex} with time {newTime}!");
                return;
            }

            curve.MoveKey(key, newTime);

            if(baseCurves is TimeCurveCollection timeCurveCollection)
            {
                timeCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// LEGACY function for syncing purposes to edit this time curve collection.
        /// Similar to move key, but moves multiple keys at the same time.
        /// </summary>
        /// <param name="curvePath"></param>
        /// <param name="keyInfos"></param>
        [Obsolete("Do not use. Use MoveMultipleKeys_FCURVE instead.")]
        [Syncable(MOVE_MULTIPLE_KEYS)]
        public void MoveMultipleKeys(string curvePath, keyInfo[] keyInfos)
        {
            if (baseCurves.GetBaseCurve(curvePath) is not TimeCurve curve)
                return;

            // Indices are validated up front and then resolved to key objects. Each later move can
            // reorder keys, so looking up by index inside the second loop could hit the wrong key.
            var keys = new List<TimeCurveKey>();
            // validInfos stays parallel to keys: entry i of each always describes the same key.
            var validInfos = new List<keyInfo>();
            foreach (keyInfo info in keyInfos)
            {
                if (info.index < 0 || info.index >= curve.keyCount)
                {
                    _logger.Error($"[MoveMult] Key index {info.index} is out of curve {curvePath} scope");
                    continue;
                }

                keys.Add(curve.GetKeyAt(info.index));
                validInfos.Add(info);
            }

            for (int i = 0; i < keys.Count; i++)
            {
                // As in MoveKey, the value is applied even when the time move is skipped because
                // of a conflict.
                keys[i].SetValue(validInfos[i].value);

                var conflictingKey = curve.FindClosestKey(validInfos[i].time, out var conflictingKeyIndex);
                if (conflictingKey is not null && TimeHelper.AreEqual(validInfos[i].time, (Time)conflictingKey.GetTime()))
                {
                    _logger.Error($"[MoveMult] For curve {curvePath} trying to move key {validInfos[i].index} on the existing key {conflictingKeyIndex} with time {validInfos[i].time}!");
                    continue;
                }

                curve.MoveKey(keys[i], validInfos[i].time);
            }

            if (baseCurves is TimeCurveCollection timeCurveCollection)
            {
                timeCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// LEGACY function for syncing purposes to edit this time curve collection.
        /// Adds a key at a specific time on the selected curve, unless a key already exists at that time.
        /// </summary>
        /// <param name="curvePath"></param>
        /// <param name="newTime"></param>
        /// <param name="newValue"></param>
        [Obsolete("Do not use. Use AddKey_FCURVE instead.")]
        [Syncable(ADD_KEY)]
        public void AddKey(string curvePath, Time newTime, object newValue)
        {
            if (baseCurves.GetBaseCurve(curvePath) is not TimeCurve curve)
                return;
            
            // Adding at an occupied time is rejected and logged, so replaying the same add twice
            // leaves a single key.
            var conflictingKey = curve.FindClosestKey(newTime, out int conflictingKeyIndex);
            if (conflictingKey is not null && TimeHelper.AreEqual(newTime, (Time)conflictingKey.GetTime()))
            {
                _logger.Error($"[{nameof(AddKey)}] For curve {curvePath} failed to add key with time {newTime}, key is already exist!");
                return;
            }

            curve.AddKey(newTime, newValue);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
            {
                timeCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// LEGACY function for syncing purposes to edit this time curve collection.
        /// Removes a key on a specific curve and on a specific keyIndex.
        /// </summary>
        /// <param name="curvePath"></param>
        /// <param name="keyIndex"></param>
        [Obsolete("Do not use. Use RemoveKey_FCURVE instead.")]
        [Syncable(REMOVE_KEY)]
        public void RemoveKey(string curvePath, int keyIndex)
        {
            if (baseCurves.GetBaseCurve(curvePath) is not TimeCurve curve)
                return;

            if (keyIndex < 0 || keyIndex >= curve.keyCount)
            {
                _logger.Error($"[{nameof(RemoveKey)}] Key index {keyIndex} is out of curve {curvePath} scope");
                return;
            }

            TimeCurveKey key = (TimeCurveKey)curve.GetBaseKeyAt(keyIndex);
            curve.RemoveKey(key);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
            {
                timeCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// LEGACY function for syncing purposes to edit this time curve collection.
        /// Similar to add key, but will clear all keys on the selected curve before adding this new key.
        /// </summary>
        /// <param name="curvePath"></param>
        /// <param name="newTime"></param>
        /// <param name="newValue"></param>
        [Obsolete("Do not use. Use ClearAndAddKey_FCURVE instead.")]
        [Syncable(CLEAR_AND_ADD_KEY)]
        public void ClearAndAddKey(string curvePath, Time newTime, object newValue)
        {
            // The hard cast throws if the path is missing or is not a TimeCurve. The other legacy
            // methods quietly return in that case.
            var curve = (TimeCurve)baseCurves.GetBaseCurve(curvePath);
            
            curve.ClearKeys();
            curve.AddKey(newTime, newValue);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
            {
                timeCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// Target path to a time curve
        /// Do not use. Use <c>ClearAndAddKeys_FCURVE</c> instead.
        /// </summary>
        [Obsolete("Do not use. Use ClearAndAddKeys_FCURVE instead.")]
        [Syncable(CLEAR_AND_ADD_KEYS)]
        public void ClearAndAddKeys(string curvePath, BaseAction.keyInfo[] keyInfos)
        {
            var curve = (TimeCurve)baseCurves.GetBaseCurve(curvePath);
            
            // Keys are added in array order, with no conflict check between entries.
            curve.ClearKeys();
            foreach (BaseAction.keyInfo info in keyInfos)
            {
                curve.AddKey(info.time, info.value);
            }

            if (baseCurves is TimeCurveCollection timeCurveCollection)
            {
                timeCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// LEGACY function for syncing purposes to edit this time curve collection.
        /// Adds a new time curve or replaces an existing one.
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="path"></param>
        /// <param name="curve"></param>
        [Obsolete("Do not use. Use SyncAddCurve_FCURVE instead.")]
        [Syncable(ADD_CURVE)]
        public void SyncAddCurve(string reference, string path, TimeCurve curve)
        {
            TimeAction _this = (TimeAction)this;
            // The received curve is deserialized before being added, so it holds loaded values
            // rather than raw sync data.
            curve.Deserialize();
            _this.AddCurve(reference, path, curve);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
            {
                timeCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// LEGACY function for syncing purposes to edit this time curve collection.
        /// Removes a curve from this time curve collection.
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="path"></param>
        [Obsolete("Do not use. Use SyncRemoveCurve_FCURVE instead.")]
        [Syncable(REMOVE_CURVE)]
        public void SyncRemoveCurve(string reference, string path)
        {
            TimeAction _this = (TimeAction)this;
            _this.RemoveCurve(reference, path);

            if (baseCurves is TimeCurveCollection timeCurveCollection)
            {
                timeCurveCollection.RequestTimeRangeUpdate();
            }
        }
        #endregion

        #region Sync related functions
        [IgnoreMember]
        public string PathSegment => guid.ToString();

        [IgnoreMember]
        public virtual string TotalPath => SerializedPropertyChange.BuildPath("ClipAction", PathSegment);
        #endregion

        #region AnimationXCurves migration syncable functions

        /// <summary>
        /// Migration: Change the version number of the BaseAction.
        /// <br/>
        /// This is used to keep track of which animation data is used after migrating animations to higher versions.
        /// <br/>
        /// It is automatically set to the newest version at 0 if not specified otherwise when first migrating a animation.
        /// </summary>
        /// <param name="version"></param>
        [Syncable(CHANGE_VERSION_NUMBER)]
        public void ChangeVersionNumber(int version)
        {
            this.version = version;
        }

        /// <summary>
        /// Migration: This migrates all legacy curves in TimeCurveCollections to AnimXCurveCollections and set a new version number.
        /// </summary>
        [Syncable(MIGRATE_FROM_VERSION_0_TO_VERSION_1)]
        public void MigrateFromVersion0ToVersion1()
        {
            // This cast throws for any action that is not a TimeAction. The same holds for the
            // curve add and remove sync methods below.
            TimeAction ta = (TimeAction)this;

            if (legacyCurveCount > 0)
            {
                // Migration runs before the legacy collection is replaced with an empty one.
                // Swapping them first would leave nothing to migrate, and after the swap
                // legacyCurveCount reads zero on later calls.
                MigrateTimeCurveCollectionToAnimX(ta, ta.curves);
                ta.curves = new TimeCurveCollection();
            }

            // Constraint containers carry their own legacy curves. Each one is migrated and
            // emptied separately from the action's own curves.
            foreach (TimeConstraintContainer container in ta.constraints.containers)
            {
                if(container.curves.count > 0)
                {
                    MigrateTimeCurveCollectionToAnimX(ta, container.curves);
                    container.curves = new TimeCurveCollection();
                }
            }
        }

        private void MigrateTimeCurveCollectionToAnimX(TimeAction timeAction, TimeCurveCollection timeCurveCollection)
        {
            var curves = timeCurveCollection.GetAllCurves();

            foreach (TimeCurve curve in curves)
            {
                // A null entry aborts the whole migration with an exception. Curves handled before
                // it in this loop have already been added to the AnimX collection, and the legacy
                // collection is not replaced.
                if (curve == null)
                    throw new NullReferenceException("AnimX migration does not support null curves");

                // A curve whose path already exists in the AnimX collection is left untouched, so
                // replaying this migration on an action that was already migrated but still
                // carries its legacy curves does not duplicate or overwrite the AnimX data. Only a
                // warning with both key counts is logged.
                if (!timeAction.fCurves.DoesCurveExist(curve.path))   // make sure to still load the curve if when its already migrated (and saved with an older legacy curve)
                {
                    var curveType = curve.GetValueType();
                    // The curve is preallocated with the legacy key count, so keys are appended
                    // without growing the curve one at a time.
                    var animXCurve = timeAction.CreateDefaultFCurveForType(curveType, curve.keyCount, true, 1);
                    for (int i = 0; i < curve.keyCount; i++)
                    {
                        var time = curve.GetKeyAt(i);
                        // The legacy key time is converted through its value in seconds. For
                        // example, a key at 2.5 seconds becomes a TimeLong built from 2.5, so the
                        // result depends on the precision that GetSeconds returns.
                        animXCurve.AddKey(new TimeLong(time.time.GetSeconds()), time.GetValue());
                    }
                    timeAction.AddFCurve(curve.path, animXCurve);
                }
                else
                {
                    _logger.Warning("MigrateTimeCurveCollectionToAnimX: curve already exists, skipping. {@path}, legacy keycount:{@leg_keycount}, animx keycount:{@animx_keycount}", curve.path, curve.keyCount, timeAction.fCurves.GetCurve(curve.path).keyCount);
                }

                // Every legacy curve, migrated or skipped, loses its link to the action, so any
                // later access through the old curve cannot reach this action's state.
                curve.actionReference = null;   // clear reference to action when migrated, this makes sure we dont accidentially access it and its properties
            }
        }
        #endregion

        #region AnimX syncable functions

        /// <summary>
        /// Target path to a time curve
        /// </summary>
        [Syncable(MOVE_KEY_FCURVE)]
        public void MoveKey_FCURVE(string curvePath, int keyIndex, TimeLong newTime, float newValue)
        {
            if (baseFCurves.GetBaseCurve(curvePath) is not FloatCurve curve)
                return;

            // An out-of-range index throws rather than logging, which aborts this replayed
            // command.
            if (keyIndex < 0 || keyIndex >= curve.keyCount)
                throw new InvalidOperationException($"[{nameof(MoveKey)}] Key index {keyIndex} is out of curve {curvePath} keys {curve.keyCount}");
            
            // The key is overwritten in place at its index, with no check for another key at
            // newTime.
            curve.SetKey(keyIndex, newTime, newValue);
            // The curve is marked dirty after every edit, so dependent data is rebuilt from the
            // new keys.
            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animXCurveCollection)
            {
                animXCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// Target path to a time curve
        /// </summary>
        [Syncable(MOVE_MULTIPLE_KEYS_FCURVE)]
        public void MoveMultipleKeys_FCURVE(string curvePath, int[] keyIndices, TimeLong offsetTime, float offsetValue)
        {
            if (baseFCurves.GetBaseCurve(curvePath) is not FloatCurve curve)
                return;

            // Every index is validated before any change is made, so a bad index leaves the curve
            // untouched.
            foreach (int keyIndex in keyIndices)
            {
                if (keyIndex < 0 || keyIndex >= curve.keyCount)
                    throw new InvalidOperationException($"[{nameof(MoveMultipleKeys_FCURVE)}] Key index {keyIndex} is out of curve {curvePath} keys {curve.keyCount}");
            }

            // The same offset is added to every listed key. For example, an offset of 10 ticks and
            // 0.5 moves key 3 from (100, 1.0) to (110, 1.5). A duplicate index receives the offset
            // twice.
            for (int i = 0; i < keyIndices.Length; i++)
            {
                curve.AddKeyTime(keyIndices[i], offsetTime);
                curve.AddKeyValue(keyIndices[i], offsetValue);
            }

            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animXCurveCollection)
            {
                animXCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// Adds a value at the specified time.
        /// Target path to a time curve.
        /// </summary>
        [Syncable(ADD_KEY_FCURVE)]
        public void AddKey_FCURVE(string curvePath, TimeLong newTime, object newValue)
        {
            // Any curve type is accepted here, and a missing path is ignored. Unlike the legacy
            // AddKey, there is no check for an existing key at that time.
            var curve = baseFCurves.GetBaseCurve(curvePath);
            if (curve == null)
                return;

            curve.AddKey(newTime, newValue);
            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animXCurveCollection)
            {
                animXCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// Target path to a time curve
        /// </summary>
        [Syncable(REMOVE_KEY_FCURVE)]
        public void RemoveKey_FCURVE(string curvePath, int keyIndex)
        {
            if (baseFCurves.GetBaseCurve(curvePath) is not FloatCurve curve)
                return;

            if (keyIndex < 0 || keyIndex >= curve.keyCount)
                throw new InvalidOperationException($"[{nameof(RemoveKey)}] Key index {keyIndex} is out of curve {curvePath} keys {curve.keyCount}");
            
            curve.RemoveKeyAt(keyIndex);
            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animXCurveCollection)
            {
                animXCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// Target path to a time curve
        /// </summary>
        [Syncable(CLEAR_AND_ADD_KEY_FCURVE)]
        public void ClearAndAddKey_FCURVE(string curvePath, TimeLong newTime, object newValue)
        {
            // A missing curve throws instead of being ignored.
            var curve = baseFCurves.GetBaseCurve(curvePath) ?? throw new ArgumentNullException("the desired curve "+curvePath+" is not found in the collection");
            curve.Clear();
            curve.AddKey(newTime, newValue);
            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animXCurveCollection)
            {
                animXCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// Target path to a time curve
        /// </summary>
        [Syncable(CLEAR_AND_ADD_KEYS_FCURVE)]
        public void ClearAndAddKeys_FCURVE(string curvePath, KeyInfo[] keyInfos)
        {
            // The as cast yields null for a missing or non-float curve, and the next line then
            // fails.
            var curve = baseFCurves.GetBaseCurve(curvePath) as FloatCurve;

            // The curve is reallocated to exactly the number of incoming keys before they are
            // written, which discards the previous keys.
            curve.Allocate(keyInfos.Length, TimeLong.zero, 100, false);
            curve.SetKeyInfos(0, keyInfos.Length, keyInfos);
            curve.SetDirty();

            if (baseFCurves is AnimXCurveCollection animXCurveCollection)
            {
                animXCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// Add a curve to this curve collection.
        /// The curve defines a single value that changes depending on time.
        /// </summary>
        /// <param name="reference"></param>
        /// <param name="path"></param>
        /// <param name="curve"></param>
        [Syncable(ADD_CURVE_FCURVE)]
        public void SyncAddCurve_FCURVE(string reference, string path, IAnimationCurve curve)
        {
            TimeAction _this = (TimeAction)this;
            curve.Deserialize();
            // This replaces or adds the curve under the reference and path, and the time range is
            // refreshed afterwards.
            _this.AddFCurve(reference, path, curve);

            if (baseFCurves is AnimXCurveCollection animXCurveCollection)
            {
                animXCurveCollection.RequestTimeRangeUpdate();
            }
        }

        /// <summary>
        /// Target path to a time curve
        /// </summary>
        [Syncable(REMOVE_CURVE_FCURVE)]
        public void SyncRemoveCurve_FCURVE(string reference, string path)
        {
            TimeAction _this = (TimeAction)this;
            _this.RemoveFCurve(reference, path);

            if (baseFCurves is AnimXCurveCollection animXCurveCollection)
            {
                animXCurveCollection.RequestTimeRangeUpdate();
            }
        }

        #endregion

        /// <summary>
        /// This struct is used for sync and it's part of a sync path currently and
        /// should not be used.
        /// </summary>
        [MessagePack.MessagePackObject(false)]
        [Obsolete("Do not use anymore.")]
        public struct keyInfo
        {
            /// <summary>
            /// These MessagePack key names are part of the legacy sync payload and must not change.
            /// </summary>
            [Key("KeyInfoKeyIndex")]
            public int index;

            [Key("KeyInfoTime")]
            public Time time;

            [Key("KeyInfoValue")]
            public object value;
        }
    }
}
