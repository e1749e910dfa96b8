/*
 * Records a skeletal live-input source into curves: a definition frame with per-joint id, parent,
 * position and rotation, a dynamic frame with per-joint poses, a frame-number curve and two
 * foot-contact flags. OnPrepareCache resolves the humanoid and both frame components and creates
 * one set of curves per joint, naming each curve with the joint's index; it fails if anything is
 * missing. OnRecordComponent keys both frames, whereas OnRecordFrame keys only the dynamic frame
 * and foot contacts, reading from the live component. When recording finishes, repeated keys are
 * removed from the two boolean foot-contact curves.
 */
using Entities;
using Entities.Animation.Actions;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;

using Entities.Helper;
using EntityTypes;
using EntityTypes.LiveInputFrames;

namespace Entities.Animation.Actions.LiveFrameCache
{
    public class SkeletalFrameCache : BaseLiveFrameCache
    {
        /// <summary>
        /// Used as the preallocated key count and the resize step for per-frame curves; the
        /// definition curves use 1 for both instead.
        /// </summary>
        const int NUMBER_OF_PREALLOC_KEYS = 6000;
        
        /// <summary>
        /// Both arrays are indexed by joint, sized to their frame's joint count at prepare time,
        /// and reused when that count is unchanged.
        /// </summary>
        FrameCurves[] _definitionCurves;
        FrameCurves[] _dynamicCurves;

        /// <summary>
        /// Paths returned when the foot-contact curves were created, exposed so that callers can
        /// address those curves.
        /// </summary>
        public string leftFootContactPath { get; private set; }
        public string rightFootContactPath { get; private set; }

        FloatCurve _leftFootContact;
        FloatCurve _rightFootContact;
        FloatCurve _frameNumberCurve;
        
        protected override void OnFreeCache()
        {
            _definitionCurves = null;
            _dynamicCurves = null;
            
            _frameNumberCurve = null;
            _leftFootContact = null;
            _rightFootContact = null;
        }

        protected override bool OnPrepareCache(AddCurveToActionOptions options)
        {
            var component = (SkeletalLiveInputComponent) options.component;
            var animatableComponent = options.animatableComponent;
            
            var skeletalFrameData   = component.entity.GetComponentInChildren<HumanoidComponent>();
            // Links on the component are filled in only when they are unset, so existing
            // assignments are kept. The frames are looked up as immediate children named
            // definitionFrame and dynamicFrame.
            if(component.humanoid.component == null)
                component.humanoid.component = skeletalFrameData;             
            
            if(component.definitionFrame.component == null)
                component.definitionFrame.component = component.entity.FindImmediateChild("definitionFrame")?.GetComponent<SkeletalFrameComponent>();            
            
            if(component.dynamicFrame.component == null)
                component.dynamicFrame.component = component.entity.FindImmediateChild("dynamicFrame")?.GetComponent<SkeletalFrameComponent>();

            var definitionFrame = component.definitionFrame.component;
            var dynamicFrame = component.dynamicFrame.component;
            
            // Returning false reports that the cache could not be prepared.
            if(definitionFrame == null || dynamicFrame == null || skeletalFrameData == null)
                return false; // Fail pass because some delegates are null
            
            // A definition frame with no joints leaves nothing to describe, so preparation fails
            // in that case too.
            if(definitionFrame.joints.Length == 0)                         
                return false;

            options.numberOfAllocKeys = NUMBER_OF_PREALLOC_KEYS;
            leftFootContactPath  = AddBoolCurveToAction(out _leftFootContact,  "left_foot_contact",  options);
            rightFootContactPath = AddBoolCurveToAction(out _rightFootContact, "right_foot_contact", options);
            
            
            var componentPaths = animatableComponent.GetPathsForAnimationTargets();

            // Definition curves start with one key and grow one key at a time.
            options.component = definitionFrame;
            options.numberOfAllocKeys = 1;
            options.resizeAlignment = 1;
            
            if (_definitionCurves == null || _definitionCurves.Length != definitionFrame.joints.Length)
                _definitionCurves = new FrameCurves[definitionFrame.joints.Length];
    
            // Create curves for definition
            for (int i = 0, length = definitionFrame.joints.Length; i < length; ++i)
            {
                ref FrameCurves frame = ref _definitionCurves[i];
                // The joint index becomes the curve name suffix; for example, joint 3 gets id,
                // parentId, position and rotation curves, each suffixed with 3.
                var suffix = i.ToString();

                CreateCurveDyn("id",             suffix, ref frame.id,       componentPaths, options);
                CreateCurveDyn("parentId",       suffix, ref frame.parentId, componentPaths, options);
                CreateCurveDyn("position",       suffix, ref frame.position, componentPaths, options);
                CreateCurveDyn("rotation",        suffix, ref frame.rotation, componentPaths, options);
            }

            // Dynamic joints get only position and rotation curves, so their id and parentId stay
            // null and KeyFrameCurves skips them.
            options.component = dynamicFrame;
            options.numberOfAllocKeys = NUMBER_OF_PREALLOC_KEYS;
            options.resizeAlignment = NUMBER_OF_PREALLOC_KEYS;
            SampledFloatCurveToAction(out _frameNumberCurve, "frameNumber", options);

            if (_dynamicCurves == null || _dynamicCurves.Length != dynamicFrame.joints.Length)
                _dynamicCurves = new FrameCurves[dynamicFrame.joints.Length];    
                
            // Create curves for dynamic
            for (int i = 0, length = dynamicFrame.joints.Length; i < length; ++i)
            {
                ref FrameCurves frame = ref _dynamicCurves[i];
                var suffix = i.ToString();
                
                SampledCurveDyn("position", suffix, ref frame.position, componentPaths, options);
                SampledCurveDyn("rotation", suffix, ref frame.rotation, componentPaths, options);
            }

            return true;
        }

        /// <summary>
        /// Keys a full snapshot from the live component, including the definition frame. It does
        /// nothing if the synced root has no SkeletalLiveInputComponent.
        /// </summary>
        protected override void OnRecordComponent(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex)
        {
            var liveInputComponent = syncedRootEntity.GetComponentInChildren<SkeletalLiveInputComponent>();
            if(liveInputComponent == null)
                return;

            var options = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex);
            
            // Setup
            var definitionFrame = liveInputComponent.definitionFrame.component;
            options.skipKeyReducer = false;
            
            KeyFrameCurves(options, definitionFrame, _definitionCurves);
            
            // Dynamic Frame Data
            var dynamicFrame = liveInputComponent.dynamicFrame.component;
            options.skipKeyReducer = true;
            // The frame number is stored as a float, which holds integers exactly only up to
            // 16,777,216.
            FCurveUtils.AddKeyEx(_frameNumberCurve, (float)dynamicFrame.frameNumber, options);
            
            KeyFrameCurves(options, dynamicFrame, _dynamicCurves);
            
            options.skipKeyReducer = false;
            FCurveUtils.AddKeyEx(_leftFootContact, liveInputComponent.left_foot_contact, options);
            FCurveUtils.AddKeyEx(_rightFootContact, liveInputComponent.right_foot_contact, options);            
        }

        /// <summary>
        /// The frame argument is not read. Values come from the live component's dynamic frame, and
        /// fraction is passed into the key options.
        /// </summary>
        protected override void OnRecordFrame(Entity syncedRootEntity, TimeLong timeStamp, int timeStampIndex, BaseLiveInputFrame frame, double fraction = 1.0)
        {
            var liveInputComponent = syncedRootEntity.GetComponentInChildren<SkeletalLiveInputComponent>();
            if(liveInputComponent == null)
                return;
            
            var options = new FCurveUtils.AddKeyOptions(timeStamp, timeStampIndex, fraction: fraction);
            
            // Dynamic Frame Data
            var dynamicFrame = liveInputComponent.dynamicFrame.component;
            options.skipKeyReducer = true;
            FCurveUtils.AddKeyEx(_frameNumberCurve, (float)dynamicFrame.frameNumber, options);
            
            KeyFrameCurves(options, dynamicFrame, _dynamicCurves);
            
            options.skipKeyReducer = false;
            FCurveUtils.AddKeyEx(_leftFootContact, liveInputComponent.left_foot_contact, options);
            FCurveUtils.AddKeyEx(_rightFootContact, liveInputComponent.right_foot_contact, options);
        }       
        protected override void OnRecordingFinished(TimeLong duration)
        {
            // Optimization:
            // Remove duplicate status for boolean curves.
            BooleanCurveSegmentManager.RemoveDublicateKeys(_leftFootContact);
            BooleanCurveSegmentManager.RemoveDublicateKeys(_rightFootContact);
        }
        
        /// <summary>
        /// Keys each joint of frameComponent into the curve entry at the same index, so the curves
        /// array must be at least as long as the joint array. Null curves are skipped, which lets
        /// dynamic entries without id or parentId pass through.
        /// </summary>
        void KeyFrameCurves(FCurveUtils.AddKeyOptions options, SkeletalFrameComponent frameComponent, FrameCurves[] curves)
        {
            for (int i = 0, length = frameComponent.joints.Length; i < length; ++i)
            {
                SkeletalFrameComponent.JointData jointData = frameComponent.joints[i];
                ref FrameCurves frameCurve = ref curves[i];
                
                var idCurve = frameCurve.id;
                if(idCurve != null)
                    FCurveUtils.AddKeyEx(idCurve, (float)jointData.id, options);

                var parentIdCurve = frameCurve.parentId;
                if(parentIdCurve != null)
                    FCurveUtils.AddKeyEx(parentIdCurve, (float)jointData.parentId, options);

                var posCurve = frameCurve.position;
                if(posCurve != null) 
                    FCurveUtils.AddKeyEx(posCurve, jointData.position, options);

                var rotCurve = frameCurve.rotation;
                if(rotCurve != null)
                    FCurveUtils.AddKeyEx(rotCurve, jointData.rotation, options); 
            } 
        }
        
        /// <summary>
        /// One joint's curves; dynamic entries fill only position and rotation.
        /// </summary>
        struct FrameCurves
        {
            public FloatCurve id;
            public FloatCurve parentId;
            public Vector3Curve position;
            public QuaternionCurve rotation;
        }
    }
}
