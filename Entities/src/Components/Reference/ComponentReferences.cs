/*
 * Ties a component reference to its target by a stored GUID, not just an object. The world's
 * Indexer records which references point at each id. When an id changes, the Internal_UpdateId
 * calls move each matching reference to the new id, whether it is held directly or inside
 * ComponentDictionary or ComponentList. Only the GUID is serialized, so after loading, Deserialize
 * must be called with the world to resolve the component and register it with the Indexer again.
 */
using MessagePack;
using Entities;
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityTypes;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using EntityMathematics;
using MessagePack;
using EntityMathematics.Extensions;
using Entities.Persistence;
using Entities.Persistence.IWorld;

namespace Entities.Components.Reference;

[Serializable]
public partial class ComponentDictionary<T, C> : Dictionary<T, C>, IComponentReferenceIDHandler
{
    /// <summary>
    /// Each value must implement IComponentReferenceIDHandler or the cast throws. Only values whose
    /// ComponentID equals oldId are forwarded, so references to other components keep their ids.
    /// </summary>
    public void Internal_UpdateId(Guid oldId, Guid newId)
    {
        foreach (var value in Values)
        {
            var f = (IComponentReferenceIDHandler)value;

            if (f.ComponentID == oldId)
            {
                f?.Internal_UpdateId(oldId, newId);
            }
        }
    }
}

[Serializable]
public partial class ComponentList<C> : List<C>, IComponentReferenceIDHandler
{
    public void Internal_UpdateId(Guid oldId, Guid newId)
    {
        foreach (var item in this)
        {
            var f = (IComponentReferenceIDHandler)item;

            if (f.ComponentID == oldId)
            {
                f?.Internal_UpdateId(oldId, newId);
            }
        }
    }
}


[MessagePackObject]
public class ComponentReference<T> : IComponentReference, IComponentReferenceIDHandler where  T : EntityComponent
{
    [IgnoreDataMember]
    private T _component;

    [IgnoreDataMember] private IWorldOfEntities _world;
        
    [IgnoreDataMember]
    public Guid ComponentID => componentIdInternal;

    [IgnoreDataMember]
    public T component
    {
        // With no cached component, the getter resolves it from the stored id through the world on
        // every read, without storing the result.
        get => _component ?? GetFromIndexer(_world);
        // The world is taken from the new value before re-indexing. Listeners hear of the change
        // only after the id and Indexer are updated. Assigning null leaves the id as Guid.Empty.
        set
        {
            _world = value?.entity?.world;
            SetComponentSilently(value);
            onValueChange?.Invoke(this, _component);
        }
    }
        
    [IgnoreDataMember]
    public EntityComponent BaseComponent
    {
        get => component;
        // A value that is not a T becomes null through the as cast, which clears the reference.
        set => component = value as T;
    }
        
    [IgnoreDataMember]
    public Type BaseComponentType => typeof(T);

    /// <summary>
    /// This is the only serialized member; Deserialize rebuilds the component and world from it.
    /// </summary>
    [MessagePack.Key("componentId")]
    private Guid componentIdInternal;

    [IgnoreMember]
    public bool IsValid => component?.entity?.BelongsInAWorld() ?? false;

    internal event System.EventHandler<T> onValueChange;

    public ComponentReference()
    {
            
    }

    internal ComponentReference(T value)
    {
        component = value;
    }
        
    public virtual void Deserialize(IWorldOfEntities world)
    {
        _world = world;

        // A default id means nothing was referenced, so the cache is cleared and nothing is
        // indexed.
        if (componentIdInternal != default)
        {
            _component = GetFromIndexer(world);
            // Removed first, so a reference deserialized again stays indexed once.
            _component?.entity?.world?.Indexer?.DeIndexEntityComponentReference(componentIdInternal, this);
            _component?.entity?.world?.Indexer?.IndexEntityComponentReference(componentIdInternal, this);
        }
        else
        {
            _component = default;
        }
    }
    
    private T GetFromIndexer(IWorldOfEntities world) => (T)(world?.GetComponentByID(componentIdInternal));

    public void SetComponentSilently(T component)
    {
        _component = component;
        UpdateId(component?.guid ?? Guid.Empty);
    }

    public void Internal_UpdateId(
        Guid oldId,
        Guid newId
    )
    {
        if(component is not null && component.entity.world != _world)
            _world = component.entity.world;
        
        // The id is rewritten only when oldId matches; External_UpdateId below skips this check.
        if (oldId == componentIdInternal)
        {
            UpdateId(newId);
        }
    }
    
    public void External_UpdateId(Guid newId)
    {
        if(component is not null && component.entity.world != _world)
            _world = component.entity.world;
        
        UpdateId(newId);
    }

    public override string ToString() => "ComponentRef:" + (component?.entity.name ?? "Not-set");
        
    /// <summary>
    /// Example: a fresh reference with id Guid.Empty, set to a component with id A, skips
    /// de-indexing and is indexed under A. Changing to B later de-indexes it under A and indexes it
    /// under B.
    /// </summary>
    private void UpdateId(Guid newId)
    {
        // Checks for empty guid as this would
        // otherwise cause a null entry to be stored using key: guid.empty
        // as the old id in the indexer.
        if (component?.entity != null && (componentIdInternal != Guid.Empty || newId == Guid.Empty))
        {
            component?.entity?.world?.Indexer.DeIndexEntityComponentReference(componentIdInternal, this);
        }
            
        componentIdInternal = newId;

        component?.entity?.world?.Indexer?.IndexEntityComponentReference(componentIdInternal, this);
    }
}
