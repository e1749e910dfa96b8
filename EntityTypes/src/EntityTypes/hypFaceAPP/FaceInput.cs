/*
 * Face capture frame: a header (type, version, provider, face id, timestamp), a set of float
 * weights and a head rotation. The static constructor collects every public float property except
 * timestamp into a shared table, and subtraction, scaling, Lerp and GetWeights all loop over that
 * table, so a new float property joins these operations with no other change. The header is copied
 * rather than computed, and headRotation, not being a float, is left at its default in every
 * result of the operators and Lerp.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using EntityMathematics;
using Newtonsoft.Json;

// ReSharper disable InconsistentNaming

namespace EntityTypes.hypFaceAPP
{
    [Serializable]
    public class FaceInput
    {
        public string type { get; set; }
        public int version { get; set; }
        public float timestamp { get; set; }
        public string provider { get; set; }
        public string faceId { get; set; }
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
        public float jawForward { get; set; }
        public float jawLeft { get; set; }
        public float jawRight { get; set; }
        public float jawOpen { get; set; }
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
        public float tongueOut { get; set; }
        public Quaternion headRotation { get; set; }
        
        /// <summary>
        /// Filled once by the static constructor and then only read; keys are property names, and
        /// the table is shared by all instances.
        /// </summary>
        private static Dictionary<string, PropertyInfo> ReflectionFields = new Dictionary<string, PropertyInfo>();
        /// <summary>
        /// timestamp is a float property too, but it is carried over from an operand instead of
        /// being subtracted, scaled or blended.
        /// </summary>
        private static List<string> ExcludeFields = new List<string> {
            nameof(timestamp)
        };
        
        public static FaceInput operator -(FaceInput faceInput1, FaceInput faceInput2)
        {
            // The object initializer runs after the constructor, so the first operand's header
            // replaces the defaults, including the machine-name faceId.
            FaceInput faceInput = new FaceInput()
            {
                type = faceInput1.type,
                version = faceInput1.version,
                timestamp = faceInput1.timestamp,
                provider = faceInput1.provider,
                faceId = faceInput1.faceId
            };
            foreach (var field in ReflectionFields.Values)
            {
                // The unboxing cast holds because the table only contains float properties.
                float value1 = (float) field.GetValue(faceInput1);
                float value2 = (float) field.GetValue(faceInput2);
                float resultValue = value1 - value2;
                // Differences below zero clamp to 0: 0.8 - 0.5 gives 0.3, while 0.3 - 0.5 gives 0.
                resultValue = resultValue < 0f ? 0f : resultValue;
                field.SetValue(faceInput, resultValue);
            }
            return faceInput;
        }
        
        public static FaceInput operator *(FaceInput faceInput1, float multiplier)
        {
            FaceInput faceInput = new FaceInput
            {
                type = faceInput1.type,
                version = faceInput1.version,
                timestamp = faceInput1.timestamp,
                provider = faceInput1.provider,
                faceId = faceInput1.faceId
            };
            foreach (var field in ReflectionFields.Values)
            {
                float value1 = (float) field.GetValue(faceInput1);
                // Scaling is not clamped: 0.6 * 2 gives 1.2, and a negative multiplier gives
                // negative weights.
                float resultValue = value1 * multiplier;
                field.SetValue(faceInput, resultValue);
            }
            return faceInput;
        }
        
        public static FaceInput Lerp(FaceInput faceInput1, FaceInput faceInput2, float lerp)
        {
            // Unlike the operators, the header here comes from the second frame.
            FaceInput faceInput = new FaceInput
            {
                type = faceInput2.type,
                version = faceInput2.version,
                timestamp = faceInput2.timestamp,
                provider = faceInput2.provider,
                faceId = faceInput2.faceId
            };
            foreach (var field in ReflectionFields.Values)
            {
                float value1 = (float) field.GetValue(faceInput1);
                float value2 = (float) field.GetValue(faceInput2);
                // Each weight is blended by Mathf.Lerp with lerp as the blend factor; for example
                // 0.2 and 0.6 at lerp 0.5 give 0.4.
                float resultValue = Mathf.Lerp(value1, value2, lerp);
                field.SetValue(faceInput, resultValue);
            }
            return faceInput;
        }
        
        /// <summary>
        /// Static field initializers run before this body, so ExcludeFields already holds timestamp
        /// when the filter is checked.
        /// </summary>
        static FaceInput()
        {
            PropertyInfo[] fieldInfos = typeof(FaceInput).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (var fieldInfo in fieldInfos)
            {
                // int, string and Quaternion properties are skipped, leaving only the float
                // weights.
                if (fieldInfo.PropertyType == typeof(float))
                {
                    if (!ExcludeFields.Contains(fieldInfo.Name))
                        ReflectionFields.Add(fieldInfo.Name, fieldInfo);
                }
            }
        }
        
        /// <summary>
        /// Every instance, including those made by the operators, starts from these header
        /// defaults; faceId is the current machine's name.
        /// </summary>
        public FaceInput()
        {
            type = "Face";
            version = 1;
            provider = "HyprFace";
            faceId = Environment.MachineName;
        }
        
        public Dictionary<string, float> GetWeights()
        {
            // A new dictionary is built on each call, so callers can change it without touching
            // this frame or the shared table.
            Dictionary<string, float> values = new Dictionary<string, float>();
            
            foreach (var field in ReflectionFields.Values)
            {
                values.Add(field.Name, (float) field.GetValue(this));
            }
            
            return values;
        }
    }
}
