namespace Entities.ExposedDetails.DetailContainers
{
    /// <summary>
    /// The kind of value an exposed detail holds, which tells a property panel how to show it.
    /// NONE is a type that can't be shown as a basic value; Unknown is another name for it.
    /// </summary>
    public enum ExposedPropertyType
    {
        NONE,
        ENUM,
        FLOAT,
        DOUBLE,
        INT,
        STRING,
        VECTOR2,
        VECTOR3,
        VECTOR4,
        QUATERNION,
        BOOL,
        COLOR,
        BYTE,
        MATRIX4X4,
        FACE_CORRECTION_CONFIGURATION,
        CONTAINER,
        CLIP_GROUP,
        ACTION,
        TAKE,
        ENTITY,
        COMPONENT,
        Unknown = NONE
    }
}
