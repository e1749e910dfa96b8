/*
 * Exposed leaf for simple values, mapping each member type to the ExposedPropertyType an editor
 * uses to show it. Time values are presented as floats: GetValue turns TimeLong into seconds, Time
 * into a float and TimeFrameRate into its rate, and SetValue turns a float back into TimeLong or
 * Time before writing. Writes go through a setter method on the owner when the attribute names
 * one, and otherwise to the member itself.
 */
using Entities.Animation.Constraints;
using EntityTypes;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.RootContainers;
using Entities.Helper;
using System;
using System.Numerics;
using System.Reflection;

namespace Entities.ExposedDetails.DetailContainers
{
    public class ExposedBasicType : ExposedLeaf
    {
        /// <summary>
        /// Null unless the attribute names a setter; it receives the value after time conversion.
        /// </summary>
        public Action<object> customSetter { get; protected set; } = null;

        public ExposedBasicType(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute) : base(memberInfo, rootDetail, parentDetail, attribute) 
        {
            // The type of the field or property decides the editor type once, at construction.
            propertyType = CalculatePropertyType(ReflectionHelper.GetObjectType(memberInfo));
            if (attribute.customSetter != null)
            {
                MethodInfo customSetterInfo = memberInfo.DeclaringType.GetMethod(attribute.customSetter);
                customSetter = obj => customSetterInfo.Invoke(GetOwner(), new object[] { obj });  
            }
        }
        
        public ExposedBasicType(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string> listItemFriendlyNameMethod) : base(index, valueType, rootDetail, parentDetail, listItemFriendlyNameMethod) 
        {
            propertyType = CalculatePropertyType(valueType);
        }

        public override object GetValue() 
        {
            object value = base.GetValue();
            // The three time types are reported as FLOAT by CalculatePropertyType, so they are
            // converted here to match.
            if (GetValueType() == typeof(TimeLong)) 
            {
                value = ((TimeLong)value).GetSeconds();
            }
            else if (GetValueType() == typeof(Time)) 
            {
                value = (float) (Time)value;
            }
            else if (GetValueType() == typeof(TimeFrameRate)) 
            {
                value = (float) ((TimeFrameRate)value).rate;
            }
            return value;
        }

        /// <summary>
        /// For time types the incoming value must be a boxed float; unboxing a boxed double or int
        /// with (float) throws InvalidCastException.
        /// </summary>
        public override void SetValue(object value) 
        {
            if (GetValueType() == typeof(TimeLong)) 
            {
                // Unboxes to float first and then widens to double, since a boxed float cannot be
                // unboxed straight to double.
                value = new TimeLong((double) (float) value);
            }
            else if (GetValueType() == typeof(Time)) 
            {
                value = new Time((float) value);
            }
            
            // The custom setter is invoked with the owner fetched at call time and takes the place
            // of the plain member write.
            if (customSetter != null)
            {
                customSetter.Invoke(value);
            }
            else
            {
                base.SetValue(value);
            }
        }
        
        /// <summary>
        /// Checks run in order and the first match wins, and enums are caught before any numeric
        /// check. Null, or any type not listed, maps to NONE; for example typeof(Time) gives FLOAT
        /// while typeof(long) gives NONE.
        /// </summary>
        public static ExposedPropertyType CalculatePropertyType(Type type) 
        {
            if (type == null) return ExposedPropertyType.NONE;

            if (type.IsEnum) return ExposedPropertyType.ENUM;
                        
            if (type == typeof(float)) return ExposedPropertyType.FLOAT;

            if (type == typeof(double)) return ExposedPropertyType.DOUBLE;

            if (type == typeof(int)) return ExposedPropertyType.INT;

            if (type == typeof(string)) return ExposedPropertyType.STRING;

            if (type == typeof(Vector2)) return ExposedPropertyType.VECTOR2;

            if (type == typeof(Vector3)) return ExposedPropertyType.VECTOR3;

            if (type == typeof(Vector4)) return ExposedPropertyType.VECTOR4;

            if (type == typeof(Quaternion)) return ExposedPropertyType.QUATERNION;

            if (type == typeof(bool)) return ExposedPropertyType.BOOL;

            if (type == typeof(EntityTypes.Color.Color)) return ExposedPropertyType.COLOR;

            // The time types share FLOAT because GetValue presents all three as floats.
            if (type == typeof(TimeLong)) return ExposedPropertyType.FLOAT;

            if (type == typeof(Time)) return ExposedPropertyType.FLOAT;

            if (type == typeof(TimeFrameRate)) return ExposedPropertyType.FLOAT;
            
            if (type == typeof(byte)) return ExposedPropertyType.BYTE;
            
            if (type == typeof(Matrix4x4)) return ExposedPropertyType.MATRIX4X4;

            if (type == typeof(FaceCorrectionConfiguration)) return ExposedPropertyType.FACE_CORRECTION_CONFIGURATION;

            return ExposedPropertyType.NONE;
        }
    }
}
