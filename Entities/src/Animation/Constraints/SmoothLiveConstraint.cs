/*
 * Smooths the local position and rotation of each referenced transform in place with one-euro
 * filters, one filter per component slot for each channel. Execute lazily creates or rebuilds the
 * filter arrays to match componentCount, then steps every resolvable transform through them with a
 * fixed time step. Position results are written back directly. Rotation results are written only
 * when valid and close to the input. The public tuning properties store their value in serialized
 * backing fields and push it through the Set methods to any filters that already exist.
 */
using System;
using EntityTypes;
using EntityMathematics;
using EntityMathematics.Extensions;
using MessagePack;
using Entities.Animation.Curves.Collection;
using Entities.Components.Physics;
using EntityTypes.Animation;
using Entities.Abstractions.Helper;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Animation.AnimXCurves;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Animation.Curves;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence.IWorld;
using Entities.JalvorixCaptureTools.SensorHub.Smartglove;
using Serilog;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;
using Time = EntityTypes.Time;
using TimeSpan = System.TimeSpan;
using MathUnity = EntityMathematics.Mathf;
using EntitiesGizmo = Entities.Persistence.EntitiesGizmo;
using Color = EntityTypes.Color.Color;
using Euler = EntityMathematics.Extensions.NumericsExtension;

namespace Entities.Animation.Constraints 
{
    /// <summary>
    /// Smooths live transforms in place with one one-euro filter per referenced component, assuming
    /// a fixed 30 Hz step.
    /// </summary>
    public class SmoothLiveConstraint : MultiComponentConstraint<TransformComponent>
    {
        #region ExposedProperties
        [IgnoreMember]
        public override string FriendlyName => "Smooth Live Constraint";

        /// <summary>
        /// Not serialized itself. The value is persisted through _translationBeta under the key
        /// translationBeta, and the same pattern holds for the other five tuning properties.
        /// </summary>
        [IgnoreMember, ExposedProperty("Translation Beta", false, false)]
        public float translationBeta 
        {
            get => _translationBeta;
            // Routing through the Set method updates live filters as well as the stored field.
            set => SetTranslationBeta(value);
        }
        [IgnoreMember, ExposedProperty("Translation Min Cut Off", false, false)]
        public float translationMinCutOff 
        {
            get => _translationMinCutOff;
            set => SetTranslationMinCutOff(value);
        }
        [IgnoreMember, ExposedProperty("Translation Scale", false, false)]
        public float translationScale 
        {
            get => _translationScale;
            set => SetTranslationScale(value);
        }

        [IgnoreMember, ExposedProperty("Rotation Beta", false, false)]
        public float rotationBeta 
        {
            get => _rotationBeta;
            set => SetRotationBeta(value);
        }
        [IgnoreMember, ExposedProperty("Rotation Min Cut Off", false, false)]
        public float rotationMinCutOff 
        {
            get => _rotationMinCutOff;
            set => SetRotationMinCutOff(value);
        }
        [IgnoreMember, ExposedProperty("Rotation Scale", false, false)] public float rotationScale 
        {
            get => _rotationScale;
            set => SetRotationScale(value);
        }

        [IgnoreMember, ExposedProperty("Debug Mode", false, false)] public bool debugMode = false;


        /// <summary>
        /// Off by default, unlike rotation filtering. It is serialized together with its three
        /// tuning values.
        /// </summary>
        [ExposedProperty("Filter Translation", false, false), Key("filterTranslation")] public bool doFilterTranslation = false;
        [Key("translationBeta")]
        private float _translationBeta = 0.0005f;
        [Key("translationMinCutOff")]
        private float _translationMinCutOff = 0.9f;
        [Key("translationScale")]
        private float _translationScale = 1;

        [ExposedProperty("Filter Rotation", false, false), Key("filterRotation")] public bool doFilterRotation = true;
        /// <summary>
        /// Each new OneEuroFilterQuat receives the rotation values in the same order as the
        /// translation ones: minCutOff, beta, scale.
        /// </summary>
        [Key("rotationBeta")]
        private float _rotationBeta = 0.5f;
        [Key("rotationMinCutOff")]
        private float _rotationMinCutOff = 1;
        [Key("rotationScale")]
        private float _rotationScale = 1;
        #endregion
        #region Private Data
        /// <summary>
        /// The fixed step is used instead of the real frame time, so filtering strength assumes 30
        /// updates per second.
        /// </summary>
        const float LIVE_EVALUATION_DT = 1f/30f;
        /// <summary>
        /// Index i holds the filter for component slot i. The array is null before the first
        /// Execute and whenever translation filtering is off.
        /// </summary>
        [IgnoreMember]
        private OneEuroFilterVector3[] positionFilters;
        /// <summary>
        /// Same indexing and null rules as positionFilters, for the rotation channel.
        /// </summary>
        [IgnoreMember]
        private OneEuroFilterQuat[] rotationFilters;

        [IgnoreMember]
        private readonly ILogger _logger;

        #endregion

        #region MonoBehaviour

        public SmoothLiveConstraint()
        {
            _logger = Logger.GetLogger<SmoothLiveConstraint>();
        }
        #endregion

        #region Public Functions

        /// <summary>
        /// The backing field is written before the filters, so filters built later and filters
        /// already running get the same value.
        /// </summary>
        public void SetTranslationBeta(float value)
        {
            _translationBeta = value;
            // Before the first Execute there are no filters. The stored value is used when they
            // are created.
            if (positionFilters == null)
                return;
            foreach (var filter in positionFilters)
                filter.beta = value;
        }
        public void SetTranslationMinCutOff(float value)
        {
            _translationMinCutOff = value;
            if (positionFilters == null)
                return;
            foreach (var filter in positionFilters)
                filter.minCutoff = value;
        }
        public void SetTranslationScale(float value)
        {
            _translationScale = value;
            if (positionFilters == null)
                return;
            foreach (var filter in positionFilters)
                filter.scale = value;
        }

        /// <summary>
        /// The rotation setters mirror the translation ones, but act on the quaternion filters.
        /// </summary>
        public void SetRotationBeta(float value)
        {
            _rotationBeta = value;
            if (rotationFilters == null)
                return;
            foreach (var filter in rotationFilters)
                filter.beta = value;
        }
        public void SetRotationMinCutOff(float value)
        {
            _rotationMinCutOff = value;
            if (rotationFilters == null)
                return;
            foreach (var filter in rotationFilters)
                filter.minCutoff = value;
        }
        public void SetRotationScale(float value)
        {
            _rotationScale = value;
            if (rotationFilters == null)
                return;
            foreach (var filter in rotationFilters)
                filter.scale = value;
        }

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
        {
            if (!forceExecute && !isConstraintActive)
                return;

            // With no slots there is nothing to filter, and both arrays keep whatever they held.
            if (componentCount == 0)
                return;

            if (doFilterTranslation)
            {
                // The filters are rebuilt when the component count changes. That discards all
                // history and restarts smoothing for every component.
                if (positionFilters == null || positionFilters.Length != componentCount)
                {
                    // For example, going from 3 to 4 slots replaces all three existing filters
                    // too, rather than adding only one.
                    positionFilters = new OneEuroFilterVector3[componentCount];
                    for (int i = 0; i < componentCount; i++)
                        positionFilters[i] = new OneEuroFilterVector3(_translationMinCutOff, _translationBeta, _translationScale);
                }
            }
            else if (positionFilters != null)
            {
                // Turning filtering off drops the filters, so turning it back on starts from fresh
                // state.
                positionFilters = null;
            }

            if (doFilterRotation)
            {
                // The rotation filters use the same rebuild rule as the position filters.
                if (rotationFilters == null || rotationFilters.Length != componentCount)
                {
                    rotationFilters = new OneEuroFilterQuat[componentCount];
                    for (int i = 0; i < componentCount; i++)
                        rotationFilters[i] = new OneEuroFilterQuat(_rotationMinCutOff, _rotationBeta, _rotationScale);
                }
            }
            else if (rotationFilters != null)
            {
                rotationFilters = null;
            }

            // Declared outside the loop only to receive the debug lookup, and reassigned for each
            // component.
            MeshColliderComponent meshCollider = null;
            for (int i = 0; i < componentCount; i++)
            {
                // Slots that cannot be resolved keep their index, so filter i always belongs to
                // component i.
                if (!TryGetConstraintComponentReferenceByIndex(i, out var constraintComponentReference)) continue;

                // A slot whose entity component is null or not a TransformComponent is skipped,
                // and its filter is left unstepped.
                if (!(constraintComponentReference.GetReferencedEntityComponent(animatables) is TransformComponent transformComponent)) continue;
                

                // In debug mode, each processed transform that has a mesh collider is drawn as a
                // wire mesh before it is filtered.
                if (debugMode && (meshCollider = transformComponent.entity.GetComponent<MeshColliderComponent>()) != null)
                {
                    meshCollider.DrawWireMesh(transformComponent.localToWorldMatrix, Color.darkgrey);
                }

                if (doFilterTranslation)
                {
                    // Step takes the time step first and the value second. The rotation filter's
                    // Filter takes them the other way round.
                    transformComponent.localPosition = positionFilters[i].Step(LIVE_EVALUATION_DT, transformComponent.localPosition);
                }
                
                if (doFilterRotation)
                {
                    // Filtering works on local values, so a parent's motion reaches the child
                    // unfiltered unless the parent is also a referenced component.
                    Quaternion ret = rotationFilters[i].Filter(transformComponent.localRotation, LIVE_EVALUATION_DT);
                    // An invalid quaternion is never written. The transform keeps its raw rotation
                    // and an error is logged.
                    if (ret.IsQuaternionValid())
                    {
                        var angle = QuaternionExtensions.Angle(transformComponent.localRotation, ret);
                        // Results more than 5° from the input are rejected and logged, keeping the
                        // raw rotation for that frame.
                        if (angle < 5)
                        {
                            // For example, a result 3° from the input is applied here, while one
                            // 6° away is discarded below.
                            transformComponent.localRotation = ret; 
                        }
                        else 
                        {
                            // Both rejection paths log at Error level on every frame in which they
                            // occur.
                            _logger.Error($"[SmoothLiveConstraint] {transformComponent.entity.name} filtered result is off");
                        }
                    }
                    else
                    {
                        _logger.Error($"[SmoothLiveConstraint] {transformComponent.entity.name} filtered local rotation is not valid");
                    }
                    
                }
            }
        }

        #endregion

    }
}
