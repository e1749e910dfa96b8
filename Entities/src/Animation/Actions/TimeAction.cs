/*
 * Specializes the time-typed action for Time values and adds the editing layer that creates,
 * removes and keys curves for component properties. Each public call finds the AnimatableComponent
 * under the entity's root and resolves the property to an animatable path. An undotted name whose
 * attribute has sub-targets is expanded into one path per sub-target. Each path then goes to a
 * private Do_ helper, which changes fCurves and appends a forward command pair and an undo command
 * pair when lists are passed. SYNC_ handlers replay creation from those arguments.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.FlatTime;
using Entities.Animation.Curves.LinearCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Connection;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using Entities.Persistence.IWorld;
using Entities.Persistence.Serializer;
using Entities.Synchronization;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.Actions
{
	/// <summary>
	/// The two exposed properties are marked IgnoreMember, so they are computed from fCurves on
	/// every read and are not written to the MessagePack payload.
	/// </summary>
	[MessagePackObject]
	public class TimeAction :
		TimeTypedAction<Time, TimeCurve, TimeCurveCollection, TimeConstraintContainer,
			TimeConstraintCollection>
	{
		#region Constants

		/// <summary>
		/// This is the Syncable name of the legacy SYNC_CreateCurve handler, which adds to the
		/// older curves store.
		/// </summary>
		[Obsolete("Replaced by CREATE_FCURVE")]
		public const string CREATE_CURVE = "CreateCurve";

		/// <summary>
		/// Shared by the Syncable attribute on SYNC_CreateFCurve and by the forward command that
		/// Do_CreateCurveForProperty records. This ties each recorded creation to that handler.
		/// </summary>
		public const string CREATE_FCURVE = "CreateFCurve";

		#endregion


		#region Properties

		/// <summary>
		/// Recomputed from fCurves.range through GetDataRange on every read.
		/// </summary>
		[IgnoreMember]
		[ExposedProperty("Data Range")]
		public TimeRangeLong dataRange => GetDataRange();


		/// <summary>
		/// Recomputed from the rate of fCurves on every read.
		/// </summary>
		[IgnoreMember]
		[ExposedProperty("Data FPS")]
		public TimeFrameRate dataFrameRate => GetDataRate();

		#endregion

        /// <summary>
        /// Maps a property's value type to an empty curve with SMALL keys and forwards the
        /// allocation arguments unchanged. Vector3, Quaternion and Matrix4x4 each get their own
        /// curve class. Bool and every enum share a byte-width float curve. Float, int and the
        /// three time types share a plain small float curve. Any other type, for example string or
        /// double, throws ArgumentOutOfRangeException.
        /// </summary>
        public override IAnimationCurve CreateDefaultFCurveForType(Type type, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1)
        {
            if (type == typeof(Vector3))
            {
                return new Vector3Curve(preAllocKeys, CurveKeyType.SMALL, allocateOnlyCapacity, resizeAlignment);
            }
            else if (type == typeof(System.Boolean))
            {
                // Bool is stored in the byte-width float curve, the same curve that enums use
                // below.
                return FloatCurve.SmallByte(preAllocKeys, allocateOnlyCapacity, resizeAlignment);
            }
            else if (type == typeof(Quaternion))
            {
                return new QuaternionCurve(preAllocKeys, CurveKeyType.SMALL, allocateOnlyCapacity, resizeAlignment);
            }
            else if(type == typeof(Single) || type == typeof(TimeLong) || type == typeof(Time) || type == typeof(ITime) || type == typeof(int)) 
                return FloatCurve.Small(preAllocKeys, allocateOnlyCapacity, resizeAlignment);
            else if (type == typeof(Matrix4x4))
            {
                return new MatrixCurve(preAllocKeys, CurveKeyType.SMALL, allocateOnlyCapacity, resizeAlignment);
            }
            else if (type.IsEnum)
            {
                // Enums are tested only after all of the exact type matches above have failed.
                return FloatCurve.SmallByte(preAllocKeys, allocateOnlyCapacity, resizeAlignment);
            }
            else throw new ArgumentOutOfRangeException("Unable to create default animx curve for type '" + type.FullName + "'");
        }

        /// <summary>
        /// Uses the same type mapping as CreateDefaultFCurveForType, but builds sampled curves that
        /// start at startTime and are spaced by samplingRate. Bool and enums use SAMPLED_BYTE, and
        /// the other types use SAMPLED. Keep the two factories in step when adding a type, or that
        /// type will get a default curve but no sampled one.
        /// </summary>
        public override IAnimationCurve CreateSampledFCurveForType(Type type, TimeLong startTime, double samplingRate, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1)
        {
            if (type == typeof(Vector3))
            {
                return new Vector3Curve(preAllocKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }
            else if (type == typeof(System.Boolean))
            {
                return new FloatCurve(preAllocKeys, CurveKeyType.SAMPLED_BYTE, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }
            else if (type == typeof(Quaternion))
            {
                return new QuaternionCurve(preAllocKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }
            else if (type == typeof(Single) || type == typeof(TimeLong) || type == typeof(Time) || type == typeof(ITime) || type == typeof(int))
                return new FloatCurve(preAllocKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            else if (type == typeof(Matrix4x4))
            {
                return new MatrixCurve(preAllocKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }
            else if (type.IsEnum)
            {
                return new FloatCurve(preAllocKeys, CurveKeyType.SAMPLED_BYTE, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
            }
            else throw new ArgumentOutOfRangeException("Unable to create default animx curve for type '" + type.FullName + "'");
        }

        #region Main Functon



        /// <summary>
        /// Moves the curves, leaving xCurveCollection empty afterward. Everything runs under
        /// curveThreadLock so readers never see a half-merged set. The shared pair guard is taken
        /// before that lock, in the order AddCurves takes it, so two copies cannot wait on each other.
        /// </summary>
        public void MigrateCurves(AnimXCurveCollection xCurveCollection, TimeLong trimLength)
        {
            lock (AnimXCurveCollection.pairLock)
            lock (fCurves.curveThreadLock)
            {
                // AddCurves reads the source while it is still full; trimLength is passed through
                // as given.
                fCurves.AddCurves(xCurveCollection, trimLength);
                // Clearing inside both locks is what makes this a move. The source is empty before
                // any other holder of pairLock can reach it.
                xCurveCollection.Clear();
            
                // Runs last, so the spare key capacity is trimmed against the final key counts
                // after the merge.
                fCurves.ShrinkToKeyCount();
            }
        }
        
        /// <summary>
        /// Adds a deep copy of fCurveCollection to fCurves and leaves the source untouched. It
        /// takes the same lock order as MigrateCurves, pairLock first and then curveThreadLock, so
        /// the two methods cannot deadlock each other. The copy is produced by a MessagePack round
        /// trip, so only state that serializes reaches fCurves.
        /// </summary>
        public void CopyCurves(AnimXCurveCollection fCurveCollection, TimeLong trimLength)
        {
            lock (AnimXCurveCollection.pairLock)
            lock (fCurves.curveThreadLock)
            {
                //The copy is now the missing "Clone()"

                var serializer = new MessagePackDataSerializer();
                byte[] data = serializer.Serialize(fCurveCollection);
                AnimXCurveCollection copy = serializer.Deserialize<AnimXCurveCollection>(data);
                // The freshly deserialized collection gets its own Deserialize pass before it is
                // added to fCurves.
                copy.Deserialize();

                // Because the copy is made of new objects, later edits to fCurves do not reach
                // fCurveCollection.
                fCurves.AddCurves(copy, trimLength);
                fCurves.ShrinkToKeyCount();
            }
        }

        #region High Level Actions

        /// <summary>
        ///     Creates a fresh curve for the specified target property
        /// </summary>
        /// <param name="component">The component instance the property belongs to</param>
        /// <param name="propertyName">The name of the property to animate</param>
        /// <param name="bundledCommands">Communication channel for serialized property change</param>
        /// /// <param name="undoBundledCommands">Undo Communication channel for serialized property change</param>
        public void CreateCurveForProperty(EntityComponent component, string referenceKey, string propertyName,
            List<object> bundledCommands = null, List<object> undoBundledCommands = null
        )
        {
            // Returns without creating anything when no AnimatableComponent is found under the
            // component's root entity.
            if (component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent
            ))
            {
                AnimatablePath animatablePath =
                    animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                        propertyName);


                // A dotted name already addresses one sub-target, so only undotted names with
                // sub-targets are expanded. For example, an undotted name whose attribute lists
                // three sub-targets gets three curves, one per sub-path, and no curve for the
                // parent path.
                if (!propertyName.Contains('.') &&
                    animatablePath is AnimatableAnimationTargetPath targetPath &&
                    targetPath.attribute.hasSubTargets
                )
                {
                    foreach (string subtarget in targetPath.attribute.subTargets)
                    {
                        AnimatablePath subPath =
                            animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                                propertyName, subtarget);
                        // Each sub-path is checked separately, so sub-targets that already have a
                        // curve are skipped and only the missing ones are created.
                        Do_CreateCurveForProperty(referenceKey, subPath, bundledCommands,
                            undoBundledCommands);
                    }
                }
                else
                {
                    Do_CreateCurveForProperty(referenceKey, animatablePath, bundledCommands,
                        undoBundledCommands);
                }
            }
        }


        /// <summary>
        ///     Removes the existing curve for the specified target property
        /// </summary>
        /// <param name="component">The component instance the property belongs to</param>
        /// <param name="propertyName">The name of the property to animate</param>
        /// <param name="bundledCommands">Communication channel for serialized property change</param>
        /// /// <param name="undoBundledCommands">Undo Communication channel for serialized property change</param>
        public void RemoveCurveForProperty(EntityComponent component, string referenceKey, string propertyName,
            List<object> bundledCommands = null, List<object> undoBundledCommands = null
        )
        {
            if (component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent
            ))
            {
                AnimatablePath animatablePath =
                    animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                        propertyName);
                // As with create and key, a dotted name already addresses a single sub-target
                // and is not expanded into sub-targets.
                if (!propertyName.Contains('.') &&
                    animatablePath is AnimatableAnimationTargetPath targetPath &&
                    targetPath.attribute.hasSubTargets
                )
                {
                    foreach (string subtarget in targetPath.attribute.subTargets)
                    {
                        AnimatablePath subPath =
                            animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                                propertyName, subtarget);
                        // The string form of the path is the key under which
                        // Do_CreateCurveForProperty stored the curve.
                        Do_RemoveCurveForProperty(referenceKey, subPath.ToString(), bundledCommands,
                            undoBundledCommands);
                    }
                }
                else
                {
                    Do_RemoveCurveForProperty(referenceKey, animatablePath.ToString(), bundledCommands,
                        undoBundledCommands);
                }
            }
        }

        /// <summary>
        ///     Clears all keys from the curve of the specified target property and start animating from this single key
        /// </summary>
        /// <param name="component">The component instance the property belongs to</param>
        /// <param name="propertyName">The name of the property to animate</param>
        /// <param name="bundledCommands">Communication channel for serialized property change</param>
        /// /// <param name="undoBundledCommands">Undo Communication channel for serialized property change</param>
        public bool ClearAndKeyProperty(EntityComponent component, string referenceKey, string propertyName,
            List<object> bundledCommands = null, List<object> undoBundledCommands = null, bool autoSetAnimated = true
        )
        {
            if (component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent
            ))
            {
                AnimatablePath animatablePath =
                    animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                        propertyName);
                // The current value is read through the resolved path, so the single new key
                // matches what the property shows now.
                object value = animatablePath.targetProperty.GetValue();
                // The other overload looks up the AnimatableComponent and the path again before it
                // keys.
                return ClearAndKeyProperty(value, component, referenceKey, propertyName, bundledCommands,
                    undoBundledCommands, autoSetAnimated);
            }
            else return false;

        }


        /// <summary>
        ///     Clears all keys from the curve of the specified target property and start animating from this single key
        /// </summary>
        /// <param name="newValue">The value of the first key of the new curve</param>
        /// <param name="component">The component instance the property belongs to</param>
        /// <param name="propertyName">The name of the property to animate</param>
        /// <param name="bundledCommands">Communication channel for serialized property change</param>
        /// /// <param name="undoBundledCommands">Undo Communication channel for serialized property change</param>
        public bool ClearAndKeyProperty(object newValue, EntityComponent component, string referenceKey,
            string propertyName,
            List<object> bundledCommands = null, List<object> undoBundledCommands = null, bool autoSetAnimated = true
        )
        {
            if (!component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent
            ))
                return false;

            // Strings are rejected before any curve is created, so a string value never leaves a
            // new, empty curve behind.
            if (newValue is string)
            {
                throw new ArgumentException("Value can not be a string");
            }

            // With autoSetAnimated, missing curves are created first, and their creation commands
            // precede the key commands in the same lists. Without it, a missing curve makes the
            // key step log a warning and return false.
            if (autoSetAnimated) CreateCurveForProperty(component, referenceKey, propertyName, bundledCommands, undoBundledCommands);

            AnimatablePath animatablePath =
                animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                    propertyName);


            if (!propertyName.Contains('.') && animatablePath is AnimatableAnimationTargetPath targetPath &&
                targetPath.attribute.hasSubTargets)
            {
                // Starts true and is combined with each sub-target result, so it stays true only
                // if every sub-target curve was found. For example, with three sub-targets and one
                // missing curve the result is false, but the other two are still cleared and
                // keyed.
                bool as_problem = true;
                foreach (string subtarget in targetPath.attribute.subTargets)
                {
                    AnimatablePath subPath =
                        animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                            propertyName, subtarget);


                    // Each sub-target is keyed with its own current value read from its sub-path.
                    // newValue is used only on the single-path branch.
                    as_problem &= Do_ClearAndKeyProperty(subPath.targetProperty.GetValue(), referenceKey, subPath,
                        bundledCommands,
                        undoBundledCommands);
                }

                return as_problem;
            }
            else
            {
                return Do_ClearAndKeyProperty(newValue, referenceKey, animatablePath, bundledCommands,
                    undoBundledCommands);
            }
        }

        /// <summary>
        ///     Sets a key to the curve of the specified target property with the specific value
        /// </summary>
        /// <param name="time">The time of the new key to be added to the curve</param>
        /// <param name="component">The component instance the property belongs to</param>
        /// <param name="propertyName">The name of the property to animate</param>
        /// <param name="bundledCommands">Communication channel for serialized property change</param>
        /// /// <param name="undoBundledCommands">Undo Communication channel for serialized property change</param>
        public bool KeyProperty(TimeLong time, object value, EntityComponent component, string referenceKey,
            string propertyName,
            List<object> bundledCommands = null, List<object> undoBundledCommands = null, bool autoSetAnimated = true)
        {
            if (!component.entity.root.TryGetComponentInChildren(out AnimatableComponent animatableComponent
            ))
                return false;

            if (autoSetAnimated)
            {
                CreateCurveForProperty(component, referenceKey, propertyName, bundledCommands, undoBundledCommands);
            }

            AnimatablePath animatablePath =
                animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                    propertyName);

            if (!propertyName.Contains('.') && animatablePath is AnimatableAnimationTargetPath targetPath &&
                targetPath.attribute.hasSubTargets)
            {
                // The & operator does not short-circuit, so every sub-target is keyed even after
                // an earlier one has failed.
                bool as_problem = true;
                foreach (string subtarget in targetPath.attribute.subTargets)
                {
                    AnimatablePath subPath =
                        animatableComponent.GetPathForAnimationAttributeInComponentByPropertyName(component,
                            propertyName, subtarget);

                    // As in ClearAndKeyProperty, each sub-target takes its own current value and
                    // the passed value is ignored on this branch. The key still goes in at the
                    // given time.
                    as_problem &= Do_KeyProperty(time, subPath.targetProperty.GetValue(), referenceKey, subPath,
                        bundledCommands, undoBundledCommands);
                }

                return as_problem;
            }
            else
            {
                return Do_KeyProperty(time, value, referenceKey, animatablePath, bundledCommands,
                    undoBundledCommands);
            }
        }

        /// <summary>
        ///     Sets a key to the curve of the specified target property with the current value
        /// </summary>
        /// <param name="component">The component instance the property belongs to</param>
        /// <param name="propertyName">The name of the property to animate</param>
        /// <param name="bundledCommands">Communication channel for serialized property change</param>
        /// /// <param name="undoBundledCommands">Undo Communication channel for serialized property change</param>
        public bool KeyProperty(EntityComponent component, string referenceKey, string propertyName,
            List<object> bundledCommands = null, List<object> undoBundledCommands = null, bool autoSetAnimated = true)
        {
            // Returns false when the property cannot be read. Otherwise it keys the current value
            // at TimeLong.zero, not at any playback time.
            return component.TryGetValueForProperty(propertyName, out object current) && KeyProperty(TimeLong.zero,
                current, component, referenceKey, propertyName, bundledCommands, undoBundledCommands, autoSetAnimated);
        }

        private void Do_CreateCurveForProperty(string referenceKey, AnimatablePath animatablePath,
            List<object> bundleCommands, List<object> undoBundleCommands)
        {
            // Curves are stored under the pair of referenceKey and the path string, and the other
            // Do_ helpers look them up the same way.
            IAnimationCurve curve = GetFCurve(referenceKey, animatablePath.ToString());

            // Creation is idempotent per path: when a curve already exists, neither the store nor
            // the command lists change.
            if (curve == null)
            {
                // The curve type follows the accessor type, so an unsupported type throws here
                // before anything has been added.
                curve = CreateDefaultFCurveForType(animatablePath.targetProperty.AccessorType);
                AddFCurve(referenceKey, animatablePath.ToString(), curve);

                // Arguments are written in the order path, type name, assembly name, reference
                // key, which matches the parameters of SYNC_CreateFCurve.
                bundleCommands?.AddRange(new object[] { SerializedPropertyChange.BuildPath(TotalPath, CREATE_FCURVE), new object[] {animatablePath.ToString(), animatablePath.targetProperty.AccessorType.ToString(), animatablePath.targetProperty.AccessorType.Assembly.ToString(), referenceKey} });
                // The undo of a creation is a removal addressed by referenceKey and path.
                undoBundleCommands?.AddRange(new object[] { SerializedPropertyChange.BuildPath(TotalPath, REMOVE_CURVE_FCURVE), new object[] {referenceKey, animatablePath.ToString()} });
            }
        }

        private bool Do_ClearAndKeyProperty(
            object newValue, string referenceKey, AnimatablePath animatablePath,
            List<object> bundledCommands, List<object> undoBundledCommands
        )
        {
            IAnimationCurve curve = GetFCurve(referenceKey, animatablePath.ToString());

            if (curve == null)
            {
                _logger.Warning("Curve not found in " + name);
                return false;
            }

            //Store for Command Undo
            if (undoBundledCommands != null)
            {
                // Undo is recorded as another clear-and-key at zero holding the old first key's
                // value. For example, a curve with keys at 0 and 10 is recorded as one key with
                // the value that was at 0. An empty curve adds no undo entry.
                if (curve.keyCount > 0)
                {
                    object val = curve.GetKeyValue(0);
                    undoBundledCommands?.AddRange(new object[] { SerializedPropertyChange.BuildPath(TotalPath, CLEAR_AND_ADD_KEY_FCURVE), new object[] { curve.path, TimeLong.zero, val } });
                }
            }

            // The curve is cleared, keyed at zero and then marked dirty, so it holds exactly one
            // key before it is flagged.
            curve.Clear();
            curve.AddKey(TimeLong.zero, newValue);
            curve.SetDirty();

            // The forward command addresses the curve by its own path rather than by referenceKey.
            bundledCommands?.AddRange(new object[] { SerializedPropertyChange.BuildPath(TotalPath, CLEAR_AND_ADD_KEY_FCURVE), new object[] {curve.path, TimeLong.zero, newValue} });
            return true;
        }

        private bool Do_KeyProperty(
            TimeLong time, object newValue, string referenceKey, AnimatablePath animatablePath,
            List<object> bundledCommands, List<object> undoBundledCommands
        )
        {
            IAnimationCurve curve = GetFCurve(referenceKey, animatablePath.ToString());

            if (curve == null)
            {
                _logger.Warning("Curve not found in " + name + " for " + referenceKey + " " + animatablePath.ToString());
                return false;
            }

            // Only FloatCurve instances are keyed here; other curve types throw instead of
            // returning false, so callers must handle the exception as well as the bool.
            if (!(curve is FloatCurve))
            {
                throw new NotImplementedException("Key Property only for single channel curves.");
            }
            
            // -1 is treated as no key. An exact time match overwrites that key instead of adding a
            // second key at the same time.
            int index = curve.GetNearestIndex(time);

            // For example, with keys at 0 and 10, a time of 10 overwrites index 1, while a time of
            // 5 goes to the insert branch even though a neighbour is nearest.
            if (index != -1 && curve.GetKeyTime(index) == time)
            {
                // The previous value is kept so that the undo command can restore it at the same
                // index and time.
                object valueOld = curve.GetKeyValue(index);
                curve.SetKeyValue(index, newValue);
                curve.SetDirty();

                // Forward and undo both use MOVE_KEY_FCURVE with the same index and time and
                // differ only in the value.
                bundledCommands?.AddRange(new object[] { SerializedPropertyChange.BuildPath(TotalPath, MOVE_KEY_FCURVE), new object[] {curve.path, index, time, newValue} });
                undoBundledCommands?.AddRange(new object[]
                    { SerializedPropertyChange.BuildPath(TotalPath, MOVE_KEY_FCURVE), new object[] {curve.path, index, time, valueOld} });
            }
            else
            {
                // AddKey returns the insertion index, which the undo removal command uses to
                // address the new key.
                int i = curve.AddKey(time, newValue);
                curve.SetDirty();

                bundledCommands?.AddRange(new object[] { SerializedPropertyChange.BuildPath(TotalPath, ADD_KEY_FCURVE), new object[] {curve.path, time, newValue} });
                undoBundledCommands?.AddRange(new object[]
                    { SerializedPropertyChange.BuildPath(TotalPath, REMOVE_KEY_FCURVE), new object[] {curve.path, i} });
            }

            return true;
        }

        private void Do_RemoveCurveForProperty(
            string referenceKey, string animatablePath, List<object> bundleCommands,
            List<object> undoBundleCommands
        )
        {
            IAnimationCurve curve = GetFCurve(referenceKey, animatablePath);

            // Removing a path that has no curve is a silent no-op and records no commands.
            if (curve == null)
                return;
            RemoveFCurve(referenceKey, animatablePath);

            bundleCommands?.AddRange(new object[]
                { SerializedPropertyChange.BuildPath(TotalPath, REMOVE_CURVE_FCURVE), new object[] {referenceKey, animatablePath} });
            // The removed curve object itself goes into the undo arguments, so its keys travel
            // with the command back to the store.
            undoBundleCommands?.AddRange(new object[]
                { SerializedPropertyChange.BuildPath(TotalPath, ADD_CURVE_FCURVE), new object[] {referenceKey, animatablePath, curve} });
        }

        #endregion

        #endregion

        #region Deserialize & Sync

        public override void Deserialize(IWorldOfEntities world)
        {
            base.Deserialize(world);
            // The constraints are deserialized with the same world once the base state has been
            // restored.
            constraints.Deserialize(world);
        }

        #endregion

        #region SupportFunctions

        /// <summary>
        /// Both support helpers read fCurves; the legacy range below reads the older curves store
        /// instead.
        /// </summary>
        private TimeRangeLong GetDataRange() => fCurves.range;

        private TimeFrameRate GetDataRate() => fCurves.rate;

        [Obsolete]
        public TimeRangeLong GetLegacyDataRange() => curves.range;

        #endregion

        #region To Sync

        [Syncable(CREATE_CURVE)]
        [Obsolete("Replaced by SYNC_CreateFCurve")]
        public void SYNC_CreateCurve(string animatablePath, string type, string assembly, string liveTargetReferenceKey)
        {
            var fCurveType = Type.GetType(type + ", " + assembly);

            // The legacy factory maps the type to a TimeCurve, which is added to the older curves
            // store and not to fCurves.
            TimeCurve curve1 = CreateDefaultCurveForType(fCurveType);
            AddCurve(liveTargetReferenceKey, animatablePath, curve1);
        }

        /// <summary>
        /// Covers only six exact types: Vector3, Quaternion, float and Time get linear curves,
        /// while bool and int get flat ones. TimeLong, ITime, Matrix4x4 and enums are not mapped
        /// and throw.
        /// </summary>
        [Obsolete("Kept for backwards compatibility")]
        private TimeCurve CreateDefaultCurveForType(Type type)
        {
            if (type == typeof(Vector3))
                return new LinearTimeVector3Curve();
            if (type == typeof(System.Boolean))
                return new FlatTimeBoolCurve();
            if (type == typeof(Quaternion))
                return new LinearTimeQuaternionCurve();
            if (type == typeof(Single))
                return new LinearTimeFloatCurve();
            if (type == typeof(Time))
                return new LinearTimeTimeCurve();
            if (type == typeof(int))
                return new FlatTimeIntCurve();

            throw new Exception("Unable to create default curve for type '" + type.FullName + "'");
        }

        /// <summary>
        /// Receives the forward command that Do_CreateCurveForProperty writes, with parameters in
        /// the same order as its argument array.
        /// </summary>
        [Syncable(CREATE_FCURVE)]
        public void SYNC_CreateFCurve(string animatablePath, string type, string assembly, string liveTargetReferenceKey)
        {
            // The sender's Type.ToString and Assembly.ToString are joined with a comma into an
            // assembly-qualified name for Type.GetType.
            var fCurveType = Type.GetType(type + ", " + assembly);

            IAnimationCurve curve1 = CreateDefaultFCurveForType(fCurveType);
            // The curve is added directly and no commands are recorded here.
            AddFCurve(liveTargetReferenceKey, animatablePath, curve1);
        }
        #endregion

    }
}
