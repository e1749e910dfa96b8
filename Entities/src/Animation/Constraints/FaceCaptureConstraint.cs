/*
 * Takes blendshape weights from a FaceCaptureComponent, corrects them according to a
 * FaceCorrectionConfiguration, and writes them into the first blendshape set of the face mesh that
 * the constrained NewtonComponent references. Execute resolves both references and calls Run,
 * which calls ApplyWeights. ApplyWeights fills the reused _correctedWeights buffer through
 * CalculateCorrectionsFlow and then maps each mesh channel to a capture index by name. Corrections
 * first copy or multiply the raw values, then rescale blinks, split eye directions, sync the two
 * eyes and derive cheek, nose and mouth shapes, each step reading what the earlier ones wrote.
 * Weights use a 0 to 100 scale.
 */
namespace Entities.Animation.Constraints;

using System;
using System.Runtime.CompilerServices;
using Abstractions;
using Abstractions.Helper;
using Components;
using Components.LiveInput;
using EntityTypes.BlendShapes;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.hypFaceAPP;
using EntityMathematics;
using Helper.Debugging;
using MessagePack;
using Serilog;
using Synchronization;

/// <summary>
/// A constraint that applies corrected face capture blendshape weights to a face mesh.
/// </summary>
[MessagePackObject]
public class FaceCaptureConstraint : ComponentConstraint<NewtonComponent>
{
    /// <summary>
    /// Reference index 1; index 0 is the constrained NewtonComponent held by the base class.
    /// </summary>
    [Key("faceCapture")]
    [ExposedProperty("Face Capture")]
    public ConstraintComponentReference<FaceCaptureComponent> faceCaptureSource { get; set; } = new();

    [Key("debugDraw")]
    [ExposedProperty("Debug Draw")]
    public bool DebugDraw { get; set; } = false;

    [Key("debugRegions")]
    [ExposedProperty("Debug Regions")]
    public bool DebugDrawRegions { get; set; } = false;

    [Key("debugCollisions")]
    [ExposedProperty("Debug Collisions")]
    public bool DebugDrawCollisions { get; set; } = false;
    
    [IgnoreMember, ExposedProperty("Deformed Calculation Time")]
    public OperationTimeTracker DeformedVerticesOperationTime { get; } = new();

    public const string SET_CONFIGURATION = "set-config";

    /// <summary>
    /// Every correction step reads this on each run, so a new configuration takes effect on the
    /// next Execute.
    /// </summary>
    [Key("config")]
    [ExposedProperty("Configuration")]
    public FaceCorrectionConfiguration Configuration { get; private set; } = new();
    public event EventHandler onConfigurationChanged;

    [IgnoreMember] private static readonly ILogger s_logger = Logger.GetLogger<FaceCaptureConstraint>();
    
    /// <summary>
    /// Indexed like the capture's blendshape array and reused across runs. It starts as the shared
    /// empty array and is reallocated only when the capture's value count changes.
    /// </summary>
    [IgnoreMember]
    private float[] _correctedWeights = Array.Empty<float>();

    [IgnoreMember]
    public override int componentCount => 2;

    [IgnoreMember]
    public override string FriendlyName => "Face Capture";

    public FaceCaptureConstraint()
    {
        
    }


    /// <summary>
    /// When either reference cannot be resolved from the given animatables, the method returns
    /// without touching the mesh.
    /// </summary>
    public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, bool forceExecute = false)
    {
        var newtonComponent = constrainedComponent.GetReferencedComponent(animatables);
        if (newtonComponent == null)
        {
            return;
        }

        var faceCaptureComponent = faceCaptureSource.GetReferencedComponent(animatables);
        if (faceCaptureComponent == null)
        {
            return;
        }

        Run(faceCaptureComponent, newtonComponent);
    }

    public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
    {
        var newtonComponent = constrainedComponent.GetReferencedComponent(animatables);
        if (newtonComponent == null)
        {
            return;
        }

        var faceCaptureComponent = faceCaptureSource.GetReferencedComponent(animatables);
        if (faceCaptureComponent == null)
        {
            return;
        }

        if (newtonComponent.faceMeshComponentReference.component == null)
        {
            s_logger.Error("Constrained NewtonComponent does not carry a face mesh.");
            return;
        }

    }

    /// <summary>
    /// Callers may pass already resolved components. A NewtonComponent without a face mesh is
    /// logged as an error and skipped.
    /// </summary>
    public void Run(FaceCaptureComponent faceCaptureComponent, NewtonComponent newtonComponent)
    {
        var faceMesh = newtonComponent.faceMeshComponentReference.component;
        if (faceMesh == null)
        {
            s_logger.Error("Constrained NewtonComponent does not contain a face mesh.");
            return;
        }

        ApplyWeights(faceMesh, faceCaptureComponent);
    }

    public override bool SetComponentReference(int index,
                                               string componentpath,
                                               string animatablekey)
    {
        // Index 0 goes to the base class and index 1 sets the face capture source. Any other index
        // is logged and returns false, in line with componentCount of 2.
        switch (index)
        {
            case 0:
                return base.SetComponentReference(index, componentpath, animatablekey);

            case 1:
                faceCaptureSource.componentPath  = componentpath;
                faceCaptureSource.animatableKey = animatablekey;
                return true;

            default:
                s_logger.Information($"Index '{index}' is out of bounds");
                return false;
        }
    }

    public override bool GetComponentReference(int index,
                                               out string componentpath,
                                               out string animatablekey)
    {
        // Mirrors SetComponentReference. For an invalid index both out values are set to null.
        switch (index)
        {
            case 0:
                return base.GetComponentReference(index, out componentpath, out animatablekey);

            case 1:
                componentpath   = faceCaptureSource.componentPath;
                animatablekey   = faceCaptureSource.animatableKey;
                return true;

            default:
                s_logger.Information($"Index '{index}' is out of bounds");
                componentpath = null;
                animatablekey = null;
                return false;
        }
    }

    public override BaseConstraint Copy()
    {
        var faceCaptureConstraint                      = base.Copy() as FaceCaptureConstraint;
        // Gives the copy a separate face capture reference object, so that changing the copy's
        // path leaves this constraint's path unchanged.
        faceCaptureConstraint.faceCaptureSource          = faceCaptureSource.Copy() as ConstraintComponentReference<FaceCaptureComponent>;
        return faceCaptureConstraint;
    }

    [Syncable(SET_CONFIGURATION)]
    public void SetConfiguration(FaceCorrectionConfiguration other)
    {
        // An equal configuration is ignored, so onConfigurationChanged fires only on a real
        // change.
        if (Configuration.Equals(other))
        {
            return;
        }

        Configuration = other;
        onConfigurationChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyWeights(MeshBaseComponent faceMesh, FaceCaptureComponent faceCaptureComponent)
    {
        // Must run before the loop, because it sizes and fills _correctedWeights, which the loop
        // reads.
        CalculateCorrectionsFlow(faceCaptureComponent);

        var faceShapes = faceMesh.blendshapes[0];
        for (int k = 0; k < faceShapes.numberOfChannels; k++)
        {
            // Mesh channels are matched to capture indices by name, so the mesh's channel order
            // need not follow the capture's order. An index outside the corrected array, such as a
            // negative one, writes 0.
            int    index          = FaceShapesDefinitions.GetIndex(faceShapes.GetChannelName(k));
            float correctedValue = GetCorrectedValueByIndex(index);
            faceShapes.SetChannelDeformValue(k, correctedValue);
        }
    }

    /// <summary>
    /// These are the 'base' corrections. They have to be, to the minimum, copied from the original.
    /// </summary>
    private void PrepareCorrectionWeights(float[] blendshapeValues)
    {
        // Comparing against Array.Empty is a reference check for the initial buffer. The new array
        // must reach every enum index that SetCorrection later writes, because SetCorrection does
        // no bounds check.
        if (_correctedWeights == Array.Empty<float>() || _correctedWeights.Length != blendshapeValues.Length)
        {
            _correctedWeights = new float[blendshapeValues.Length];
        }

        if (Configuration.ApplyMultipliers)
        {
            ApplyMultipliers(blendshapeValues);
        }
        else
        {
            // Without multipliers the corrected weights start as an exact copy of the raw values.
            Array.Copy(blendshapeValues, _correctedWeights, blendshapeValues.Length);
        }
    }

    /// <summary>
    /// Here we have the order of the corrections for the normal flow of operations.
    /// </summary>
    private void CalculateCorrectionsFlow(FaceCaptureComponent faceCaptureComponent)
    {
        var blendshapeValues = faceCaptureComponent.BlendshapeValues;
        // The base weights must exist before RescaleWeights, which overwrites selected channels in
        // place.
        PrepareCorrectionWeights(blendshapeValues);
        RescaleWeights(faceCaptureComponent);
    }

    private float GetCorrectedValue(FaceShapesDefinitions.Blendshapes blendshape) => GetCorrectedValueByIndex((int)blendshape);

    private float GetCorrectedValueByIndex(int index)
    {
        // Out-of-range indices read as 0 instead of throwing.
        if (index < 0 || index >= _correctedWeights.Length)
        {
            return 0;
        }

        return _correctedWeights[index];
    }

    private void ApplyMultipliers(float[] blendshapeValues)
    {
        float browsMult = Configuration.BrowsMult;
        float eyesMult  = Configuration.EyesMult;
        float jawMult   = Configuration.JawMult;
        float mouthMult = Configuration.MouthMult;

        // Groups are tested in order and the first match wins. A channel in no group is copied
        // unchanged and unclamped. For example, a brow value of 60 with a multiplier of 2 gives
        // 120, clamped to 100.
        for (int i = 0; i < blendshapeValues.Length; i++)
        {
            var newValue = blendshapeValues[i];

            if (FaceShapesDefinitions.IsBrowLoweringGroup(i))
            {
                newValue = Mathf.Clamp(newValue * browsMult, 0, 100f);
            }
            else if (FaceShapesDefinitions.IsEyeGroup(i))
            {
                newValue = Mathf.Clamp(newValue * eyesMult, 0, 100f);
            }
            else if (FaceShapesDefinitions.IsJawGroup(i) || FaceShapesDefinitions.IsMouthGroupVertical(i))
            {
                // Jaw channels and vertical mouth channels share the jaw multiplier.
                newValue = Mathf.Clamp(newValue * jawMult, 0, 100f);
            }
            else if (FaceShapesDefinitions.IsMouthGroupSideways(i))
            {
                newValue = Mathf.Clamp(newValue * mouthMult, 0, 100f);
            }

            _correctedWeights[i] = newValue;
        }
    }

    /// <summary>
    /// Set the corrected value of a blendshape.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SetCorrection(FaceShapesDefinitions.Blendshapes shape, float value)
    {
        _correctedWeights[(int)shape] = value;
    }

    /// <summary>
    /// Decompose the "Look Up - Down" values and the "Look Left - Right" values
    /// into 4 separated values. 
    ///
    /// Since every value is between 0. to 100. I can't send negative values, so
    /// I'm sending all the positive values I need.
    /// </summary>
    private void EyeDirectionNormalize()
    {
        // Each eye's channels sit in a block of 7 indices, and baseIndex selects that block.
        for (int eye = 0; eye < 2; eye++)
        {
            int baseIndex = eye * 7;

            FaceShapesDefinitions.Blendshapes eyeLookUp    = (FaceShapesDefinitions.Blendshapes)(2 + baseIndex); // 2 , 9
            FaceShapesDefinitions.Blendshapes eyeLookDown  = (FaceShapesDefinitions.Blendshapes)(3 + baseIndex); // 3 , 10
            FaceShapesDefinitions.Blendshapes eyeLookIn    = (FaceShapesDefinitions.Blendshapes)(4 + baseIndex); // 4 , 11
            FaceShapesDefinitions.Blendshapes eyeLookOut   = (FaceShapesDefinitions.Blendshapes)(1 + baseIndex); // 1 , 8

            float eyeLookUpValue   = GetCorrectedValue(eyeLookUp);
            float eyeLookDownValue = GetCorrectedValue(eyeLookDown);
            float eyeLookInValue   = GetCorrectedValue(eyeLookIn);
            float eyeLookOutValue  = GetCorrectedValue(eyeLookOut);

            // Opposite directions cancel, and the sign of the difference picks the one that stays.
            // For example, up 30 and down 50 give up = -20, so down becomes 20 and up becomes 0.
            eyeLookUpValue -= eyeLookDownValue;
            eyeLookInValue -= eyeLookOutValue;

            eyeLookDownValue = Mathf.Max(0, -eyeLookUpValue);
            eyeLookOutValue  = Mathf.Max(0, -eyeLookInValue);

            eyeLookUpValue   = Mathf.Max(0, eyeLookUpValue);
            eyeLookInValue   = Mathf.Max(0, eyeLookInValue);

            SetCorrection(eyeLookUp, eyeLookUpValue);
            SetCorrection(eyeLookDown, eyeLookDownValue);
            SetCorrection(eyeLookIn, eyeLookInValue);
            SetCorrection(eyeLookOut, eyeLookOutValue);
        }
    }

    /// <summary>
    /// Averages the corrected values of two blendshapes. Above the threshold the values
    /// are only partly moved towards their average.
    /// </summary>
    private void SetCorrectionAverage(FaceShapesDefinitions.Blendshapes leftSide, FaceShapesDefinitions.Blendshapes rightSide, float? threshold = null)
    {
        float valueLeft    = GetCorrectedValue(leftSide);
        float valueRight   = GetCorrectedValue(rightSide);
        float absDifference = Math.Abs(valueLeft - valueRight);

        float averageValue = (valueLeft + valueRight) * 0.5f;

        // With no threshold, or a difference at or below it, both sides become their average.
        if (threshold != null && absDifference > threshold)
        {
            // Larger differences move the values toward the average by less. With threshold 10 and
            // values 80 and 40, the difference is 40 and lerpVal is 2/30, so the values become
            // about 78.7 and 41.3 (assuming standard linear interpolation).
            var lerpVal = threshold.Value * 0.2f / (absDifference - threshold.Value);
            valueLeft   = Mathf.Lerp(valueLeft, averageValue, lerpVal);
            valueRight  = Mathf.Lerp(valueRight, averageValue, lerpVal);
        }
        else
        {
            valueLeft  = averageValue;
            valueRight = averageValue;
        }

        SetCorrection(leftSide, valueLeft);
        SetCorrection(rightSide, valueRight);
    }

    private void SetCorrectionMaximum(FaceShapesDefinitions.Blendshapes leftSide, FaceShapesDefinitions.Blendshapes rightSide)
    {
        float valueLeft  = GetCorrectedValue(leftSide);
        float valueRight = GetCorrectedValue(rightSide);

        // Both sides take the larger value; for example, 30 and 70 give 70 on each.
        float maxValue = Mathf.Max(valueLeft, valueRight);

        SetCorrection(rightSide, maxValue);
        SetCorrection(leftSide, maxValue);
    }

    private void SetCorrectionMinimum(FaceShapesDefinitions.Blendshapes leftSide, FaceShapesDefinitions.Blendshapes rightSide)
    {
        float valueLeft  = GetCorrectedValue(leftSide);
        float valueRight = GetCorrectedValue(rightSide);

        // Both sides take the smaller value; for example, 30 and 70 give 30 on each.
        float minValue = Mathf.Min(valueLeft, valueRight);

        SetCorrection(rightSide, minValue);
        SetCorrection(leftSide, minValue);
    }
    
    private void RescaleWeights(FaceCaptureComponent faceCaptureComponent)
    {
        // Blink rescaling reads the raw capture values, so for these two channels it replaces
        // whatever PrepareCorrectionWeights stored, multipliers included.
        if (Configuration.ApplyEyeBlinkRange)
        {
            RescaleOneWeight(FaceShapesDefinitions.Blendshapes.EyeClosedL, faceCaptureComponent.BlendshapeValues,
                             Configuration.LeftBlinkingDeadZone, Configuration.LeftBlinkingMax);
            RescaleOneWeight(FaceShapesDefinitions.Blendshapes.EyeClosedR, faceCaptureComponent.BlendshapeValues,
                             Configuration.RightBlinkingDeadZone, Configuration.RightBlinkingMax);
        }

        // Splitting directions first means the up/down and in/out pairs averaged below are already
        // one-sided.
        EyeDirectionNormalize();

        if (Configuration.IsApplyEyesSync)
        {
            // The same threshold applies to every averaged pair, including the blinks just
            // rescaled.
            SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.EyeClosedR, FaceShapesDefinitions.Blendshapes.EyeClosedL, Configuration.SyncEyesThreshold);
            SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.EyeWideL, FaceShapesDefinitions.Blendshapes.EyeWideR, Configuration.SyncEyesThreshold);

            SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.EyeLookOutL, FaceShapesDefinitions.Blendshapes.EyeLookOutR, Configuration.SyncEyesThreshold);
            SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.EyeLookInL, FaceShapesDefinitions.Blendshapes.EyeLookInR, Configuration.SyncEyesThreshold);
            // Up on one eye is paired with up on the other, and down with down.
            SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.EyeLookUpL, FaceShapesDefinitions.Blendshapes.EyeLookUpR, Configuration.SyncEyesThreshold);
            SetCorrectionAverage(FaceShapesDefinitions.Blendshapes.EyeLookDownL, FaceShapesDefinitions.Blendshapes.EyeLookDownR, Configuration.SyncEyesThreshold);

            SetCorrectionMaximum(FaceShapesDefinitions.Blendshapes.EyeSquintL, FaceShapesDefinitions.Blendshapes.EyeSquintR);
        }

        // Runs only when the capture supports auto corrections and the configuration enables them.
        if (faceCaptureComponent.SupportsAutoCorrections && Configuration.ApplyAutoCorrections)
        {
            // The factor is the mean upper-lip roll as a fraction of 100. For example, rolls of 50
            // and 50 give 0.5, so an eye-wide value of 80 gives a cheek squash of 40.
            float cheeksBlensdhapeL = (GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthRollUpperL) + GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthRollUpperR)) / 200;

            SetCorrection(FaceShapesDefinitions.Blendshapes.CheekSquashL, GetCorrectedValue(FaceShapesDefinitions.Blendshapes.EyeWideL) * cheeksBlensdhapeL);
            SetCorrection(FaceShapesDefinitions.Blendshapes.CheekSquashR, GetCorrectedValue(FaceShapesDefinitions.Blendshapes.EyeWideR) * cheeksBlensdhapeL);

            // The left wrinkle is driven by the right stretch, and the right wrinkle by the left
            // stretch. For example, corner pulls of 30 and 20 give 0.5, so a stretch of 60 gives a
            // wrinkle of 30.
            float noseBlendshape = (GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthCornerPullR) + GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthCornerPullL)) / 100;

            SetCorrection(FaceShapesDefinitions.Blendshapes.NoseWrinkleL, GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthStretchR) * noseBlendshape);
            SetCorrection(FaceShapesDefinitions.Blendshapes.NoseWrinkleR, GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthStretchL) * noseBlendshape);

            float mouthBlendshape = GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthPucker) + GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthPucker);
            float mouthBase = Mathf.Max(GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthRollLower), GetCorrectedValue(FaceShapesDefinitions.Blendshapes.MouthRollUpper));

            // Both lip rolls are set to the larger roll, reduced by mouthBlendshape percent. For
            // example, a base of 50 with mouthBlendshape 40 gives 30.
            float mouthValue = mouthBase * (1 - mouthBlendshape * 0.01f);

            SetCorrection(FaceShapesDefinitions.Blendshapes.MouthRollUpper, mouthValue);
            SetCorrection(FaceShapesDefinitions.Blendshapes.MouthRollLower, mouthValue);
        }
    }

    private void RescaleOneWeight(FaceShapesDefinitions.Blendshapes shapeId, float[] blendshapeValues, float deadZoneValue, float maxValue)
    {
        float rescaled = blendshapeValues[(int)shapeId];
        // The raw 0 to 100 value is scaled to 0 to 1 so it can be compared with the dead zone. For
        // example, a raw value of 60 becomes 0.6; with a dead zone of 0.1, the amount 0.5 is
        // passed to RescaleSmoothf, and any raw value at or below 10 gives 0.
        rescaled = 0.01f * rescaled;
        rescaled = rescaled > deadZoneValue ? Mathf.RescaleSmoothf(rescaled - deadZoneValue, 0, 1f - maxValue, 0, 1f) : 0f;
        rescaled = 100f * rescaled;

        SetCorrection(shapeId, rescaled);
    }
}
