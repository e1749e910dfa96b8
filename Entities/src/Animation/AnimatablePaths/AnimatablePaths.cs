using System;
using System.Collections.Generic;
using System.Text;
using Entities.Components;
using Entities.Reflection;
using EntityTypes.Animation.Attributes;

namespace Entities.Animation.AnimatablePaths
{

    /// <summary>
    /// While each component type has one instance of all animatable object types via a <see cref="EntityComponentAnimatablePath"/>, But the 
    /// <see cref="AnimatableAnimationTargetPath"/> is instantiated separately depending on the target property, and the targeted object
    /// if the component supports multiple objects (e.g <see cref="EngineAssetManagerComponent"/>)
    /// </summary>
    public class AnimatableAnimationTargetPath : AnimatablePath
    {
        public List<Entity>                entities       { get; internal set; }
        public EntityComponent             component      { get; internal set; }
        public AnimationTargetAttribute    attribute      { get; internal set; }
        public IDeepAccessor               property       { get; internal set; }
        public IDeepAccessor               subProperty    { get; internal set; }
        public Boolean                     isScale        { get; internal set; }
        public Boolean                     preExtrapolateAsDefault { get; internal set; } = false;

        /// <summary>
        /// A sub-property, when present, is the animated target instead of the whole property.
        /// </summary>
        public override IDeepAccessor targetProperty => subProperty != null ? subProperty : property;

        public override Boolean IsScale() => isScale;
        public override Boolean IsPreExtrapolateAsDefault() => preExtrapolateAsDefault;

        public override String ToString()
        {
            // Same format as the static builder, with the tag taken from the attribute and the
            // sub-property name appended when set.
            return BuildPathForAnimationTarget(entities, component.GetType(), attribute.curveTag, subProperty?.Name);
        }
        
        /// <summary>
        /// <para>A SSPath needs to be parsable via string splitting:</para>
        /// <para> <see cref="string.Split"/> by '.' result = entityCount + animTargetTag + ?subProperty</para>
        /// <para> <see cref="string.Split"/> by '!' result = entityCount + animatablesTag + componentType(excluding namespace)</para>
        /// </summary>
        public static String BuildPathForAnimationTarget(IList<Entity> entities, Type component, String animationTargetID, String subProperty = null)
        {
            // For example, entities Types/John, component Transform, tag pos and sub-property x
            // give "@.Types.@.John.!.Transform.&.pos.x".
            var stringBuilder = new StringBuilder();
            AppendPathForEntities(stringBuilder, entities);
            AppendPathForComponent(stringBuilder, component);
            stringBuilder.Append("&.").Append(animationTargetID);
            if (subProperty != null)
            {
                stringBuilder.Append('.').Append(subProperty);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Same as above, without the entity prefix.
        /// </summary>
        public static String BuildPathForAnimationTarget(Type component, String animationTargetID, String subProperty = null)
        {
            var stringBuilder = new StringBuilder();
            AppendPathForComponent(stringBuilder, component);
            stringBuilder.Append("&.").Append(animationTargetID);
            if (subProperty != null)
            {
                stringBuilder.Append('.').Append(subProperty);
            }
            return stringBuilder.ToString();
        }

        public static String BuildPathForBlendshapeAnimationTarget(IList<Entity> entities, Type component, String blendshapeName, String channelName, String animationTargetID)
        {
            var stringBuilder = new StringBuilder();
            AppendPathForEntities(stringBuilder, entities);
            AppendPathForComponent(stringBuilder, component);
            // Blendshape and channel names become list-element sections ("=." list, "+." element),
            // each ending in '.', before the "&." target.
            stringBuilder.Append("=.blendshape.+." + blendshapeName + ".=.blendshapeChannels.+." + channelName + ".");
            stringBuilder.Append("&.").Append(animationTargetID);
            return stringBuilder.ToString();
        }

        public static StringBuilder BuildPathForArrayTarget(IList<Entity> entities, Type component, String propertyName)
        {
            var stringBuilder = new StringBuilder();
            if (entities != null)
                AppendPathForEntities(stringBuilder, entities);
            AppendPathForComponent(stringBuilder, component);
            // Returns the builder unfinished, so the caller can append the element name and
            // target.
            stringBuilder.Append("=." + propertyName + ".+.");
            return stringBuilder;
        }
    }

    /// <summary>
    /// Path for a user-defined property. It is marked with "#." in place of the "&amp;." used for
    /// animation targets.
    /// </summary>
    public class AnimatableCustomPropertyPath : AnimatablePath
    {
        public readonly String                 propertyname;
        public readonly List<Entity>           entities;
        public readonly EntityComponent        component;
        public readonly IDeepAccessor          property;

        public override IDeepAccessor targetProperty => property;

        public AnimatableCustomPropertyPath(List<Entity> entities, EntityComponent component, IDeepAccessor property, String propertyname)
        {
            this.entities = entities;
            this.component = component;
            this.property = property;
            this.propertyname = propertyname;
        }

        public override Boolean IsScale() => false;
        public override Boolean IsPreExtrapolateAsDefault() => false;

        public override String ToString()
        {
            return BuildPathForCustomProperty(entities, component.GetType(), property.Name);
        }

        public static String BuildPathForCustomProperty(IList<Entity> entities, Type component, String property)
        {
            var stringBuilder = new StringBuilder();
            AppendPathForEntities(stringBuilder, entities);
            AppendPathForComponent(stringBuilder, component);
            // For example, entity John, component Transform and property speed give
            // "@.John.!.Transform.#.speed".
            stringBuilder.Append("#.").Append(property);
            return stringBuilder.ToString();
        }

        public static String BuildPathForCustomProperty(Type component, String property)
        {
            var stringBuilder = new StringBuilder();
            AppendPathForComponent(stringBuilder, component);
            stringBuilder.Append("#.").Append(property);
            return stringBuilder.ToString();
        }
    }

    public class AnimatableDynamicAnimationTargetPath : AnimatableAnimationTargetPath
    {
        public List<(DynamicListAnimationTargetAttribute, String)> dynamicAttributes { get; internal set; }

        public override IDeepAccessor targetProperty => subProperty != null ? subProperty : property;

        public override Boolean IsScale() => isScale;

        /// <summary>
        /// Each dynamic attribute adds a list-element section "=.tag.+.name." in order, before the
        /// final "&amp;." target.
        /// </summary>
        public override String ToString()
        {
            var stringBuilder = new StringBuilder();
            AppendPathForEntities(stringBuilder, entities);
            AppendPathForComponent(stringBuilder, component.GetType());
            foreach (var a in dynamicAttributes)
            {
                stringBuilder.Append("=.").Append(a.Item1.curveTag).Append(".+.").Append(a.Item2).Append(".");
            }
            stringBuilder.Append("&.").Append(attribute.curveTag);
            if (subProperty != null)
            {
                stringBuilder.Append('.').Append(subProperty.Name);
            }
            return stringBuilder.ToString();
        }
    }


    public abstract class AnimatablePath
    {
        public abstract IDeepAccessor targetProperty { get; }
        public abstract Boolean IsScale();
        public abstract Boolean IsPreExtrapolateAsDefault();

        /// <summary>
        /// Declared abstract to force each path type to define its own ToString.
        /// </summary>
        public abstract override String ToString();

        /// <summary>
        /// builds upon <paramref name="stringBuilder"/> a portion of a <see cref="AnimatableSimplePath"/> designating
        /// the <paramref name="entities"/> that belong to this paths hierarchy.
        /// </summary>
        protected static void AppendPathForEntities(StringBuilder stringBuilder, IList<Entity> entities)
        {
            //E.G entities = `Types`/`John`/`LeftArm`
            //C.G stringBuilder               = `@.Types.@.John.@.LeftArm.
            foreach (var entity in entities)
            {
                // Every entity section ends with '.', so the component section can follow
                // directly.
                stringBuilder.Append("@.")
                    .Append(entity.name)
                    .Append('.');
            }
        }

        /// <summary>
        /// builds upon <paramref name="stringBuilder"/> a portion of a <see cref="AnimatableSimplePath"/> designating
        /// the script which the reflective operation is targetting
        /// </summary>
        protected static void AppendPathForComponent(StringBuilder stringBuilder, Type component)
        {
            // Component names exclude the namespace. Two types with the same name in different
            // namespaces produce the same path.
            stringBuilder.Append("!.").Append(component.Name)
                .Append('.');
        }

        /// <summary>
        /// Unlike AppendPathForComponent, there is no trailing '.', so the result is a prefix, not
        /// a full property path.
        /// </summary>
        public static String BuildPathForComponent(IList<Entity> entities, Type component)
        {
            var stringBuilder = new StringBuilder();
            AppendPathForEntities(stringBuilder, entities);
            stringBuilder.Append("!.").Append(component.Name);
            return stringBuilder.ToString();
        }

        public static String BuildPathForComponent(Type component)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("!.").Append(component.Name);
            return stringBuilder.ToString();
        }
    }

    /// <summary>
    /// Represents a simple path that animatable properties can use as their curves path. A <see cref="IAnimationCurve"/> can track it's path by holding
    /// a <see cref="AnimatablePropertyPath"/> to a property directly assignable for mechanisms that need reflection, reduced indirection(?), and
    /// subscription-event driven implementations which require scoped entity-based paths that are resilient to serialization and deserialization cycles.
    /// </summary>
    /// <remarks>
    /// I avoided using a public const char seperator to separate path whenever possible because not every separator was the same:
    /// For example, the '.' seperator would be ignored when using Hierarchy view because it performs its own traversal by matching exact prefix
    /// paths, and ignoring the remaining (suffix) portion. To avoid bugs from missing this awkward separator, I simply appended '.' manually at
    /// each <see cref="StringBuilder.Append"/> call. The downside is that this does scatter these implementation performance characteristics one off
    /// my minds control, but the positive is that each suffix path character acts as a fail-guard in case any one of the consumers doesn't read it
    /// the way I intended.
    /// </remarks>

    public class AnimatablePropertyPath : AnimatablePath
    {
        public List<Entity>                entities       { get; internal set; }
        public EntityComponent             component      { get; internal set; }
        public IDeepAccessor               property       { get; internal set; }
        public IDeepAccessor               subProperty    { get; internal set; }
        public Boolean                     isScale        { get; internal set; }
        /// <summary>
        /// False by default. Callers opt in per path.
        /// </summary>
        public Boolean                     preExtrapolateAsDefault { get; internal set; } = false; // most of the cases face keys need this

        public override IDeepAccessor targetProperty => subProperty != null ? subProperty : property;

        public override Boolean IsScale() => isScale;
        public override Boolean IsPreExtrapolateAsDefault() => preExtrapolateAsDefault;

        public override String ToString()
        {
            return BuildPathForProperty(entities, component.GetType(), property.Name, subProperty?.Name);
        }

        /// <summary>
        /// The property name follows the component section with no marker. For example, entity
        /// John, component Transform and property position give "@.John.!.Transform.position".
        /// </summary>
        public static String BuildPathForProperty(IList<Entity> entities, Type component, String property, String subProperty = null)
        {
            var stringBuilder = new StringBuilder();
            AppendPathForEntities(stringBuilder, entities);
            AppendPathForComponent(stringBuilder, component);
            stringBuilder.Append(property);

            if (subProperty != null)
            {
                stringBuilder.Append('.').Append(subProperty);
            }

            return stringBuilder.ToString();
        }

        public static String BuildPathForProperty(Type component, String property, String subProperty = null)
        {
            var stringBuilder = new StringBuilder();
            AppendPathForComponent(stringBuilder, component);
            stringBuilder.Append(property);

            if (subProperty != null)
            {
                stringBuilder.Append('.').Append(subProperty);
            }

            return stringBuilder.ToString();
        }
    }
}
