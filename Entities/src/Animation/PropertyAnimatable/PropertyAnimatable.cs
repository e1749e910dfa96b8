using System;
using System.Collections.Generic;
using System.Linq;
using EntityTypes;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Curves;
using Entities.Helper;
using MessagePack;
using Newtonsoft.Json;

namespace Entities.Animation.PropertyAnimatable
{
    /// <summary>
    /// Options for baking multiple layers of animation into a single layer.
    /// </summary>
    public class BakeLayerOptions
    {
        /// <summary>
        /// Rate of frame samples per second used to bake layers where keyframes do not exist.
        /// </summary>
        public double sampleRate { get; set; } = 100;

        /// <summary>
        /// Specifies whether or not the layers are evaluated that are set to inactive.
        /// </summary>
        public bool skipDisabledLayers { get; set; } = true;

        /// <summary>
        /// Makes all layers inactive except the one that is created with a bake operation.
        /// </summary>
        public bool soloANewLayer { get; set; } = false;

        /// <summary>
        /// Discards and frame values which are known ahead of time to be constant over the entire bake range.
        /// </summary>
        public bool useConstKeyReducer { get; set; } = false;
    }
    
    /// <summary>
    /// One mix layer. Timing and key queries on a layer without curves report zero.
    /// </summary>
    public class PropertyAnimatableLayer<DataType> where DataType : struct
    {
        public AnimatableLayerID id { get; set; }

        public bool isOverride { get; set; }

        public bool isEnabled { get; set; }

        public float weight { get; set; }

        public IAnimationCurve curves { get; set; }

        public TimeLong startTime => curves?.startTime ?? TimeLong.zero;
        public TimeLong endTime => curves?.endTime ?? TimeLong.zero;
        public TimeLong duration => curves?.duration ?? TimeLong.zero;
        public int keyCount => curves?.keyCount ?? 0;
    }

    /// <summary>
    /// A property animatable occupies a position in some object that can be determined over a duration of time, animatables contain multiple
    /// layers which are mixed together to evaluate a take.
    /// </summary>
    /// <typeparam name="DataType"></typeparam>
    /// <typeparam name="CurveType"></typeparam>
    public abstract class PropertyAnimatable<DataType, CurveType> where DataType : struct where CurveType : class, IAnimationCurve
    {
        /// <summary>
        /// Allocates a new typed curve.
        /// </summary>
        /// <param name="keyCount"></param>
        /// <param name="keyType"></param>
        /// <param name="startTime"></param>
        /// <param name="samplingRate"></param>
        /// <returns></returns>
        public abstract CurveType AllocTypedCurve(int keyCount, CurveKeyType keyType, TimeLong startTime, double samplingRate);

        /// <summary>
        /// Used as the fallback value when no layer applies and no getter is set.
        /// </summary>
        protected DataType value = default;
        protected Func<DataType> getter = null;

        /// <summary>
        /// Specifies whether or not the layers used to evaluate the animatable.
        /// </summary>
        public bool useLayers { get; set; } = true;

        /// <summary>
        /// Evaluation layers that take precedence over the static properties of this take.
        /// Layers are evaluated such that the top most mixes over the bottom most layer in a manner
        /// of settings. Overriding or being additive;
        /// </summary>
        protected readonly List<PropertyAnimatableLayer<DataType>> layers = new List<PropertyAnimatableLayer<DataType>>();

        public PropertyAnimatable(Func<DataType> customGetter = null)
        {
            getter = customGetter;
        }

        /// <summary>
        /// Clears all layers for this animatable.
        /// </summary>
        public void ClearLayers()
        {
            layers.Clear();
        }

        /// <summary>
        /// Adds a new layer to the animatable
        /// </summary>
        /// <param name="id"></param>
        /// <param name="isEnabled"></param>
        /// <param name="isOverride"></param>
        /// <param name="curves"></param>
        public void AddLayer(AnimatableLayerID id, bool isEnabled, bool isOverride, IAnimationCurve curves)
        {
            layers.Add(new PropertyAnimatableLayer<DataType>
            {
                id = id,
                isEnabled = isEnabled,
                isOverride = isOverride,
                curves = curves
            });
        }

        /// <summary>
        /// When the id already exists, its flags and curves are replaced but its position in the
        /// stack and its weight are kept.
        /// </summary>
        public void AddLayerIfNotExist(AnimatableLayerID id, bool isEnabled, bool isOverride, IAnimationCurve curves)
        {
            var foundindex = FindLayerById(id);
            if (foundindex < 0)
            {
                layers.Add(new PropertyAnimatableLayer<DataType>
                {
                    id = id,
                    isEnabled = isEnabled,
                    isOverride = isOverride,
                    curves = curves
                });
            }
            else
            {
                layers[foundindex].isEnabled = isEnabled;
                layers[foundindex].isOverride = isOverride;
                layers[foundindex].curves = curves;
            }
        }

        /// <summary>
        /// Duplicates the details of one layer into another, this handles cases where the destination layer ID does not exist.
        /// </summary>
        /// <param name="srcId"></param>
        /// <param name="dstId"></param>
        /// <param name="isEnabled"></param>
        /// <returns></returns>
        public bool DuplicateLayer(AnimatableLayerID srcId, AnimatableLayerID dstId, bool isEnabled)
        {
            var srcIndex = FindLayerById(srcId);
            if (srcIndex < 0) return false;
            var dstIndex = FindLayerById(dstId);
            if (dstIndex < 0)
            {
                var layerOverride = layers[srcIndex].isOverride;
                var curves = layers[srcIndex].curves;
                // A source layer without curves cannot be duplicated.
                if (curves == null) return false;
                var alloccurves = AllocTypedCurve(curves.keyCount, curves.keyType, curves.startTime, curves.samplingRate);
                layers.Add(new PropertyAnimatableLayer<DataType>
                {
                    id = dstId,
                    isEnabled = isEnabled,
                    isOverride = layerOverride,
                    curves = alloccurves
                });
                dstIndex = layers.Count - 1;
            }

            layers[dstIndex].curves.CopyFrom(layers[srcIndex].curves);
            return true;
        }

        /// <summary>
        /// Removes a layer by index.
        /// </summary>
        /// <param name="index"></param>
        public void RemoveLayer(int index)
        {
            // Later indices shift down, so any stored indexes become stale.
            layers.RemoveAt(index);
        }

        /// <summary>
        /// Returns the number of layers in the animatable.
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfLayers() => layers.Count;

        /// <summary>
        /// Returns the index of a animatable layer with the specified take ID, otherwise -1.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int FindLayerById(AnimatableLayerID id)
        {
            return layers.FindIndex(e => e.id == id);
        }

        /// <summary>
        /// Sets the active state of a layer by id, returns false if that layer index was invalid.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public bool SetLayerActive(AnimatableLayerID id, bool state)
        {
            var foundindex = FindLayerById(id);
            if (foundindex >= 0)
            {
                SetLayerActive(foundindex, state);
                return true;
            }

            return false;
        }
        public void SetLayerActive(int index, bool state)
        {
            layers[index].isEnabled = state;
        }
        /// <summary>
        /// Any extra states or extra layers beyond the shorter of the two lengths are ignored.
        /// </summary>
        public void SetLayerActive(bool[] states)
        {
            for (int i = 0; i < layers.Count && i < states.Length; i++)
                layers[i].isEnabled = states[i];
        }
        /// <summary>
        /// Sets the active state of the layers with the given ids, ids without a layer are ignored.
        /// </summary>
        /// <param name="states"></param>
        public void SetLayerActive((AnimatableLayerID, bool)[] states)
        {
            for (int i = 0; i < states.Length; i++)
            {
                var foundindex = FindLayerById(states[i].Item1);
                if (foundindex >= 0)
                {
                    SetLayerActive(foundindex, states[i].Item2);
                }
            }
        }
        /// <summary>
        /// Sets the override state of a layer by index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="state"></param>
        public void SetLayerOverride(int index, bool state)
        {
            layers[index].isOverride = state;
        }

        /// <summary>
        /// Sets the curves state of a layer by index.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="curves"></param>
        public void SetLayerCurves(int index, CurveType curves)
        {
            layers[index].curves = curves;
        }

        /// <summary>
        /// Marks all layers as being dirty
        /// </summary>
        public void SetLayersDirty()
        {
            foreach (var layer in layers)
            {
                layer.curves?.SetDirty();
            }
        }

        /// <summary>
        /// Returns an activate fcurves structure at the specified index.
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public CurveType GetLayerCurves(int index)
        {
            return layers[index].curves as CurveType;
        }

        /// <summary>
        /// Returns an activate fcurves from a <see cref="AnimatableLayerID"/>
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public CurveType GetLayerCurves(AnimatableLayerID id)
        {
            var found = FindLayerById(id);
            if (found >= 0)
            {
                return GetLayerCurves(found);
            }

            return null;
        }

        /// <summary>
        /// Returns the first found enabled curve animatable found in the layers, skipping disabled layers and layers without curves. Otherwise returns null.
        /// </summary>
        /// <returns></returns>
        public IAnimationCurve GetFirstActiveLayerCurves()
        {
            foreach (var layer in layers)
            {
                if (layer.isEnabled && layer.curves != null)
                    return layer.curves;
            }

            return null;
        }

        /// <summary>
        /// Returns true if this animatable has one or more layer containing an active anim curve.
        /// </summary>
        /// <param name="skipDisabled"></param>
        /// <param name="skipId"></param>
        /// <returns></returns>
        public bool HasLayers(bool skipDisabled = true, AnimatableLayerID skipId = AnimatableLayerID.INVALID)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                // Even with skipDisabled false, disabled layers never count, because of the check
                // below.
                if (skipDisabled && !layer.isEnabled)
                    continue;
                if (skipId != AnimatableLayerID.INVALID && layer.id == skipId)
                    continue;
                if (layer.isEnabled && layer.curves != null)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the index of the first valid layer according to the specified paramters.
        /// </summary>
        /// <param name="skipDisabled"></param>
        /// <param name="skipId"></param>
        /// <returns></returns>
        public int GetFirstLayerIndex(bool skipDisabled = true, AnimatableLayerID skipId = AnimatableLayerID.INVALID)
        {
            for (int i = 0; i < layers.Count; i++)
            {
                var layer = layers[i];
                if (skipDisabled && !layer.isEnabled)
                    continue;
                if (skipId != AnimatableLayerID.INVALID && layer.id == skipId)
                    continue;
                // Returns -1 when no layer qualifies, which BakeLayersSpecial treats as nothing to
                // bake.
                if (layer.isEnabled && layer.curves != null)
                    return i;    
            }

            return -1;
        }
        
        /// <summary>
        /// Mixes and composites each layer of the animatable and returns the value sampled from those curves at the specified time.
        /// </summary>
        /// <param name="time"></param>
        /// <param name="skipDisabled"></param>
        /// <param name="skipLayerID"></param>
        /// <returns></returns>
        private DataType EvaluateLayers(TimeLong time, bool skipDisabled = false, AnimatableLayerID skipLayerID = AnimatableLayerID.INVALID)
        {
            var value = default(DataType);

            foreach (var layer in layers)
            {
                // Disabled layers are skipped only when skipDisabled is true.
                if (skipDisabled && !layer.isEnabled)
                    continue;

                if (skipLayerID != AnimatableLayerID.INVALID && layer.id == skipLayerID)
                    continue;

                if (layer.curves == null)
                    continue;

                // The value is boxed so the curve can write through an object ref and is then
                // unboxed back, which returns default for a null result.
                object objrefval = value;
                layer.curves.Evaluate(ref objrefval, time, !layer.isOverride);
                value = (DataType)objrefval;
            }

            return value;
        }

        /// <summary>
        /// Combines keys by frame index, which assumes every layer shares the same sampling grid.
        /// </summary>
        private DataType GetSyncedLayersValue(int frameIndex, bool skipDisabled, AnimatableLayerID skipLayerId = AnimatableLayerID.BAKED)
        {
            var value = default(DataType);

            foreach (var layer in layers)
            {
                if (skipDisabled && !layer.isEnabled)
                    continue;

                if (layer.id == skipLayerId)
                    continue;

                if (layer.curves == null)
                    continue;

                object objrefval = value;
                layer.curves.GetKeyValue(ref objrefval, frameIndex, !layer.isOverride);
                value = (DataType) objrefval;
            }

            return value;
        }

        /// <summary>
        /// Bakes down all layers and resamples at the specified sampling rate into a unique layer with the specified id.
        /// </summary>
        /// <param name="bakeIntoLayerId"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public bool BakeLayersSpecial(AnimatableLayerID bakeIntoLayerId, BakeLayerOptions options)
        {
            var firstlayerindex = GetFirstLayerIndex(options.skipDisabledLayers, bakeIntoLayerId);
            if (firstlayerindex == -1)
                return false;

            var mintime = layers[firstlayerindex].startTime;
            var maxtime = layers[firstlayerindex].endTime;

            for (int i = firstlayerindex; i < layers.Count; i++)
            {
                var layer = layers[i];
                if (options.skipDisabledLayers && !layer.isEnabled)
                    continue;
                if (layer.curves == null || layer.id == bakeIntoLayerId)
                    continue;
                // The bake range is the union of every contributing layer's span.
                mintime = TimeLong.Min(mintime, layer.startTime);
                maxtime = TimeLong.Max(maxtime, layer.endTime);
            }

            var duration = maxtime - mintime;
            if (duration <= TimeLong.zero)
                return false;

            var bakeratetimeframe = new TimeFrameRate();
            bakeratetimeframe.SetFromRate(options.sampleRate);

            // Both endpoints are included. For example, 2s at 100Hz gives 201 samples.
            var totalsamples = duration.GetFrame(bakeratetimeframe.rate) + 1;


            var writecurveindex = FindLayerById(bakeIntoLayerId);

            IAnimationCurve writecurves;
            // An existing bake layer is reused only if its start time and sample count match;
            // otherwise fresh curves replace it in place.
            if (writecurveindex < 0 || layers[writecurveindex].startTime != mintime || layers[writecurveindex].keyCount != totalsamples)
            {
                writecurves = AllocTypedCurve(totalsamples, CurveKeyType.SAMPLED, mintime, options.sampleRate);
                AddLayerIfNotExist(bakeIntoLayerId, true, true, writecurves);
                writecurveindex = FindLayerById(bakeIntoLayerId);
            }
            else
            {
                writecurves = layers[writecurveindex].curves;
            }

            for (int i = 0; i < totalsamples; i++)
            {
                var sampletime = mintime + new TimeLong(i, bakeratetimeframe.rate);
                // The bake target is excluded, so the bake never feeds back into its own input.
                writecurves.SetKeyValue(i, EvaluateLayers(sampletime, options.skipDisabledLayers, bakeIntoLayerId));
            }

            // Soloing disables every layer and then re-enables only the bake layer.
            if (options.soloANewLayer)
            {
                for (int i = 0; i < GetNumberOfLayers(); i++)
                {
                    SetLayerActive(i, false);
                }

                SetLayerActive(writecurveindex, true);
            }

            return true;
        }

        /// <summary>
        /// Samples the animation curve at a specified time, this recruits layer graph evaluation if useLayers is true.
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public DataType Evaluate(TimeLong time)
        {
            if (useLayers && HasLayers())
            {
                return EvaluateLayers(time, true);
            }

            if (getter != null)
            {
                return getter();
            }
            
            return value;
        }

        /// <summary>
        /// Evaluates the animatable at a given time defining the current value of the animatable.
        /// </summary>
        /// <param name="time"></param>
        public void EvaluateCandidate(TimeLong time)
        {
            value = Evaluate(time);
        }

        /// <summary>
        /// Directly sets the value of the animatable, if useLayers is set to true then this value will most often just be overriden by layer evaluation.
        /// </summary>
        /// <param name="value"></param>
        public void SetValue(DataType value)
        {
            this.value = value;
        }
    }
}
