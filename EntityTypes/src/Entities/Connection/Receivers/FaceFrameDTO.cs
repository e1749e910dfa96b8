/*
 * Converts a live face frame into a flat transfer object with one named float property per blend
 * shape, and back again. CreateDTO reads the frame's shapeValues by position, from 0 to 51, into
 * the matching properties. It also packs the left and right eye rotations into a two-element
 * array. CreateFaceFrame rebuilds the 52-entry shape collection in the same order and unpacks the
 * rotations. The index order in the two methods must stay identical, or a round trip would move
 * weights onto the wrong shapes.
 */
using System.Numerics;

namespace Entities.Connection.Receivers
{
    /// <summary>
    /// Plain mutable carrier with no validation: every property is copied as is in both directions,
    /// and the only defaulting is for a null eyeRotations.
    /// </summary>
    public class FaceFrameDTO
    {
        /// <summary>
        /// Copied unchanged in both directions.
        /// </summary>
        public string UserProductID { get; set; }
        /// <summary>
        /// Seconds as a float, taken from the frame's GetSeconds and handed back to a
        /// single-argument constructor when the frame is rebuilt.
        /// </summary>
        public float TimeStamp { get; set; }
        /// <summary>
        /// Declaration order from here to tongueOut follows shapeValues positions: eyeBlinkLeft is
        /// position 0, eyeWideLeft 6, and the right-eye group starts at 7.
        /// </summary>
        public float eyeBlinkLeft { get; set; }
        public float eyeLookDownLeft { get; set; }
        public float eyeLookInLeft { get; set; }
        public float eyeLookOutLeft { get; set; }
        public float eyeLookUpLeft { get; set; }
        public float eyeSquintLeft { get; set; }
        public float eyeWideLeft { get; set; }
        public float eyeBlinkRight { get; set; }
        public float eyeLookDownRight { get; set; }
        public float eyeLookInRight { get; set; }
        public float eyeLookOutRight { get; set; }
        public float eyeLookUpRight { get; set; }
        public float eyeSquintRight { get; set; }
        public float eyeWideRight { get; set; }
        /// <summary>
        /// Jaw shapes occupy positions 14 to 17.
        /// </summary>
        public float jawForward { get; set; }
        public float jawLeft { get; set; }
        public float jawRight { get; set; }
        public float jawOpen { get; set; }
        /// <summary>
        /// Mouth shapes run from mouthClose at 18 through mouthUpperUpRight at 40.
        /// </summary>
        public float mouthClose { get; set; }
        public float mouthFunnel { get; set; }
        public float mouthPucker { get; set; }
        public float mouthLeft { get; set; }
        public float mouthRight { get; set; }
        public float mouthSmileLeft { get; set; }
        public float mouthSmileRight { get; set; }
        public float mouthFrownLeft { get; set; }
        public float mouthFrownRight { get; set; }
        public float mouthDimpleLeft { get; set; }
        public float mouthDimpleRight { get; set; }
        public float mouthStretchLeft { get; set; }
        public float mouthStretchRight { get; set; }
        public float mouthRollLower { get; set; }
        public float mouthRollUpper { get; set; }
        public float mouthShrugLower { get; set; }
        public float mouthShrugUpper { get; set; }
        public float mouthPressLeft { get; set; }
        public float mouthPressRight { get; set; }
        public float mouthLowerDownLeft { get; set; }
        public float mouthLowerDownRight { get; set; }
        public float mouthUpperUpLeft { get; set; }
        public float mouthUpperUpRight { get; set; }
        /// <summary>
        /// Brow, cheek and nose shapes occupy positions 41 to 50.
        /// </summary>
        public float browDownLeft { get; set; }
        public float browDownRight { get; set; }
        public float browInnerUp { get; set; }
        public float browOuterUpLeft { get; set; }
        public float browOuterUpRight { get; set; }
        public float cheekPuff { get; set; }
        public float cheekSquintLeft { get; set; }
        public float cheekSquintRight { get; set; }
        public float noseSneerLeft { get; set; }
        public float noseSneerRight { get; set; }
        /// <summary>
        /// Last shape, position 51, so the source shapeValues must have at least 52 entries for
        /// CreateDTO to succeed.
        /// </summary>
        public float tongueOut { get; set; }
        /// <summary>
        /// Passed through unchanged; it is not part of shapeValues.
        /// </summary>
        public Quaternion headRotation { get; set; }
        /// <summary>
        /// Position 0 holds the left eye and position 1 the right eye; CreateDTO always fills both,
        /// but a DTO built elsewhere may leave this null.
        /// </summary>
        public Quaternion[] eyeRotations { get; set; }

        /// <summary>
        /// Maps each shapeValues position to its named property, so entries beyond position 51 are
        /// not carried, and indexing a shorter collection throws. The time is flattened to seconds
        /// here, and the two eye rotations are packed into a new array.
        /// </summary>
        public static FaceFrameDTO CreateDTO(EntityTypes.LiveInputFrames.FaceFrame faceFrame)
        {
            // Target-typed new builds a FaceFrameDTO, and the collection expression for
            // eyeRotations creates a fresh two-element array.
            return new()
            {
                UserProductID = faceFrame.UserProductID,
                TimeStamp = faceFrame.TimeStamp.GetSeconds(),
                eyeBlinkLeft = faceFrame.shapeValues[0],
                eyeLookDownLeft = faceFrame.shapeValues[1],
                eyeLookInLeft = faceFrame.shapeValues[2],
                eyeLookOutLeft = faceFrame.shapeValues[3],
                eyeLookUpLeft = faceFrame.shapeValues[4],
                eyeSquintLeft = faceFrame.shapeValues[5],
                eyeWideLeft = faceFrame.shapeValues[6],
                eyeBlinkRight = faceFrame.shapeValues[7],
                eyeLookDownRight = faceFrame.shapeValues[8],
                eyeLookInRight = faceFrame.shapeValues[9],
                eyeLookOutRight = faceFrame.shapeValues[10],
                eyeLookUpRight = faceFrame.shapeValues[11],
                eyeSquintRight = faceFrame.shapeValues[12],
                eyeWideRight = faceFrame.shapeValues[13],
                jawForward = faceFrame.shapeValues[14],
                jawLeft = faceFrame.shapeValues[15],
                jawRight = faceFrame.shapeValues[16],
                jawOpen = faceFrame.shapeValues[17],
                mouthClose = faceFrame.shapeValues[18],
                mouthFunnel = faceFrame.shapeValues[19],
                mouthPucker = faceFrame.shapeValues[20],
                mouthLeft = faceFrame.shapeValues[21],
                mouthRight = faceFrame.shapeValues[22],
                mouthSmileLeft = faceFrame.shapeValues[23],
                mouthSmileRight = faceFrame.shapeValues[24],
                mouthFrownLeft = faceFrame.shapeValues[25],
                mouthFrownRight = faceFrame.shapeValues[26],
                mouthDimpleLeft = faceFrame.shapeValues[27],
                mouthDimpleRight = faceFrame.shapeValues[28],
                mouthStretchLeft = faceFrame.shapeValues[29],
                mouthStretchRight = faceFrame.shapeValues[30],
                mouthRollLower = faceFrame.shapeValues[31],
                mouthRollUpper = faceFrame.shapeValues[32],
                mouthShrugLower = faceFrame.shapeValues[33],
                mouthShrugUpper = faceFrame.shapeValues[34],
                mouthPressLeft = faceFrame.shapeValues[35],
                mouthPressRight = faceFrame.shapeValues[36],
                mouthLowerDownLeft = faceFrame.shapeValues[37],
                mouthLowerDownRight = faceFrame.shapeValues[38],
                mouthUpperUpLeft = faceFrame.shapeValues[39],
                mouthUpperUpRight = faceFrame.shapeValues[40],
                browDownLeft = faceFrame.shapeValues[41],
                browDownRight = faceFrame.shapeValues[42],
                browInnerUp = faceFrame.shapeValues[43],
                browOuterUpLeft = faceFrame.shapeValues[44],
                browOuterUpRight = faceFrame.shapeValues[45],
                cheekPuff = faceFrame.shapeValues[46],
                cheekSquintLeft = faceFrame.shapeValues[47],
                cheekSquintRight = faceFrame.shapeValues[48],
                noseSneerLeft = faceFrame.shapeValues[49],
                noseSneerRight = faceFrame.shapeValues[50],
                tongueOut = faceFrame.shapeValues[51],
                headRotation = faceFrame.headRotation,
                eyeRotations = [faceFrame.leftEyeRotation, faceFrame.rightEyeRotation]
            };
        }

        /// <summary>
        /// Inverse of CreateDTO: the shape properties are listed in the same 0–51 order to rebuild
        /// shapeValues. The DTO does not carry deviceType, so the caller supplies it, and it
        /// defaults to GENERIC. If eyeRotations is null, both eye rotations fall back to
        /// Quaternion.Identity. Otherwise, the array must hold at least two entries.
        /// </summary>
        public static EntityTypes.LiveInputFrames.FaceFrame CreateFaceFrame(FaceFrameDTO faceFrame, EntityTypes.LiveInputFrames.FaceCaptureSourceDevice sourceDeviceType = EntityTypes.LiveInputFrames.FaceCaptureSourceDevice.GENERIC)
        {
            // Target-typed new builds the FaceFrame, and the bracketed list fills shapeValues with
            // exactly 52 values.
            return new()
            {
                UserProductID = faceFrame.UserProductID,
                TimeStamp = new (faceFrame.TimeStamp),
                deviceType = sourceDeviceType,
                shapeValues =
                [
                    faceFrame.eyeBlinkLeft,
                    faceFrame.eyeLookDownLeft,
                    faceFrame.eyeLookInLeft,
                    faceFrame.eyeLookOutLeft,
                    faceFrame.eyeLookUpLeft,
                    faceFrame.eyeSquintLeft,
                    faceFrame.eyeWideLeft,
                    faceFrame.eyeBlinkRight,
                    faceFrame.eyeLookDownRight,
                    faceFrame.eyeLookInRight,
                    faceFrame.eyeLookOutRight,
                    faceFrame.eyeLookUpRight,
                    faceFrame.eyeSquintRight,
                    faceFrame.eyeWideRight,
                    faceFrame.jawForward,
                    faceFrame.jawLeft,
                    faceFrame.jawRight,
                    faceFrame.jawOpen,
                    faceFrame.mouthClose,
                    faceFrame.mouthFunnel,
                    faceFrame.mouthPucker,
                    faceFrame.mouthLeft,
                    faceFrame.mouthRight,
                    faceFrame.mouthSmileLeft,
                    faceFrame.mouthSmileRight,
                    faceFrame.mouthFrownLeft,
                    faceFrame.mouthFrownRight,
                    faceFrame.mouthDimpleLeft,
                    faceFrame.mouthDimpleRight,
                    faceFrame.mouthStretchLeft,
                    faceFrame.mouthStretchRight,
                    faceFrame.mouthRollLower,
                    faceFrame.mouthRollUpper,
                    faceFrame.mouthShrugLower,
                    faceFrame.mouthShrugUpper,
                    faceFrame.mouthPressLeft,
                    faceFrame.mouthPressRight,
                    faceFrame.mouthLowerDownLeft,
                    faceFrame.mouthLowerDownRight,
                    faceFrame.mouthUpperUpLeft,
                    faceFrame.mouthUpperUpRight,
                    faceFrame.browDownLeft,
                    faceFrame.browDownRight,
                    faceFrame.browInnerUp,
                    faceFrame.browOuterUpLeft,
                    faceFrame.browOuterUpRight,
                    faceFrame.cheekPuff,
                    faceFrame.cheekSquintLeft,
                    faceFrame.cheekSquintRight,
                    faceFrame.noseSneerLeft,
                    faceFrame.noseSneerRight,
                    faceFrame.tongueOut,
                ],
                headRotation = faceFrame.headRotation,
                leftEyeRotation = faceFrame.eyeRotations?[0] ?? Quaternion.Identity,
                rightEyeRotation = faceFrame.eyeRotations?[1] ?? Quaternion.Identity,
            };
        }
    }
}
