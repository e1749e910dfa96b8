/*
 * Represents a coil tracking device as a live-input component. It keeps the device's height above
 * the floor, its range limits and a geomagnetic sample, and draws them as gizmos.
 * CreateNewLiveAction builds a CoilProLiveAction that targets the entity's AnimatableComponent and
 * seeds its curves with the current heights, ranges and local pose. The Syncable setters later
 * write their changes into that same action, so they only take effect once such an action exists.
 * Every positioning call goes through SetPosition, which replaces the vertical coordinate with the
 * custom or calibrated height, and calibration samples feed per-guid residual trails and the
 * active residual volume that OnGizmoDraw renders.
 */
using Entities.Animation;
using Entities.Animation.Actions.LiveActions;
using EntityTypes.Animation.Attributes;
using EntityTypes.Color;
using Entities.Components.Animation;
using Entities.Connection;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Helper;
using Entities.Persistence;
using Entities.Pipeline.Passes;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.Synchronization;
using Entities.Volumes;
using EntityMathematics;
using EntityMathematics.Extensions;
using MessagePack;
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityTransform = Entities.Components.TransformComponent;

namespace Entities.Components.LiveInput
{
    [MessagePackObject(false)]
    public class CoilProComponent : BaseLiveInputComponent, IGizmoPassHandler, ISynchronizedMemberPathSegment, IMessagePackSerializationCallbackReceiver
    {


        /// <summary>
        /// Starting values for MinimumRange, SafeRange and MaximumRange. MAX_RANGE also caps the
        /// custom height, and the gizmo and residual volumes are sized from MaximumRange.
        /// </summary>
        public const float MIN_RANGE = 0.53f;
        public const float SAFE_RANGE = 2.4f;
        public const float MAX_RANGE = 4.8f;

        public const bool DEFAULT_USE_CUSTOM_HEIGHT = false;
        public const float DEFAULT_CUSTOM_HEIGHT = 0;
        public const float DEFAULT_CALIBRATED_HEIGHT = 0;

        /// <summary>
        /// SetCustomHeight clamps into this interval, so a custom height always lies between 0 and
        /// 4.8.
        /// </summary>
        public const float CUSTOM_HEIGHT_MIN = 0f;
        public const float CUSTOM_HEIGHT_MAX = MAX_RANGE;


        /// <summary>
        /// The unusable threshold is the residual that RecordDiagnosticsData maps to 1 when it
        /// normalizes residuals for drawing.
        /// </summary>
        public const float RESIDUAL_THRESHOLD_UNUSEABLE_PERCENT = 25f;
        public const float RESIDUAL_THRESHOLD_BAD_PERCENT = 12f;
        public const float RESIDUAL_THRESHOLD_MEDIUM_PERCENT = 6f;

        public const bool RESIDUAL_TRAILS_VISIBLE_DEFAULT = false;

        public const float RESIDUAL_VOLUME_THRESHOLD_DEFAULT = 0.1f;
        public const bool RESIDUAL_VOLUME_VISIBLE_DEFAULT = false;
        /// <summary>
        /// Spacing of residual volume cells: with the default maximum range the volume spans 9.6
        /// and gets 9.6 / 0.2 = 48 as its size argument.
        /// </summary>
        const float RESIDUAL_VOLUME_DENSITY = 0.2f;

        public const float MIN_RANGE_CHECK_MULTIPLIER = 1.1f;
        public const CoilResidualQuality MIN_CALIBRATION_RESIDUAL_QUALITY = CoilResidualQuality.MEDIUM;

        /// <summary>
        /// Key for this component's own AnimatableReference and for every property keyed into the
        /// live action.
        /// </summary>
        public const string ANIMATABLE_KEY = "*CoilPro*";     // animatable ref key
        /// <summary>
        /// Identifiers given to the Syncable attributes on the setter methods below.
        /// </summary>
        public const string SET_USE_CUSTOM_HEIGHT = "Coil_SetUseCustomHeight";
        public const string SET_CUSTOM_HEIGHT = "Coil_ChangeHeight";
        public const string SET_CALIBRATED_HEIGHT = "Coil_ChangeCalibratedHeight";
        public const string REMOVE_COIL_USER_HEIGHT = "Coil_RemoveUserHeight";


        [IgnoreMember]
        public override string FriendlyName => "CoilPro:" + DeviceID;
        [IgnoreMember]
        public override string animatableKey => ANIMATABLE_KEY;


        /// <summary>
        /// The private setter goes through SetUseCustomHeight, so an assignment also repositions
        /// the entity and updates the live action's curve.
        /// </summary>
        [AnimationTarget("UseCustomHeight", true, false, false)]
        [Key("useCustomHeight")]
        [ExposedProperty("Use Custom Height", false, false)]
        public bool UseCustomHeight { get => _useCustomHeight; private set => SetUseCustomHeight( value ); }
        [AnimationTarget("CustomHeight", true, false, false)]
        [Key("customHeight")]
        [ExposedProperty("Custom Height", false, false)]
        public float CustomHeight { get => _customHeight; private set => SetCustomHeight( value ); }
        [AnimationTarget("CalibratedHeight", true, false, false)]
        [Key("calibratedHeight")]
        [ExposedProperty("Calibrated Height", false, false)]
        public float CalibratedHeight { get => _calibratedHeight; private set => SetCalibratedHeight( value ); }

        /// <summary>
        /// Backing fields, written directly by the Syncable setters after the live action lookup
        /// succeeds.
        /// </summary>
        [IgnoreMember]
        private bool _useCustomHeight = DEFAULT_USE_CUSTOM_HEIGHT;
        [IgnoreMember]
        private float _customHeight = DEFAULT_CUSTOM_HEIGHT;
        [IgnoreMember]
        private float _calibratedHeight = DEFAULT_CALIBRATED_HEIGHT;

        /// <summary>
        /// Offset of the coil origin in the entity's local space. The transform helpers, the local
        /// matrix and the gizmo all start from this point.
        /// </summary>
        [Key("center")]
        [ExposedProperty("Center", false, false)]
        public Vector3 Center { get; set; } = new Vector3( 0, 0.1f, 0 );

        /// <summary>
        /// Range properties start at the constants and are keyed into the live action; the gizmo
        /// arcs and residual volume size read them.
        /// </summary>
        [AnimationTarget("CoilMinimumRange", true, false, false)]
        [IgnoreMember]
        [ExposedProperty("Minimum Range", false, false)]
        public float MinimumRange { get; private set; } = MIN_RANGE;
        [AnimationTarget("CoilSafeRange", true, false, false)]
        [IgnoreMember]
        [ExposedProperty("Safe Range", false, false)]
        public float SafeRange { get; private set; } = SAFE_RANGE;
        [AnimationTarget("CoilMaximumRange", true, false, false)]
        [IgnoreMember]
        [ExposedProperty("Maximum Range", false, false)]
        public float MaximumRange { get; private set; } = MAX_RANGE;

        /// <summary>
        /// One trail per guid passed to RecordResidualTrail; entries are created on the first
        /// sample and kept afterwards.
        /// </summary>
        [IgnoreMember]
        private Dictionary<Guid, Trail> _residualTrails { get; } = new Dictionary<Guid, Trail>();
        [IgnoreMember]
        [ExposedProperty( "Draw Residual Trails", false, false )]
        public bool IsResidualTrailsVisible { get; set; } = RESIDUAL_TRAILS_VISIBLE_DEFAULT;

        /// <summary>
        /// Residual volumes keyed by id, created lazily by SetActiveResidualVolume and reused when
        /// the same id is activated again.
        /// </summary>
        [IgnoreMember]
        internal Dictionary<string, Volume> _residualVolumes { get; } = new Dictionary<string, Volume>();
        /// <summary>
        /// Starts as a Volume built with 0f and 1 until SetActiveResidualVolume picks one;
        /// RecordResidualVolume ignores any point this volume's Contains rejects.
        /// </summary>
        [IgnoreMember]
        internal Volume _activeResidualVolume { get; private set; } = new Volume( 0f, 1 );
        [IgnoreMember]
        [ExposedProperty( "Draw Residual Volume", false, false )]
        public bool IsResidualVolumeVisible { get; set; } = RESIDUAL_VOLUME_VISIBLE_DEFAULT;
        [ExposedPropertyFloat( "Residual Volume Threshold", true, 0.0f, 1.0f, false, false )]
        [IgnoreMember]
        public float ResidualVolumeThreshold
        {
            get => _residualVolumeThreshold;
            set
            {
                if (_residualVolumeThreshold == value)
                    return;
                // Stored rounded to two decimals, so 0.456 becomes 0.46.
                _residualVolumeThreshold = (float)Math.Round( value, 2 );
            }
        }
        [IgnoreMember]
        private float _residualVolumeThreshold = RESIDUAL_VOLUME_THRESHOLD_DEFAULT;
        [IgnoreMember]
        public VolumeDrawType ResidualVolumeDrawType { get; set; }

        /// <summary>
        /// The component guid serves as this path segment; TotalPath appends it to the owning
        /// entity's path.
        /// </summary>
        [IgnoreMember]
        public string PathSegment => guid.ToString();
        [IgnoreMember]
        public string TotalPath => SerializedPropertyChange.BuildPath( new string[] { entity.TotalPath, PathSegment } );

        [AnimationTarget( "CoilCaptureSpaceVisibilityState", true, false, false )]
        [IgnoreMember]
        [ExposedProperty( "Capture Space Visible", false, false )]
        public bool IsCaptureSpaceVisible { get; internal set; } = true;

        [Key("geomagnetic")]
        [ExposedProperty("Geomagnetic", false, false)]
        public Vector3 GeomagneticSample { get; set; } = new Vector3();

        /// <summary>
        /// A new color is built on every read; it is used for the geomagnetic line, the center
        /// sphere and the geomagnetic compass marker.
        /// </summary>
        [IgnoreMember]
        [ExposedProperty("Color Display", false, false)]
        Color ELECTRICBLUE { get => new Color( 125f / 255f, 249f / 255f, 255f / 255f, 255f / 255f ); }

        /// <summary>
        /// Passes the same product id pair that OnAfterDeserialize restores when serialized data
        /// lacks it.
        /// </summary>
        public CoilProComponent() : base( -1896110854, "COILPRO00" )
        {
        }


        #region MessagePack
        public void OnBeforeSerialize() { }
        /// <summary>
        /// Fills in the product id when it deserialized as 0 and the user product id when it is
        /// null, empty or whitespace, using the constructor's values.
        /// </summary>
        public void OnAfterDeserialize()
        {
            if (ProductID == 0)
            {
                ProductID = -1896110854;
            }

            if (string.IsNullOrWhiteSpace(UserProductID))
            {
                UserProductID = "COILPRO00";
            }
        }
        #endregion

        #region LiveFrame
        /// <summary>
        /// Creates the live action for this device, bound to the entity's AnimatableComponent, and
        /// keys the component's current state so playback starts from it.
        /// </summary>
        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer liveInputFrameBuffer)
        {
            var animatableComponent = entity.GetComponent<AnimatableComponent>();
            var liveAction = new CoilProLiveAction(entity.name, DeviceID);
            liveAction.liveTargetReference.component = animatableComponent;
            // The glove references are given by key only, while the coil reference is bound to
            // this entity's AnimatableComponent.
            liveAction.animatables.AddRange(new AnimatableReference[] { 
                new AnimatableReference("*LeftGlove*"), 
                new AnimatableReference("*RightGlove*"), 
                new AnimatableReference(ANIMATABLE_KEY, animatableComponent)
                });

            // Seeds key 0 of each height curve with the current value; the boolean is stored as 1
            // or 0.
            var mainCurves = liveAction.GetOrCreateCustomHeightCurves();
            mainCurves.UseCustomHeightCurve.SetKeyValue( 0, UseCustomHeight ? 1f : 0f );
            mainCurves.CustomHeightCurve.SetKeyValue( 0, CustomHeight );
            mainCurves.CalibratedHeightCurve.SetKeyValue( 0, CalibratedHeight );
            liveAction.ClearAndKeyProperty( this, ANIMATABLE_KEY, nameof( MinimumRange ) );
            liveAction.ClearAndKeyProperty( this, ANIMATABLE_KEY, nameof( SafeRange ) );
            liveAction.ClearAndKeyProperty( this, ANIMATABLE_KEY, nameof( MaximumRange ) );

            // The entity's current local position and rotation are keyed as well, under the coil's
            // animatable key.
            liveAction.ClearAndKeyProperty( entity.transform.localPosition, entity.transform, ANIMATABLE_KEY, 
                nameof( EntityTransform.localPosition ) );
            liveAction.ClearAndKeyProperty( entity.transform.localRotation, entity.transform, ANIMATABLE_KEY, 
                nameof( EntityTransform.localRotation ) );

            return liveAction;
        }
        #endregion LiveFrame


        #region Syncable
        [Syncable(SET_USE_CUSTOM_HEIGHT)]
        internal void SetUseCustomHeight( bool useCustomHeight )
        {
            // When entity is null or no CoilProLiveAction exists for its AnimatableComponent, the
            // method returns before touching the field, so nothing changes.
            if ((entity?.world.FindLiveActionFor( entity.GetComponent<AnimatableComponent>() )) is not CoilProLiveAction action)
                return;
            this._useCustomHeight = useCustomHeight;
            // The position is updated before localPosition is re-keyed, so the key records the
            // height that was just selected.
            UpdatePosition();

            var mainCurves = action.GetOrCreateCustomHeightCurves();
            mainCurves.UseCustomHeightCurve.SetKeyValue( 0, UseCustomHeight ? 1f : 0f );
            mainCurves.UseCustomHeightCurve.SetDirty();
            action.ClearAndKeyProperty( entity.transform.localPosition, 
                entity.transform, ANIMATABLE_KEY, nameof( EntityTransform.localPosition ) );
        }

        [Syncable( SET_CUSTOM_HEIGHT )]
        internal void SetCustomHeight( float newHeight )
        {
            if ((entity?.world.FindLiveActionFor( entity.GetComponent<AnimatableComponent>() )) is not CoilProLiveAction action)
                return;
            // Values outside the range are clamped: 6 becomes 4.8 and -1 becomes 0.
            _customHeight = Mathf.Clamp(newHeight, CUSTOM_HEIGHT_MIN, CUSTOM_HEIGHT_MAX);   // BR-1104
            UpdatePosition();

            var mainCurves = action.GetOrCreateCustomHeightCurves();
            mainCurves.CustomHeightCurve.SetKeyValue( 0, CustomHeight );
            mainCurves.CustomHeightCurve.SetDirty();
            action.fCurves.RequestTimeRangeUpdate();      // BRII-1645
            action.ClearAndKeyProperty( entity.transform.localPosition, 
                entity.transform, ANIMATABLE_KEY, nameof( EntityTransform.localPosition ) );
        }

        [Syncable( SET_CALIBRATED_HEIGHT )]
        internal void SetCalibratedHeight( float newValue )
        {
            if ((entity?.world.FindLiveActionFor( entity.GetComponent<AnimatableComponent>() )) is not CoilProLiveAction action)
                return;
            // Unlike the custom height, the calibrated height is stored without clamping.
            _calibratedHeight = newValue;
            UpdatePosition();

            var mainCurves = action.GetOrCreateCustomHeightCurves();
            mainCurves.CalibratedHeightCurve.SetKeyValue( 0, CalibratedHeight );
            mainCurves.CalibratedHeightCurve.SetDirty();
            action.fCurves.RequestTimeRangeUpdate();      // BRII-1645
            action.ClearAndKeyProperty( entity.transform, ANIMATABLE_KEY, nameof( EntityTransform.localPosition ) );
        }

        [Syncable( REMOVE_COIL_USER_HEIGHT )]
        [Obsolete( "Use SetUseCustomHeight and/or SetCustomHeight instead" )]
        internal void RemoveCoilCustomHeight() => SetUseCustomHeight( false );
        #endregion

        #region Transform
        /// <summary>
        /// With UseCustomHeight false, CustomHeight 1.5 and CalibratedHeight 1.2, this returns 1.2;
        /// switching the flag on makes it 1.5.
        /// </summary>
        public float GetHeightFromFloor() => UseCustomHeight ? CustomHeight : CalibratedHeight;

        public Vector3 GetWorldPosition() => entity.transform.position;
        /// <summary>
        /// Reapplies the height rule at the entity's current X and Z, used after any height setting
        /// changes.
        /// </summary>
        public void UpdatePosition() => SetPosition(GetWorldPosition());

        /// <summary>
        /// The position is set first, with its height replaced, and the world rotation is applied
        /// afterwards.
        /// </summary>
        public void SetPositionRotation(Vector3 newPosition, Quaternion newRotation)
        {
            SetPosition(newPosition);
            entity.transform.SetWorldRotation(newRotation);
        }

        public void SetPosition(Vector3 newPosition)
        {
            // The caller's Y is discarded: a request for (1, 0.5, 2) with a calibrated height of
            // 1.2 places the entity at (1, 1.2, 2).
            newPosition.Y = GetHeightFromFloor();
            entity.transform.SetWorldPosition(newPosition);
        }

        /// <summary>
        /// Only rotates Center, without translation, whereas TransformPosition adds Center to the
        /// local point and then applies the full transform.
        /// </summary>
        public Vector3 GetOrientedCenter() => entity.transform.rotation.MultiplyWithVector(Center);
        public Vector3 TransformPosition(Vector3 localPosition) => entity.transform.TransformPoint(Center + localPosition);
        public Quaternion TransformRotation(Quaternion localRotation) => entity.transform.rotation * localRotation;
        public Vector3 TransformVector( Vector3 direction ) => entity.transform.rotation.MultiplyWithVector( direction );
        public Vector3 InverseTransformVector(Vector3 worldDirection) => entity.transform.InverseTransformDirection(worldDirection);
        /// <summary>
        /// True when the entity's rotated up axis has a negative world Y component.
        /// </summary>
        public bool IsUpsideDown() => TransformVector(Vector3.UnitY).Y < 0;       // v3.5.0: BR-2988

        /// <summary>
        /// Puts Center's components in the fourth column of an otherwise identity matrix;
        /// GetLocalToWorldMatrix combines it with the entity's matrix.
        /// </summary>
        [IgnoreMember]
        private Matrix4x4 _localMatrix =>
            new Matrix4x4(  1, 0, 0, Center.X,
                            0, 1, 0, Center.Y,
                            0, 0, 1, Center.Z,
                            0, 0, 0, 1 );
        public Matrix4x4 GetLocalToWorldMatrix() => entity.transform.localToWorldMatrix * _localMatrix;

        #endregion

        #region Calibration
        public void SetActiveResidualVolume( string id )
        {
            if (!_residualVolumes.ContainsKey( id ))
            {
                // The volume spans twice the current MaximumRange, and its size argument is that
                // span divided by the cell density and rounded: 9.6 / 0.2 gives 48.
                float maxSize = MaximumRange * 2;
                int size = Mathf.RoundToInt( maxSize / RESIDUAL_VOLUME_DENSITY );
                _residualVolumes[ id ] = new Volume( maxSize, size );
            }
            _activeResidualVolume = _residualVolumes[ id ];
        }

        [ExposedMethod]
        public void ResetResidualVolume()
        {
            // Clears only the active volume; other stored volumes and all residual trails are
            // kept.
            _activeResidualVolume.ClearAllValues();
        }

        internal void RecordDiagnosticsData( Guid guid, Vector3 position, float residual )
        {
            // NOTE: Unoptimized way for visuals
            float normalizedResidual = Mathf.InverseLerp(0, RESIDUAL_THRESHOLD_UNUSEABLE_PERCENT, residual);
            // Normalizes against the unusable threshold, so a residual of 12 becomes 12 / 25 =
            // 0.48 before going to both recorders.
            RecordResidualTrail(guid, position, normalizedResidual);
            RecordResidualVolume(position, residual, normalizedResidual);
        }

        internal void RecordResidualTrail(Guid guid, Vector3 position, float normalizedResidual)
        {
            if (_residualTrails.TryGetValue( guid, out Trail trail ))
            {
                // A sample is appended only when it lies more than 0.02 from the trail's last
                // point, which keeps a stationary sensor from filling its trail.
                if (EntityMathematics.Extensions.NumericsExtension.Magnitude( trail.Last() - position ) > 0.02f)
                {
                    trail.Add( position, normalizedResidual );
                }
            }
            else // Create
            {
                // The first sample for a new guid is always recorded.
                trail = new Trail( 100 );
                trail.Add( position, normalizedResidual );
                _residualTrails.Add( guid, trail );
            }
        }

        internal void RecordResidualVolume( Vector3 position, float residual, float normalizedResidual )
        {
            // Samples arrive in world space and are converted into the entity's local space, the
            // same space DrawResidualVolume maps back with localToWorldMatrix.
            Vector3 localPosition = entity.transform.InverseTransformPoint( position );
            if (residual <= 0.0f ||              // Edge case where the Emitter is clipping the coil circumference
                !_activeResidualVolume.Contains( localPosition )) {
                return;
            }

            int idx = _activeResidualVolume.GetNearestIndex( localPosition );
            float curValue = _activeResidualVolume.GetValue( idx );
            // Each cell keeps the worst normalized residual seen so far; lower later samples never
            // overwrite it.
            if (normalizedResidual > curValue) {
                _activeResidualVolume.SetValue( idx, normalizedResidual );
            }
        }
        #endregion Calibration

        #region Gizmo

        /// <summary>
        /// Draws the coil's range shells where they meet the floor, its axes, compass markers and
        /// residual diagnostics; the axes and floor arcs only appear while the entity is selected.
        /// </summary>
        public void OnGizmoDraw( bool entityIsSelected )
        {
            // Coil Space
            Vector3 coilPosition = entity.transform.TransformPoint( Center );
            float coilHeight = coilPosition.Y;
            Vector3 coilFloorPosition = new Vector3( coilPosition.X, 0, coilPosition.Z );
            // The absolute height lets a coil below the floor plane produce the same floor circles
            // as one above it.
            float height = Mathf.Abs( coilHeight );
            float innerArc = 180.0f, outterArc = 180.0f;

            Quaternion coilRotation = entity.transform.rotation;
            Vector3 coilForward = coilRotation.MultiplyWithVector( Vector3.UnitZ );
            // Flattening the forward vector keeps the floor arcs oriented horizontally even when
            // the coil is tilted.
            coilForward.Y = 0;

            if (height < MinimumRange)
            {
                // Radius of the circle where the minimum range sphere meets the floor: with
                // MinimumRange 0.53 and height 0.28, the root of 0.2809 - 0.0784 gives 0.45.
                float horizontalDisToCoilSpace = (float)Math.Sqrt( MinimumRange * MinimumRange - height * height );
                EntityGizmoShapes.Arc( "inner", coilFloorPosition, Vector3.UnitY, coilForward, horizontalDisToCoilSpace, 
                    -180f, 180f, Color.yellow, 33 );
                // Angle between straight down and the point on the floor circle; it bounds the
                // inner floor arc drawn when the entity is selected, mirrored as 180 minus it for
                // a coil below the floor.
                innerArc = ( Vector3.UnitY * -MinimumRange ).Angle( new Vector3( horizontalDisToCoilSpace, height, 0 ) );
                if (coilPosition.Y < 0)
                {
                    innerArc = 180 - innerArc;
                }
            }
            // The same computation for the maximum range; when the coil is higher than a range,
            // that floor circle is skipped and its arc stays at 180.
            if (height < MaximumRange)
            {
                float horizontalDisToSafeCoilSpace = (float)Math.Sqrt( MaximumRange * MaximumRange - height * height );
                EntityGizmoShapes.Arc( "outter", coilFloorPosition, Vector3.UnitY, coilForward, horizontalDisToSafeCoilSpace, 
                    -180f, 180f, Color.yellow, 33 );
                outterArc = ( Vector3.UnitY * -MaximumRange ).Angle( new Vector3( horizontalDisToSafeCoilSpace, height, 0 ) );
                if (coilPosition.Y < 0)
                {
                    outterArc = 180 - outterArc;
                }
            }

            // Half the minimum range sets both the compass marker's offset beyond the maximum
            // range and the length of its chevron arms.
            float min_range = MinimumRange, min_range_hand = MinimumRange / 2.0f;
            // The geomagnetic sample is rotated by the entity's rotation into world space before
            // it is drawn as a line from the coil.
            Vector3 magnetorquerDirVector = TransformVector(GeomagneticSample);

            // No need to draw gizmos if the entity is unselected
            if (entityIsSelected)
            {
                // Draw floor shapes
                EntityGizmoShapes.Arc( "innerfloor", coilPosition, coilForward, Vector3.UnitY, MinimumRange, 
                    -innerArc, innerArc, Color.yellow, 33 );
                EntityGizmoShapes.Arc( "outterfloor", coilPosition, coilForward, Vector3.UnitY, MaximumRange, 
                    -outterArc, outterArc, Color.yellow, 33 );

                // Coil Space Visuals
                EntitiesGizmo.DrawLine( "", coilPosition + coilRotation.MultiplyWithVector( Vector3.UnitY ) * min_range, 
                    coilPosition + coilRotation.MultiplyWithVector( Vector3.UnitY ) * MaximumRange, Color.green );
                // Each local axis gets a segment on both sides running from the minimum to the
                // maximum range, leaving the area inside the minimum range empty: green for Y,
                // blue for Z, red for X.
                EntitiesGizmo.DrawLine( "", coilPosition - coilRotation.MultiplyWithVector( Vector3.UnitY ) * min_range, 
                    coilPosition - coilRotation.MultiplyWithVector( Vector3.UnitY ) * MaximumRange, Color.green );

                EntitiesGizmo.DrawLine( "", coilPosition - coilRotation.MultiplyWithVector( Vector3.UnitZ ) * min_range, 
                    coilPosition - coilRotation.MultiplyWithVector( Vector3.UnitZ ) * MaximumRange, Color.blue );
                EntitiesGizmo.DrawLine( "", coilPosition + coilRotation.MultiplyWithVector( Vector3.UnitZ ) * min_range, 
                    coilPosition + coilRotation.MultiplyWithVector( Vector3.UnitZ ) * MaximumRange, Color.blue );

                EntitiesGizmo.DrawLine( "", coilPosition + coilRotation.MultiplyWithVector( Vector3.UnitX ) * min_range, 
                    coilPosition + coilRotation.MultiplyWithVector( Vector3.UnitX ) * MaximumRange, Color.red );
                EntitiesGizmo.DrawLine( "", coilPosition - coilRotation.MultiplyWithVector( Vector3.UnitX ) * min_range, 
                    coilPosition - coilRotation.MultiplyWithVector( Vector3.UnitX ) * MaximumRange, Color.red );

                EntitiesGizmo.DrawLine("", coilPosition, coilPosition + magnetorquerDirVector, ELECTRICBLUE);
                EntitiesGizmo.DrawSphere("center", coilPosition, 0.02f, ELECTRICBLUE );
            }

            // Compass visuals
            Quaternion compassRotation = QuaternionExtensions.LookRotation(Vector3.UnitY, coilRotation.MultiplyWithVector(Vector3.UnitZ)) * NumericsExtension.Euler( -90, 0, 0 );
            // The marker sits in the coil's forward direction on the floor, 4.8 + 0.265 = 5.065
            // from the coil with default ranges.
            Vector3 compassMarker = coilFloorPosition + compassRotation.MultiplyWithVector(Vector3.UnitZ) * (MaximumRange + min_range_hand);
            // These two lines form a chevron at the marker, each arm half the minimum range long
            // in both directions.
            EntitiesGizmo.DrawLine("", compassMarker, compassMarker + compassRotation.MultiplyWithVector(new Vector3(-min_range_hand, 0, -min_range_hand)), Color.yellow);
            EntitiesGizmo.DrawLine("", compassMarker, compassMarker + compassRotation.MultiplyWithVector(new Vector3(min_range_hand, 0, -min_range_hand)), Color.yellow);

            // Magnotorquer Compass visuals
            if (magnetorquerDirVector.LengthSquared() > 0.01f)
            {
                // Only drawn when the geomagnetic vector's squared length exceeds 0.01, that is,
                // when it is longer than 0.1; it mirrors the forward compass but follows the
                // geomagnetic direction.
                Quaternion magnetorquerCompassRotation = QuaternionExtensions.LookRotation(Vector3.UnitY, magnetorquerDirVector) * NumericsExtension.Euler( -90, 0, 0 );
                Vector3 magnetorquerCompassMarker = coilFloorPosition + magnetorquerCompassRotation.MultiplyWithVector(Vector3.UnitZ) * (MaximumRange + min_range_hand);
                EntitiesGizmo.DrawLine("", magnetorquerCompassMarker, magnetorquerCompassMarker + magnetorquerCompassRotation.MultiplyWithVector(new Vector3(-min_range_hand, 0, -min_range_hand)), ELECTRICBLUE);
                EntitiesGizmo.DrawLine("", magnetorquerCompassMarker, magnetorquerCompassMarker + magnetorquerCompassRotation.MultiplyWithVector(new Vector3(min_range_hand, 0, -min_range_hand)), ELECTRICBLUE);
            }


            // Trails and volume are drawn whether or not the entity is selected; each method
            // checks its own visibility flag.
            DrawResidualTrails();
            DrawResidualVolume();
        }

        public void DrawResidualTrails()
        {
            if (!IsResidualTrailsVisible) return;

            foreach (var pair in _residualTrails)
            {
                // Every stored trail is drawn with the same green and red pair, used with the
                // normalized residuals recorded per point.
                pair.Value.Draw( Color.green, Color.red );
            }
        }

        public void DrawResidualVolume()
        {
            if (!IsResidualVolumeVisible) return;

            // Uses the entity's localToWorldMatrix, matching the local space in which
            // RecordResidualVolume stored samples, and passes the threshold and draw type to
            // VolumeHelper.
            VolumeHelper.DrawVolume( _activeResidualVolume, 
                entity.transform.localToWorldMatrix, Color.green, Color.red, ResidualVolumeThreshold, 
                ResidualVolumeDrawType );
        }

        #endregion
    }
}
