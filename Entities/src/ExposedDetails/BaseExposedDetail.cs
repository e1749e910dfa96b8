using System;
using System.Reflection;
using Entities.Connection;
using EntityTypes.ExposedDetails.Attributes;
using Entities.ExposedDetails.DetailContainers;
using Entities.Helper;

using Entities;

namespace Entities.ExposedDetails
{
    /// <summary>
    /// Base class for all exposed details
    /// </summary>
    public abstract class BaseExposedDetail : IDisposable
    {
        /// <summary>
        /// Gets the exposed details member name from the reflection member.
        /// </summary>
        public virtual string memberName
        {
            get { return memberInfo.Name; }
        }
        /// <summary>
        /// Gets a value indicating whether this is a clamped value;
        /// </summary>
        public bool IsClamped { get; private set; }

        /// <summary>
        /// Gets the minimum value this detail can be set to.
        /// </summary>
        public float MinValue { get; private set; }

        /// <summary>
        /// Gets the maximum value this detail can be set to.
        /// </summary>
        public float MaxValue { get; private set; }

        /// <summary>
        /// The parent detail.
        /// </summary>
        public readonly ExposedContainer parentDetail;

        /// <summary>
        /// The root detail.
        /// </summary>
        public readonly BaseExposedRootDetail rootDetail;

        /// <summary>
        /// The reflection member info.
        /// </summary>
        public readonly MemberInfo memberInfo;

        /// <summary>
        /// Gets a value indicating whether this is a list item.
        /// </summary>
        public readonly bool isListItem;

        /// <summary>
        /// Gets the type of the list item.
        /// </summary>
        public readonly Type listItemType;

        public int index { get; set; }

        private Func<object, string> listItemFriendlyNameMethod;

        private readonly MethodInfo getMethod;

        private readonly MethodInfo setMethod;
        /// <summary>
        /// Gets or sets the property type of this detail.
        /// </summary>
        public ExposedPropertyType propertyType { get; protected set; }

        /// <summary>
        /// Gets a value indicating whether this detail is read only.
        /// </summary>
        /// <returns></returns>
        public virtual bool IsReadOnly()
        {
            // List items are always writable through the container's indexer, so only named
            // members are checked for read-only access.
            return !isListItem && ReflectionHelper.IsReadOnly(memberInfo);
        }

        /// <summary>
        /// Gets the friendly name of this parameter.
        /// </summary>
        public virtual string GetFriendlyName()
        {
            // List items have no attribute, so their name is computed from the current item value
            // on every call.
            return isListItem ? listItemFriendlyNameMethod(GetValue()) : attributeFriendlyName;
        }

        string attributeFriendlyName = "Friendly Name Missing";

        public BaseExposedDetail(MemberInfo memberInfo, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, ExposedPropertyAttribute attribute)
        {
            this.memberInfo = memberInfo;
            this.rootDetail = rootDetail;
            this.parentDetail = parentDetail;
            this.attributeFriendlyName = attribute.name;
            
            // Only float attributes carry a range; for other attributes IsClamped stays false and
            // MinValue and MaxValue stay 0.
            var floatAttribute = attribute as ExposedPropertyFloatAttribute;
            if (floatAttribute != null)
            {
                this.IsClamped = (floatAttribute).IsClamped;

                this.MinValue = (floatAttribute).MinValue;

                this.MaxValue = (floatAttribute).MaxValue;
            }

        }

        /// <summary>
        /// List item constructor: memberInfo stays null, so memberName and the member-based paths
        /// only work for details built by the other constructor.
        /// </summary>
        public BaseExposedDetail(int index, Type valueType, BaseExposedRootDetail rootDetail, ExposedContainer parentDetail, Func<object, string>  listItemFriendlyNameMethod)
        {
            this.isListItem = true;
            this.index = index;
            this.rootDetail = rootDetail;
            this.parentDetail = parentDetail;
            this.listItemType = valueType;
            this.listItemFriendlyNameMethod = listItemFriendlyNameMethod;

            // The accessors are resolved from the container's current runtime type, so the
            // parent's value must be non-null here. For containers of other kinds both stay null
            // and GetValue or SetValue would throw.
            if (parentDetail is ExposedEventListContainer)
            {
                this.getMethod = parentDetail.GetValue().GetType().GetMethod("get_Item");

                this.setMethod = parentDetail.GetValue().GetType().GetMethod("set_Item");
            }
            else if (parentDetail is ExposedArrayContainer)
            {
                // Arrays expose Get(int) and Set(int, object) on their runtime type, which take
                // the index first, matching the argument order used below.
                this.getMethod = parentDetail.GetValue().GetType().GetMethod("Get");

                this.setMethod = parentDetail.GetValue().GetType().GetMethod("Set");
            }
        }
        /// <summary>
        /// Gets the unique property target path of this detail.
        /// </summary>
        public virtual string GetUniquePropertyTargetPath()
        {
            // The path is built recursively from the root prefix. With a prefix "P" and separator
            // "/", item 2 under member "Items" gives "P/Items/[2]". Brackets keep item segments
            // apart from member names.
            if (isListItem)
                return $"{this.parentDetail?.GetUniquePropertyTargetPath() ?? this.rootDetail.GetUniquePropertyTargetPathPrefix()}{SerializedPropertyChange.PathSeparatorChar}[{index}]";
            else
                return $"{this.parentDetail?.GetUniquePropertyTargetPath() ?? this.rootDetail.GetUniquePropertyTargetPathPrefix()}{SerializedPropertyChange.PathSeparatorChar}{memberInfo.Name}";
        }

        /// <summary>
        /// Gets the value of this exposed detail.
        /// </summary>
        public virtual object GetValue()
        {
            // The index is not range checked here; a stale index after the list shrinks makes the
            // invoked accessor throw.
            if (isListItem)
                return this.getMethod.Invoke(this.GetOwner(), new object[] { index });
            else
                return ReflectionHelper.GetValue(this.memberInfo, GetOwner());
        }

        /// <summary>
        /// Sets the value of this exposed detail.
        /// </summary>
        public virtual void SetValue(object value)
        {
            if (isListItem)
                this.setMethod.Invoke(this.GetOwner(), new object[] { index, value });
            else {
                // The attribute is read again on every write rather than cached.
                var attribute = memberInfo.GetCustomAttribute<ExposedPropertyAttribute>(); // custom setter 
                if (attribute == null || string.IsNullOrEmpty(attribute.customSetter))
                {
                    ReflectionHelper.SetValue(memberInfo, GetOwner(), value);
                }
                else
                {
                    // The setter is looked up by name on the declaring type and must be public,
                    // instance and take one parameter, or the lookup or invoke fails.
                    MethodInfo customSetter = memberInfo.DeclaringType.GetMethod(attribute.customSetter);
                    customSetter.Invoke(GetOwner(), new object[] { value });
                }
            }
        }

        /// <summary>
        /// Gets the owner.
        /// </summary>
        public object GetOwner()
        {
            // A null parent value falls back to the root instance, so a top-level detail reads and
            // writes the tracked object itself.
            return parentDetail?.GetValue() ?? rootDetail.instance;
        }

        /// <summary>
        /// Gets the type of the value.
        /// </summary>
        public Type GetValueType()
        {
            if (isListItem)
                return listItemType;
            else
                return ReflectionHelper.GetObjectType(memberInfo);
        }

        /// <summary>
        /// Dispose this instance.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
