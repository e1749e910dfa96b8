namespace Entities.Animation.Constraints;

using System;
using Entities.Abstractions.Helper;
using Entities.Components;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

/// <summary>
/// References a component inside an animatable by the animatable's key and the component's path.
/// </summary>
[MessagePackObject]
public class ConstraintComponentReference<T> : IConstraintComponentReference where T : EntityComponent
{
    [IgnoreMember]
    private readonly ILogger _logger;

    /// <summary>
    /// Constructs a new instance of <see cref="ConstraintComponentReference{T}"/>.
    /// </summary>
    public ConstraintComponentReference()
    {
        _logger = Logger.GetLogger<ConstraintComponentReference<T>>();
    }

    /// <summary>
    /// Gets the type of the referenced component.
    /// </summary>
    public Type GetComponentReferenceType()
    {
        return typeof(T);
    }

    /// <summary>
    /// The key of the animatable that holds the target component.
    /// </summary>
    [Key("AnimatableKey")]
    [ExposedProperty("AnimatableKey")]
    public string animatableKey { get; set; }

    /// <summary>
    /// The path of the target component within the animatable.
    /// </summary>
    [Key("ComponentPath")]
    [ExposedProperty("ComponentPath")]
    public string componentPath { get; set; }

    /// <summary>
    /// A complete path to access the target component in an animatable.
    /// It is a concatenation of the <see cref="animatableKey"/> and <see cref="componentPath"/>.
    /// </summary>
    [IgnoreMember]
    public string fullPath => animatableKey + "|" + componentPath;

    /// <summary>
    /// Same text as fullPath: the animatable key and the component path joined by a vertical bar.
    /// </summary>
    [IgnoreMember]
    public string FriendlyName => animatableKey + "|" + componentPath;

    /// <summary>
    /// Sets up the path that this reference points to. 
    /// </summary>
    public void SetPath(string animatableKey,
                        string componentPath)
    {
        this.animatableKey = animatableKey;
        this.componentPath = componentPath;
    }

    /// <summary>
    /// Retrieves the referenced component.
    /// </summary>
    public T GetReferencedComponent(ReadOnlySpan<BaseAnimatableReference> animatables)
    {
        // Returns the first animatable whose key matches, whose target has a component, and whose
        // component path resolves to a T. A path that resolves to another type is logged and the
        // search goes on; null is returned when nothing matches.
        foreach (var animatable in animatables)
        {
            // Keys are compared with ordinal string equality, so a null key only matches another
            // null key.
            if (animatable.GetKey() != animatableKey)
            {
                continue;
            }

            if (animatable.target.component == null)
            {
                continue;
            }

            var checkResult = animatable.target.component.ResolvePathForComponent(componentPath);

            if (checkResult == null)
            {
                continue;
            }

            if (checkResult is T convertedComponent)
            {
                return convertedComponent;
            }

            _logger.Information(checkResult + " is not a " + GetComponentReferenceType());
        }

        return null;
    }

    public EntityComponent GetReferencedEntityComponent(ReadOnlySpan<BaseAnimatableReference> animatables)
    {
        return GetReferencedComponent(animatables);
    }

    /// <summary>
    /// MemberwiseClone gives a shallow copy: the copy shares the logger and both path strings with
    /// this instance.
    /// </summary>
    public object Copy()
    {
        return MemberwiseClone();
    }
}
