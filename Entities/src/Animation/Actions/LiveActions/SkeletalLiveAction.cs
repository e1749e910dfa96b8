/*
 * Builds the constraints that link a live skeletal input to a target character and keeps their
 * component paths current for a given input and character pair. It also sets up recording and the
 * layer that receives a recording. InitializeConstraints creates seven constraints once and adds
 * them, with an animatable reference, to bundled add commands. CheckConstraintsOnPair later finds
 * each constraint by type and rewrites its paths through BundleCommandsHelper.
 * PrepareRecordingFrameCacheInternal and ApplyRecordedActionIntoANewLayerAction share
 * recordingFrameCache, and the layer's foot contact shortcuts are taken from it.
 */
using System.Collections.Generic;
using Entities.Animation.AnimatablePaths;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Animation.Actions.LiveFrameCache;
using Entities.Animation.AnimXCurves;
using Entities.ExposedDetails;
using Entities.Helper;
using Entities.Persistence;
using EntityMathematics;
using EntityTypes;
using Newtonsoft.Json;
using Serilog;

namespace Entities.Animation.Actions.LiveActions
{
	[MessagePack.MessagePackObject]
	public class SkeletalLiveAction : BodyCaptureLiveAction
	{
		[MessagePack.IgnoreMember]
		public override bool HasDirectDataAssignment { get { return true; } }

		public SkeletalLiveAction(string name, string deviceID, int pluginID) :base(name, deviceID, pluginID) { }

		protected override void PrepareRecordingFrameCacheInternal()
		{
			CreateRecordingAction();

			// The reference is keyed "Skeletal" and carries no component.
			recordingAction.AddReference("Skeletal", null);

			// The cache is built from the live target's own entity, using its AnimatableComponent
			// and SkeletalLiveInputComponent with samplingRate 50.
			recordingFrameCache = new SkeletalFrameCache();
			var addCurveOptions = new AddCurveToActionOptions()
			{
				animatableComponent =liveTargetReference.component.entity.GetComponent<AnimatableComponent>(),
				liveAction = this,
				recordingAction = recordingAction,
				component = liveTargetReference.component.entity.GetComponent<SkeletalLiveInputComponent>(),
				samplingRate = 50
			};
			// When TryPrepareRecordingCurvesCache reports failure, the new frame cache is freed at
			// once.
			if (!recordingFrameCache.TryPrepareRecordingCurvesCache(addCurveOptions))
			{
				FreeRecordingFrameCache();
			}
		}

		public override void ApplyRecordedActionIntoANewLayerAction(
			ActorClip actorClip,
			BaseTimeActionLayer layer,
			TimeAction newLayerAction,
			TimeLong recordingLength)
		{
			// The base version runs before the shortcuts and constraints below are set on the
			// layer.
			base.ApplyRecordedActionIntoANewLayerAction(actorClip, layer, newLayerAction, recordingLength);

			// This assumes the recording was prepared by this class; if the cache was freed,
			// skeletalFrameCache is null and no foot contact shortcuts are added.
			var skeletalFrameCache = recordingFrameCache as SkeletalFrameCache;

			// Add foot contact curves shortcuts to the layer
			layer.curveShortcuts.Clear();
			// Shortcuts are cleared whether or not the cache exists, so without a cache the layer
			// ends up with none.
			if (skeletalFrameCache != null)
			{
				// Left and right shortcuts point at the cache's contact paths under
				// liveTargetReferenceKey, each with its own uint value.
				layer.curveShortcuts.Add(new CurveReference("Left Foot", liveTargetReferenceKey, skeletalFrameCache.leftFootContactPath, 0xBBFF0000u));
				layer.curveShortcuts.Add(new CurveReference("Right Foot", liveTargetReferenceKey, skeletalFrameCache.rightFootContactPath, 0xBB00FF00u));
			}

			// The layer is expected to hold an animatable keyed MAIN_TARGET_REFERENCE_KEY, and
			// that target's entity receives both constraints below.
			var animatableReference = layer.animatables.Find(a => a.key == MAIN_TARGET_REFERENCE_KEY);
			var mainTarget = animatableReference.target.component.entity;

			// The layer's locomotion constraint does not apply in the layer immediately and starts
			// with enforcement 0, unlike the action's own copy made in InitializeConstraints.
			var locomotionConstraint = layer.AddConstraintIfNotExist<LocomotionLegacyConstraint>(mainTarget);
			locomotionConstraint.ApplyInLayerImmediately = false;
			locomotionConstraint.enforcement = 0;

			// The toe bend constraint is added for the same entity with no settings changed.
			layer.AddConstraintIfNotExist<ToeBendConstraint>(mainTarget);
		}

		public override void InitializeConstraints(string animatableKey, BaseLiveInputComponent liveInputComponent, List<object> bundledCommands)
		{
			// Both the animatable and humanoid components are taken from the live input's own
			// entity.
			var animatableComponent = liveInputComponent.entity.GetComponent<AnimatableComponent>();

			var humanoidComponent = liveInputComponent.entity.GetComponent<HumanoidComponent>();

			// The animatable reference is added once per key; when bundledCommands is given, the
			// add is recorded as a property path ending "#Add" followed by an array holding the
			// new reference.
			if (FindReference(animatableKey) == null)
			{
				var animatableRef = AddReference(animatableKey, animatableComponent);
				if (bundledCommands != null)
				{
					bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "animatables") + "#Add");
					bundledCommands.Add(new[]
					{
						animatableRef
					});
				}
			}

			// Add Skeletal link
			var skelLinkConstraint = new SkeletalLiveInputConstraint();
			// Only this constraint gets its paths here: it is constrained on the humanoid and
			// reads from the live input component, both under animatableKey, while the others are
			// wired in CheckConstraintsOnPair.
			skelLinkConstraint.SetComponentReference(animatableComponent.GetPathForComponent(humanoidComponent), animatableKey);
			skelLinkConstraint.skeletalSource.SetPath(animatableKey, animatableComponent.GetPathForComponent(liveInputComponent));
			
			AddConstraint(skelLinkConstraint);

			// Add retarget constraint
			var retargetConstraint = new HumanoidRetargetingConstraint();

			AddConstraint(retargetConstraint);

			// Add Actor profile constraint
			var actorProfileConstraint = new ConformActorProfileConstraint();

			AddConstraint(actorProfileConstraint);

			// This copy applies in the layer at once, while the layer copy set in
			// ApplyRecordedActionIntoANewLayerAction does not.
			var locomotionConstraint = new LocomotionLegacyConstraint()
			{
				ApplyInLayerImmediately = true,
			};

			AddConstraint(locomotionConstraint);

			// Added inactive, but it still exists, so CheckConstraintsOnPair can find it and wire
			// its paths.
			var treadmillConstraint = new TreadmillConstraint()
			{
				isConstraintActive = false
			};

			AddConstraint(treadmillConstraint);

			var toeBendConstraint = new ToeBendConstraint();

			AddConstraint(toeBendConstraint);

			var rootTrackerConstraint = new RootTrackerConstraint();

			AddConstraint(rootTrackerConstraint);

			// Commands are bundled as pairs of command key and a one-element array, one pair per
			// constraint, in the order the constraints were added; a null list skips bundling, but
			// the constraints are still added.
			if (bundledCommands != null)
			{
				var commandKey = ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "constraints", "containers") + "#Add";

				bundledCommands.AddRange(new object[]
				{commandKey, new[]
					{
						skelLinkConstraint
					}, commandKey, new[]
					{
						retargetConstraint
					}, commandKey, new[]
					{
						actorProfileConstraint
					}, commandKey, new[]
					{
						locomotionConstraint
					}, commandKey, new[]
					{
						treadmillConstraint
					}, commandKey, new[]
					{
						toeBendConstraint
					}, commandKey, new[]
					{
						rootTrackerConstraint
					}
				});
			}
		}

		public override void CheckConstraintsOnPair(
			string animatableKey,
			string animatableKey2,
			BaseClip clip,
			BaseLiveInputComponent liveInputComponent,
			NewtonComponent newtonComponent,
			List<object> bundledCommands)
		{
			// Unlike in InitializeConstraints, bundledCommands must not be null here, because the
			// reference add is bundled without a check.
			var animatableComponent = liveInputComponent.entity.GetComponent<AnimatableComponent>();
			// The clip's first layer using this action is passed to every bundle helper call
			// below.
			var nonHybridLayer = clip.GetFirstLayerUsingAction(this);
			var humanoidComponent = liveInputComponent.entity.GetComponent<HumanoidComponent>();
			var targetCharacterHumanoid = newtonComponent.humanoidComponent;

			if (FindReference(animatableKey) == null)
			{
				var animatableRef = AddReference(animatableKey, animatableComponent);
				bundledCommands.Add(ExposedPropertyFactory.BuildUniquePropertyTargetPath(this, "animatables") + "#Add");
				bundledCommands.Add(new[]
				{
					animatableRef
				});
			}

			// Ensure Skelink constraint is valid
			var skelinkConstraint = GetFirstConstraintByType(typeof(SkeletalLiveInputConstraint)) as SkeletalLiveInputConstraint;

			// Each field is passed to TrySetAndBundleConstraintValue by member and field name and
			// then set directly, so the constraint holds the new key and path whatever the helper
			// did; the lookup above expects InitializeConstraints to have added the constraint,
			// since as yields null otherwise.
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, skelinkConstraint, "constrainedComponent", "animatableKey", animatableKey, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, skelinkConstraint, "constrainedComponent", "componentPath", animatableComponent.GetPathForComponent(humanoidComponent), bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, skelinkConstraint, "skeletalSource", "animatableKey", animatableKey, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, skelinkConstraint, "skeletalSource", "componentPath", animatableComponent.GetPathForComponent(liveInputComponent), bundledCommands);

			skelinkConstraint.SetComponentReference(animatableComponent.GetPathForComponent(humanoidComponent), animatableKey);
			skelinkConstraint.skeletalSource.SetPath(animatableKey, animatableComponent.GetPathForComponent(liveInputComponent));

			// Ensure retargeting constraint is valid
			var retargetConstraint = GetFirstConstraintByType(typeof(HumanoidRetargetingConstraint)) as HumanoidRetargetingConstraint;

			// Retargeting reads from the live humanoid under animatableKey and is constrained on
			// the character's humanoid under MAIN_TARGET_REFERENCE_KEY, whose path comes from the
			// newton component's own animatable component.
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, retargetConstraint, "constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, retargetConstraint, "constrainedComponent", "componentPath", newtonComponent.animatableComponent.GetPathForComponent(targetCharacterHumanoid), bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, retargetConstraint, "sourceComponent", "animatableKey", animatableKey, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, retargetConstraint, "sourceComponent", "componentPath", animatableComponent.GetPathForComponent(humanoidComponent), bundledCommands);

			retargetConstraint.constrainedComponent.SetPath(MAIN_TARGET_REFERENCE_KEY, newtonComponent.animatableComponent.GetPathForComponent(targetCharacterHumanoid));
			retargetConstraint.sourceComponent.SetPath(animatableKey, animatableComponent.GetPathForComponent(humanoidComponent));

			// Ensure CS constraint is valid
			var targetCharacterProfilePath = newtonComponent.animatableComponent.GetPathForComponent(newtonComponent.actorProfileComponent);
			var conformActorProfileConstraint = GetFirstConstraintByType(typeof(ConformActorProfileConstraint)) as ConformActorProfileConstraint;

			// Same source as retargeting, but constrained on the character's actor profile
			// component instead of its humanoid.
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, conformActorProfileConstraint, "constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, conformActorProfileConstraint, "constrainedComponent", "componentPath", targetCharacterProfilePath, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, conformActorProfileConstraint, "sourceComponent", "animatableKey", animatableKey, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, conformActorProfileConstraint, "sourceComponent", "componentPath", animatableComponent.GetPathForComponent(humanoidComponent), bundledCommands);

			conformActorProfileConstraint.constrainedComponent.SetPath(MAIN_TARGET_REFERENCE_KEY, targetCharacterProfilePath);
			conformActorProfileConstraint.sourceComponent.SetPath(animatableKey, animatableComponent.GetPathForComponent(humanoidComponent));

			// Ensure locomotion constraint is valid
			var targetCharacterHumanPath = newtonComponent.animatableComponent.GetPathForComponent(newtonComponent.humanoidComponent);
			var locomotionConstraint = GetFirstConstraintByType(typeof(LocomotionLegacyConstraint)) as LocomotionLegacyConstraint;


			// Locomotion has only a constrained side, the character humanoid, which is the same
			// component as targetCharacterHumanoid above.
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, locomotionConstraint, "constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, locomotionConstraint, "constrainedComponent", "componentPath", targetCharacterHumanPath, bundledCommands);

			locomotionConstraint.SetComponentReference(targetCharacterHumanPath, MAIN_TARGET_REFERENCE_KEY);

			// Ensure treadmill constraint is valid
			var targetCharacterPath = newtonComponent.animatableComponent.GetPathForComponent(newtonComponent);
			var treadmillConstraint = GetFirstConstraintByType(typeof(TreadmillConstraint)) as TreadmillConstraint;

			// Treadmill, toe bend and root tracker are all constrained on the path of the newton
			// component itself rather than on its humanoid.
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, treadmillConstraint, "constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, treadmillConstraint, "constrainedComponent", "componentPath", targetCharacterPath, bundledCommands);

			treadmillConstraint.SetComponentReference(targetCharacterPath, MAIN_TARGET_REFERENCE_KEY);

			// Ensure toe bend constraint is valid
			var toeBendConstraint = GetFirstConstraintByType(typeof(ToeBendConstraint)) as ToeBendConstraint;

			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, toeBendConstraint, "constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, toeBendConstraint, "constrainedComponent", "componentPath", targetCharacterPath, bundledCommands);

			toeBendConstraint.SetComponentReference(targetCharacterPath, MAIN_TARGET_REFERENCE_KEY);

			// Ensure rootTracker is valid
			var rootTrackerConstraint = GetFirstConstraintByType(typeof(RootTrackerConstraint)) as RootTrackerConstraint;

			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, rootTrackerConstraint, "constrainedComponent", "animatableKey", MAIN_TARGET_REFERENCE_KEY, bundledCommands);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, rootTrackerConstraint, "constrainedComponent", "componentPath", targetCharacterPath, bundledCommands);

			rootTrackerConstraint.SetComponentReference(targetCharacterPath, MAIN_TARGET_REFERENCE_KEY);
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, rootTrackerConstraint, "trackerSource", "animatableKey", animatableKey, bundledCommands);
			// The tracker source path is built from the TrackerComponent type rather than from a
			// component instance, and sits under the live input's animatableKey.
			BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, nonHybridLayer, this, rootTrackerConstraint, "trackerSource", "componentPath", AnimatableComponent.GetPathForComponentOfType(typeof(TrackerComponent)), bundledCommands);

			rootTrackerConstraint.trackerSource.SetPath(animatableKey, AnimatableComponent.GetPathForComponentOfType(typeof(TrackerComponent)));
		}

		public override void Dispose()
		{
		}
	}
}
