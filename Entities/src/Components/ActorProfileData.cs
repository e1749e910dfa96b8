/*
 * Carries an actor's name, color and per-dimension measurements as a serializable value. It is
 * built either from explicit values through the JSON constructor or by copying every Dimension
 * value out of an ActorProfileComponent. Lookups fall back to the helper's default for a dimension
 * missing from the dictionary, and the autoset flag is derived from the value through
 * IsDimensionValueAutoset. Equality compares name, color and this instance's measurements,
 * treating two autoset values as equal.
 */
using System;
using System.Collections.Generic;
using EntityTypes.Color;
using Entities.Extensions;
using Entities.Helper;
using MessagePack;
using Newtonsoft.Json;
using static Entities.Helper.ActorProfileHelper;

namespace Entities.Components;

/// <summary>
/// Holder for serializing ActorProfile component data
/// </summary>
[Serializable]
[MessagePackObject]
public class ActorProfileData : IHaveActorDimensions, IEquatable<ActorProfileData>
{
    [Key("Name")]
    public string Name { get; }

    [Key("Color")]
    public Color Color { get; }

    [Key("Measurements")]
    public Dictionary<ActorProfileHelper.Dimension, float> Measurements { get; } = new();


    [JsonConstructor]
    public ActorProfileData(string name, Color color, Dictionary<Dimension, float> measurements)
    {
        Name = name;
        Color = color;
        // Copies the passed dictionary, so later changes to the caller's dictionary do not reach
        // this instance. Null yields an empty dictionary, so every dimension then reads as its
        // default.
        Measurements = measurements == null
            ? new Dictionary<Dimension, float>()
            : new Dictionary<Dimension, float>(measurements);
    }

    public ActorProfileData(ActorProfileComponent actorProfileComponent)
    {
        if (actorProfileComponent == null)
            throw new ArgumentNullException(nameof(actorProfileComponent));

        Name = actorProfileComponent.entity.name;
        Color = actorProfileComponent.color;
        Measurements = new Dictionary<Dimension, float>();

        // Enumerates every declared Dimension value, so the result holds a key for each one.
        foreach (Dimension dimension in Enum.GetValues(typeof(Dimension)))
        {
            Measurements[dimension] = actorProfileComponent.GetDimensionValue(dimension);
        }
    }

    public float GetDimensionValue(Dimension dimension)
    {
        if (Measurements.TryGetValue(dimension, out float value))
            return value;

        return ActorProfileHelper.GetDefaultValue(dimension, true);
    }

    public float GetDimensionValue(Dimension dimension, out bool isAutosetValue)
    {
        float value = GetDimensionValue(dimension);
        // The flag depends only on the returned value, not on whether the key was stored or
        // defaulted.
        isAutosetValue = IsDimensionValueAutoset(value);
        return value;
    }

    public float GetTotalHeight()
    {
        return GetDimensionValue(Dimension.TotalHeight);
    }

    public void SetDimension(Dimension dimension, float value)
    {
        Measurements[dimension] = value;
    }

    public void GetMinimumMaximum(Dimension dimension, out float min, out float max)
    {
        // Passes this whole instance, not just the dimension, to the helper.
        ActorProfileHelper.GetDimensionsMinimumMaximum(this, dimension, out min, out max);
    }

    public bool Equals(ActorProfileData other)
    {
        if (other == null)
            return false;

        if (Name != other.Name)
            return false;

        if (Color != other.Color)
            return false;

        // Only this instance's keys are walked, and a key missing on the other side falls back to
        // the helper's default for that dimension. Keys held only by the other
        // instance are never compared.
        foreach (KeyValuePair<Dimension, float> pair in Measurements)
        {
            // If both values are autoset, they are equal.
            float otherValue = other.GetDimensionValue(pair.Key);

            if (IsDimensionValueAutoset(pair.Value) && IsDimensionValueAutoset(otherValue))
                continue;

            // Otherwise exact float equality decides: 1.8 against 1.8000001 makes the instances
            // unequal.
            if (pair.Value != otherValue)
                return false;
        }

        return true;
    }

    public override bool Equals(object obj)
    {
        if (obj is ActorProfileData actorProfileData)
            return Equals(actorProfileData);

        return false;
    }

    public override string ToString()
    {
        // Output starts with name and color, then adds one ", label: value" pair per stored key.
        // With no measurements it is just "Name, Color".
        string measurements = $"{Name}, {Color}";

        foreach (Dimension dimension in Measurements.Keys)
            measurements += $", {dimension.GetDescription()}: {Measurements[dimension]}";

        return measurements;
    }

    public override int GetHashCode()
    {
        // Measurements are left out of the hash. Instances that are equal under Equals always
        // share name and color, so they still hash alike.
        return (Name, Color).GetHashCode();
    }
}
