/*
 * Builds a tree of named scene nodes, where each node holds a list of components and a list of
 * child nodes and is serialized with MessagePack. Component add and remove keep two lookup caches
 * in step with the list: one keyed by exact runtime type and one keyed by guid. The parent keeps a
 * name index of its children. After deserialization, OnDeserialize rebuilds the caches, transform
 * and parent links. SetParent and AddChild call each other to keep both sides of a parent link and
 * the world membership consistent. Rename and the component subscribe methods carry Syncable names
 * so the synchronization layer can find and invoke them by string.
 */
using Entities;
using Entities.Abstractions.Generics;
using Entities.Components;
using Entities.Components.Reference;
using Entities.Connection;
using Entities.Enumerators;
using Entities.Helper;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using IWorld = Entities.Persistence.IWorld;
using Entities.Reflection;
using Entities.Synchronization;
using MessagePack;
using Jalvorix.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Entities
{
    /// <summary>
    /// Only components, children and the inherited name and guid carry keys. Parent, world,
    /// transform and every cache are absent after deserializing until SetWorldAndDeserialize or
    /// OnDeserialize restores them.
    /// </summary>
    [MessagePackObject]
    public class Entity : SceneElement, IPropertyAccessor, ISynchronizedMemberPathSegment
    {
        #region Serialized

        /// <summary>
        /// Holds the cached result of FindRoot. It is only valid while hierarchyChanged is false.
        /// </summary>
        [IgnoreMember] private Entity _root;

        /// <summary>
        /// These strings are the Syncable names of Rename, SubscribeAddComponent and
        /// SubscribeRemoveComponent. SynchronizationFactory.FindMethod matches a requested name
        /// against them exactly.
        /// </summary>
        public const string NAME_SYNC_KEY = "entityRename";

        public const string ADD_COMPONENT = "addComponent";
        public const string REMOVE_COMPONENT = "removeComponent";

        /// <summary>
        /// SetWorld changes only this entity. SetParent is what pushes a new world down a whole
        /// subtree.
        /// </summary>
        [IgnoreMember] public IWorld.IWorldOfEntities world { get; private set; }

        /// <summary>
        /// AddComponent and OnDeserialize set this to the most recently added TransformComponent.
        /// RemoveComponent leaves it unchanged.
        /// </summary>
        [IgnoreMember] public TransformComponent transform { get; private set; }

        /// <summary>
        /// Holds components in insertion order. GetComponentWithInterface, GetComponent(Type) and
        /// GetValue scan this list in that order. The typed lookups go through the caches instead.
        /// </summary>
        [Key("components")] [PathContainer] public readonly EventList<EntityComponent> components = new();

        /// <summary>
        /// Change this only through AddChild, RemoveChild or SetParent, so that parent links and
        /// childrenCacheDictionary stay consistent with it.
        /// </summary>
        [Key("children")] public readonly EventList<Entity> children = new();

        #endregion Serialized

        /// <summary>
        /// Keyed by component.GetType(), so a lookup by a base type finds nothing. Each list is in
        /// add order, and a key is removed when its list empties.
        /// </summary>
        [IgnoreMember] public readonly Dictionary<Type, List<EntityComponent>> cacheTypedComponents = new();

        /// <summary>
        /// Keyed by the guid a component had when it was cached. Several components may share a
        /// guid, and lookups return the first one added.
        /// </summary>
        [IgnoreMember] public readonly Dictionary<Guid, List<EntityComponent>> cacheIdComponents = new();

        /// <summary>
        /// Maps a child's name to every child with that name, in add order. FindImmediateChild
        /// returns the first entry.
        /// </summary>
        [IgnoreMember] protected readonly Dictionary<string, List<Entity>> childrenCacheDictionary = new();

        /// <summary>
        /// Starts true so the first read of root computes it.
        /// </summary>
        [IgnoreMember] private bool hierarchyChanged { get; set; } = true;

        [IgnoreMember] public Entity parent { get; private set; }

        [IgnoreMember] public int childCount => children.Count;

        [IgnoreMember] public EventList<Entity> ChildrenEvents => children;

        /// <summary>
        /// Returns component names in list order. These are the only paths GetValue accepts.
        /// </summary>
        public IReadOnlyList<string> GetAllPaths()
        {
            List<string> paths = new List<string>();
            foreach (var c in components)
            {
                paths.Add(c.Name);
            }

            return paths;
        }

        /// <summary>
        /// Returns the first component whose Name equals path exactly (case-sensitive). It throws
        /// when no component matches, rather than returning null.
        /// </summary>
        public object GetValue(string path)
        {
            foreach (var c in components)
            {
                if (c.Name == path)
                {
                    return c;
                }
            }

            throw new Exception("GetValue " + path + " path not found in entity " + name);
        }

        public void SetValue(string path, object value)
        {
        }

        [IgnoreMember] public bool isLive { get; set; } = false;

        /// <summary>
        /// Rename raises this after name already holds the new value. The event argument is the old
        /// name.
        /// </summary>
        public event EventHandler<string> onEntityRenamed;

        private EventList<EntityComponent> GetAllComponents() => components;

        #region Constructors

        public Entity()
        {
            // The implicit SceneElement base constructor has already generated a guid. This
            // replaces it with another generated one.
            guid = GuidFactory.GenerateUniqueGuid();
        }

        public Entity(string name)
            : this()
        {
            this.name = name;
        }

        /// <summary>
        /// The base constructor still generates a guid, which the given guid then overwrites.
        /// </summary>
        public Entity(string name, Guid guid)
        {
            this.name = name;
            this.guid = guid;
        }

        #endregion

        //region ComponentManagement

        #region AddComponenets

        public T AddComponent<T>() where T : EntityComponent
        {
            return AddComponent(typeof(T)) as T;
        }

        public T AddComponent<T>(Guid guid) where T : EntityComponent
        {
            return AddComponent(typeof(T), guid) as T;
        }

        public EntityComponent AddComponent(Type type)
        {
            // IsSubclassOf is strict, so EntityComponent itself is rejected as well as unrelated
            // types. Activator also needs a public parameterless constructor.
            if (!type.IsSubclassOf(typeof(EntityComponent)))
            {
                throw new Exception("Type must be subclass of Entity Component");
            }

            var component = Activator.CreateInstance(type) as EntityComponent;

            return AddComponent(component);
        }

        public EntityComponent AddComponent(Type type, Guid guid)
        {
            if (!type.IsSubclassOf(typeof(EntityComponent)))
            {
                throw new Exception("Type must be subclass of Entity Component");
            }

            var component = Activator.CreateInstance(type) as EntityComponent;

            // The guid is assigned before AddComponent, so the guid cache files the component
            // under the given id.
            component.guid = guid;

            return AddComponent(component);
        }

        /// <summary>
        /// Steps run in this order: bind the component to this entity, append it to the list,
        /// capture a TransformComponent as transform, then cache it. Nothing checks for duplicates,
        /// so adding the same instance twice lists and caches it twice.
        /// </summary>
        public EntityComponent AddComponent(EntityComponent entityComponent)
        {
            entityComponent.InitEntity(this);

            components.Add(entityComponent);
            if (entityComponent is TransformComponent transformComponent)
            {
                transform = transformComponent;
            }

            // The typed and guid lookups read only the caches, so a component added to the list
            // without this call is invisible to GetComponent<T> and GetComponentById.
            CacheAddComponent(entityComponent);

            return entityComponent;
        }

        public void AddComponents(IEnumerable<EntityComponent> entityComponents)
        {
            foreach (var component in entityComponents)
            {
                AddComponent(component);
            }
        }

        public T AddComponentIfNotExist<T>() where T : EntityComponent
        {
            // The check uses the exact-type cache. If only a subclass of T is present, a new T is
            // still added.
            var exist = GetComponent<T>();
            if (exist != null)
            {
                return exist;
            }

            return AddComponent<T>();
        }

        #endregion

        #region GetComponent

        /// <summary>
        /// Matches the exact runtime type only and returns the first one added, or null. For
        /// example, with only a component of class D deriving from T, GetComponent&lt;T&gt;()
        /// returns null while GetComponent(typeof(T)) finds it.
        /// </summary>
        public T GetComponent<T>() where T : EntityComponent
        {
            Type key = typeof(T);
            if (!cacheTypedComponents.ContainsKey(key)) return null;
            return cacheTypedComponents[key][0] as T;
        }

        /// <summary>
        /// C# 7.0 overload [Out Parameter Generic Overload]
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="component"></param>
        /// <returns></returns>
        public bool TryGetComponent<T>(out T component) where T : EntityComponent
        {
            component = GetComponent<T>();

            return component != null;
        }

        public List<T> GetComponents<T>() where T : EntityComponent
        {
            Type key = typeof(T);
            // Returns null rather than an empty list when there is no match. Each call builds a
            // new list.
            if (!cacheTypedComponents.ContainsKey(key)) return null;

            List<T> arr = new List<T>();
            foreach (var item in cacheTypedComponents[key])
            {
                arr.Add(item as T);
            }

            return arr;
        }

        public int GetComponentsCount<T>() where T : EntityComponent
        {
            Type key = typeof(T);
            if (!cacheTypedComponents.ContainsKey(key)) return 0;
            return cacheTypedComponents[key].Count;
        }

        /// <summary>
        /// Better than GetComponents&lt;T&gt; in that it does not produce any garbage.
        /// </summary>
        /// <param name="arr"></param>
        /// <typeparam name="T"></typeparam>
        public void GetComponents<T>(EntityComponent[] arr) where T : EntityComponent
        {
            // The caller must size arr, for example with GetComponentsCount<T>(). Items fill from
            // index 0, slots beyond the count keep their old contents, and a shorter array throws
            // IndexOutOfRangeException.
            if (cacheTypedComponents.TryGetValue(typeof(T), out var cache))
            {
                for (int i = 0, len = cache.Count; i < len; i++)
                {
                    arr[i] = cache[i];
                }
            }
        }

        public T GetComponentInParent<T>() where T : EntityComponent
        {
            // Checks each entity that EntityFromChildToParentEnumerable yields between root and
            // this. It returns the first exact-type match, or null.
            foreach (var o in new EntityFromChildToParentEnumerable(root, this))
            {
                Entity entity = o;


                T comp = entity.GetComponent<T>();

                if (comp != null)
                {
                    return comp;
                }
            }

            return null;
        }

        /// <summary>
        /// C# 7.0 overload [Out Parameter Generic Overload]
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="component"></param>
        /// <returns></returns>
        public bool TryGetComponentInParent<T>(out T component) where T : EntityComponent
        {
            component = GetComponentInParent<T>();

            return component != null;
        }

        public T GetComponentInChildren<T>() where T : EntityComponent
        {
            // Unlike GetComponent<T>, this uses an is-test, so subclasses of T match. The search
            // is depth-first pre-order: this entity, then all of child 0's subtree, then child
            // 1's, and so on.
            T comp = GetComponentWithInterface<T>();
            if (comp != null) return comp;

            for (int i = 0; i < childCount; i++)
            {
                T c = children[i].GetComponentInChildren<T>();
                if (c != null) return c;
            }

            return null;
        }

        /// <summary>
        /// C# 7.0 overload [Out Parameter Generic Overload]
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="component"></param>
        /// <returns></returns>
        public bool TryGetComponentInChildren<T>(out T component) where T : EntityComponent
        {
            component = GetComponentInChildren<T>();

            return component != null;
        }

        public T[] GetComponentsInChildren<T>() where T : EntityComponent
        {
            List<T> arr = new List<T>();

            // Collects whatever ComponentsOfTypeInHierarchyEnumerable<T> yields for this subtree,
            // keeping only items that are T.
            foreach (var o in new ComponentsOfTypeInHierarchyEnumerable<T>(this))
            {
                var item = o;
                if (item is T value) arr.Add(value);
            }

            return arr.ToArray();
        }

        public int GetComponentsInChildrenCount<T>() where T : EntityComponent
        {
            // Sums exact-type counts across the whole subtree. For example, two T here plus one in
            // a grandchild gives 3. Use this to size the array for
            // GetComponentsInChildren<T>(arr).
            int count = GetComponentsCount<T>();

            for (int i = 0; i < childCount; i++)
            {
                count += children[i].GetComponentsInChildrenCount<T>();
            }

            return count;
        }

        /// <summary>
        /// Fills depth-first pre-order. The shared ref index makes each entity continue writing
        /// where the previous one stopped. arr must hold the subtree total, or this throws
        /// IndexOutOfRangeException.
        /// </summary>
        private void GetComponentsInChildrenInternal<T>(EntityComponent[] arr, ref int index) where T : EntityComponent
        {
            if (cacheTypedComponents.TryGetValue(typeof(T), out var cache))
            {
                for (int i = 0, len = cache.Count; i < len; i++)
                {
                    arr[index] = cache[i];
                    index++;
                }
            }

            for (int i = 0; i < childCount; i++)
            {
                children[i].GetComponentsInChildrenInternal<T>(arr, ref index);
            }
        }

        public void GetComponentsInChildren<T>(EntityComponent[] arr) where T : EntityComponent
        {
            int index = 0;
            GetComponentsInChildrenInternal<T>(arr, ref index);
        }

        // You want to find a component which is an interface.
        public T GetComponentWithInterface<T>() where T : class
        {
            // Returns the first component in list order that is T. T may be an interface or any
            // class.
            foreach (var component in components)
            {
                if (component is T foundComponent) return foundComponent; // c# 7
            }

            return null;
        }

        /// <summary>
        /// C# 7.0 overload [Out Parameter Generic Overload]
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="component"></param>
        /// <returns></returns>
        public bool TryGetComponentWithInterface<T>(out T component) where T : class
        {
            foreach (var c in components)
            {
                if (c is T value)
                {
                    component = value;
                    return true;
                }
            }

            component = default;

            return false;
        }

        public EntityComponent GetComponent(Type componentType)
        {
            // Matches the exact type or a subclass. Interfaces never match here because
            // IsSubclassOf is false for them, so use GetComponentWithInterface for those.
            return components.FirstOrDefault(c => c.GetType() == componentType || c.GetType().IsSubclassOf(componentType));
        }

        public EntityComponent GetComponentById(Guid id)
        {
            // Returns the first component cached under this guid, or null.
            if (!cacheIdComponents.ContainsKey(id)) return null;
            return cacheIdComponents[id][0];
        }

        #endregion

        #region RemoveComponent

        public void RemoveAllComponents<T>() where T : EntityComponent
        {
            // Iterates a copy because RemoveComponent changes components during the loop. The
            // is-test also removes subclasses of T.
            foreach (var c in new List<EntityComponent>(components))
            {
                if (c is T) RemoveComponent(c);
            }
        }

        public void RemoveComponent(EntityComponent component)
        {
            // The component must belong to this entity. Otherwise CacheRemoveComponent indexes a
            // missing cache key and throws KeyNotFoundException.
            components.Remove(component);
            CacheRemoveComponent(component);
        }

        #endregion

        //endregion

        //region Hierarchy

        [Syncable(NAME_SYNC_KEY)]
        public void Rename(string newName)
        {
            // The old name is kept for the event and for moving the parent's index entry. For
            // example, renaming child A to B takes it out of the parent's list under A (dropping
            // that key if the list empties) and appends it under B.
            string oldName = name;

            name = newName;
            onEntityRenamed?.Invoke(this, oldName);

            // update parent children cache name indexes
            parent?.RemoveFromChildrenNameIndexCache(oldName, this);
            parent?.AddToChildrenNameIndexCache(newName, this);
        }

        /// <summary>
        /// Does nothing if the name is absent. It drops the key once its list is empty, so
        /// FindImmediateChild then returns null for that name.
        /// </summary>
        protected void RemoveFromChildrenNameIndexCache(string name, Entity entity)
        {
            if (childrenCacheDictionary.TryGetValue(name, out var list))
            {
                list.Remove(entity);
                if (list.Count == 0)
                {
                    childrenCacheDictionary.Remove(name);
                }
            }
        }

        protected void AddToChildrenNameIndexCache(string name, Entity entity)
        {
            // Creates the list on first use of a name. Entries are not checked for duplicates.
            if (!childrenCacheDictionary.TryGetValue(name, out var list))
            {
                list = new List<Entity>();
                childrenCacheDictionary.Add(name, list);
            }

            list.Add(entity);
        }

        public void SetWorld(IWorld.IWorldOfEntities world)
        {
            this.world = world;
        }

        public void OnDeserialize()
        {
            // Rebuilds the type cache from the serialized list and restores transform. It also
            // re-binds each component to this entity.
            cacheTypedComponents.Clear();

            foreach (EntityComponent component in components)
            {

                component.InitEntity(this);
                if (component is TransformComponent transformComponent)
                {
                    transform = transformComponent;
                }

                CacheAddComponent(component);
            }

            // Sets the field directly instead of calling SetParent, so no world changes or parent
            // events happen. It does not recurse, so each child needs its own OnDeserialize.
            for (int i = 0; i < childCount; i++)
            {
                children[i].parent = this;
            }

            // The name index is rebuilt from the children's current names.
            childrenCacheDictionary.Clear();
            foreach (var child in children)
            {
                AddToChildrenNameIndexCache(child.name, child);
            }
        }

        public void SetWorldAndDeserialize(IWorld.IWorldOfEntities world)
        {
            // World is assigned before OnDeserialize runs.
            this.world = world;
            OnDeserialize();
        }

        public void ResolveDependencies()
        {
            // Calls OnDeserialize on each component that implements IDeserializerHandler, in list
            // order. Entity.OnDeserialize does not call this, so the caller runs it as a separate
            // step.
            foreach (EntityComponent component in components)
            {
                if (component is IDeserializerHandler dependencyComponent)
                {
                    dependencyComponent.OnDeserialize();
                }
            }
        }

        //endregion

        internal void CacheAddComponent(EntityComponent component)
        {
            // The guid key is read at add time. A component's guid must therefore not change while
            // it is cached, or CacheRemoveComponent would look it up under the new key.
            Type key = component.GetType();
            if (!cacheTypedComponents.ContainsKey(key)) cacheTypedComponents.Add(key, new List<EntityComponent>());
            cacheTypedComponents[key].Add(component);

            Guid keyId = component.guid;
            if (!cacheIdComponents.ContainsKey(keyId)) cacheIdComponents.Add(keyId, new List<EntityComponent>());
            cacheIdComponents[keyId].Add(component);
        }

        private void CacheRemoveComponent(EntityComponent component)
        {
            // Throws KeyNotFoundException if this type or guid was never cached. Keys whose lists
            // empty are removed.
            Type key = component.GetType();
            cacheTypedComponents[key].Remove(component);
            if (cacheTypedComponents[key].Count == 0) cacheTypedComponents.Remove(key);

            Guid keyId = component.guid;
            cacheIdComponents[keyId].Remove(component);
            if (cacheIdComponents[keyId].Count == 0) cacheIdComponents.Remove(keyId);
        }

        internal void CacheClearComponents()
        {
            // Clears only the caches. The components list is untouched, so lookups return nothing
            // until components are cached again.
            cacheTypedComponents.Clear();
            cacheIdComponents.Clear();
        }

        public void SyncComponents(Entity sourceEntity)
        {
            // This will update every components to be the same as source entity (it will add components), not remove them.
            // Attention! This doesn't set parent, names or tag or other entity specific stuff. SetParent() need to be called.
            transform.Copy(sourceEntity.transform);
            // Both entities need a transform for the Copy above. Source components are matched by
            // guid, and any missing one is added as the same instance, re-bound to this entity
            // rather than cloned.
            for (int i = 0; i < sourceEntity.components.Count; i++)
            {
                EntityComponent component = sourceEntity.components[i];
                SyncAddComponent(component);
            }
        }

        public void SyncRemoveComponent(Guid componentId)
        {
            // An unknown guid is ignored.
            var comp = GetComponentById(componentId);
            if (comp != null)
            {
                RemoveComponent(comp);
            }
        }

        public void SyncAddComponent(EntityComponent component)
        {
            // There are three cases: a known guid whose component is IInputSyncable copies values
            // from the given one, an unknown guid adds the given instance, and a known guid that
            // is not IInputSyncable does nothing.
            var comp = GetComponentById(component.guid);

            if (comp is IInputSyncable syncable)
            {
                syncable.Copy(component);
            }
            else if (comp == null)
            {
                component.InitEntity(this);
                AddComponent(component);
            }
        }

        public override string ToString()
        {
            return "Entity:" + name;
        }
        
        /// <summary>
        /// Combines the "Entity" prefix with the guid string. SynchronizationMember uses this as
        /// the base of its target paths.
        /// </summary>
        [IgnoreMember] public string TotalPath => SerializedPropertyChange.BuildPath("Entity", PathSegment);

        [IgnoreMember] public string PathSegment => guid.ToString();

        /// <summary>
        /// Raised last in SetParent, after the links, world and transform are updated. The argument
        /// is the new parent, which may be null.
        /// </summary>
        public event EventHandler<Entity> onParentChanged;

        /// <summary>
        /// Sets parent of this entity to newParent.
        /// This method is part of the greater hierarchy mechanics and as such shouldn't
        /// be altered by bypassing the logic through setting the parent field directly.
        /// Throws EntityHierarchyException when entity tries to set itself as a parent.
        /// </summary>
        /// <param name="newParent">The new parent entity which to add this as a child.</param>
        /// <param name="persistLocalValues">If true, keeps the local transformation
        /// when settings the new parent. If false, the position of the entity might
        /// be non-local (depending on the parent transformation).</param>
        public void SetParent(Entity newParent, bool persistLocalValues = false)
        {
            // Only direct self-parenting is rejected here. Making an ancestor the parent is not
            // checked.
            if (newParent == this)
            {
                throw new EntityHierarchyException($"Entity tries to set itself as a parent. An entity cannot be a child of itself.");
            }

            // from null (in a world) to some entity
            if (parent == null && newParent != null)
            {
                // An entity without a parent leaves its world through Remove before it gains a
                // parent.
                world?.Remove(this);
            }

            // Two situation
            // from null to some entity meaning that we need to update the root and the hierarchy
            // from entity to different entity, meaning that y need to update root and hierarchy
            // (we dont need to know the current parent)
            // if the new parent is different than actual world we have to populate the hierarchy on indexer
            if (newParent != null && world != newParent.world)
            {
                // When moving to a different world, every entity in this subtree takes the new
                // parent's world. IndexHierarchy then goes through the new world, since world has
                // just been replaced.
                foreach (var o in new AllEntitiesInHierarchyEnumerable(this))
                {
                    var e = o;
                    e.SetWorld(newParent.world);
                }
                world?.IndexHierarchy(this);
            }



            // Finally we create the new relationships/hierarchy of parent-children relationship on the entity
            parent?.RemoveChild(this);
            // The old parent drops this child and its name-index entry first, using the old parent
            // value.
            parent = newParent;
            // AddChild calls back into SetParent when IsParent is false; since parent is already
            // set here, that recursion does not happen.
            newParent?.AddChild(this, persistLocalValues);

            
            // With no new parent, the entity is registered as a root of its current world.
            if (newParent == null)
            {
                // set this as new world root
                world?.AddEntityAsRoot(this);
            }
            
            

            // set the new parent 
            parent = newParent;
            // Transform recomputation runs only once the parent is final. SetHierarchyChanged then
            // invalidates the cached root for the whole subtree.
            transform?.ChangeHierarchy(persistLocalValues);
            SetHierarchyChanged();
            onParentChanged?.Invoke(this, newParent);
        }

        /// <summary>
        /// Remove this entity from the current world (should only be
        /// called on root objects)
        /// </summary>
        internal void RemoveFromWorld()
        {
            // World is cleared first, so the SetParent(null) call skips both world.Remove and
            // AddEntityAsRoot and only unlinks the entity from its parent.
            SetWorld(null);
            SetParent(null);
        }

        internal void RemoveChild(Entity child)
        {
            // Does nothing if the entity is not a child.
            if (!children.Contains(child)) return;
            children.Remove(child);
            RemoveFromChildrenNameIndexCache(child.name, child);
        }

        internal void AddChild(Entity child, bool persistLocalValues = false)
        {
            // For example, p.AddChild(c) with c parented elsewhere: IsParent is false, so
            // c.SetParent(p) runs. That call detaches c from its old parent, sets c.parent and
            // re-enters AddChild, which returns at the Contains check. The name index entry is
            // then added once, here.
            if (child == null) throw new Exception("Entity.AddChild(Entity) :: Entity is not allowed to be null");

            if (children.Contains(child)) return;

            children.Add(child);
            if (!IsParent(child))
                child.SetParent(this, persistLocalValues);

            AddToChildrenNameIndexCache(child.name, child);
        }

        public bool IsParent(Entity target)
        {
            // Returns true for any ancestor, not only the direct parent. For example, in A above B
            // above C, A.IsParent(C) is true. target must not be null.
            if (target.parent == this) return true;
            if (target.parent == null) return false;
            return IsParent(target.parent);
        }

        /// <summary>
        /// Checks only the direct parent.
        /// </summary>
        public bool IsChildOf(Entity trans) => parent == trans;

        public Entity GetChild(int index) => children[index];

        [IgnoreMember] public Entity root
        {
            get
            {
                // The cached value is reused until SetHierarchyChanged marks this entity again.
                if (hierarchyChanged)
                {
                    _root = FindRoot();
                    hierarchyChanged = false;
                }

                return _root;
            }
        }

        public Entity FindRoot()
        {
            // Walks up on every call without using the cached root.
            if (parent == null) return this;
            return parent.FindRoot();
        }

        public Entity FindImmediateChild(string name)
        {
            // Exact-name match among direct children only. It returns the first child added under
            // that name.
            if (childrenCacheDictionary.ContainsKey(name))
            {
                return childrenCacheDictionary[name][0];
            }
            else return null;
        }

        public bool TryFindEntityInHierarchy(string name, out Entity entity)
        {
            // Searches depth-first pre-order and includes this entity itself.
            if (this.name == name)
            {
                entity = this;
                return true;
            }

            for (int i = 0; i < children.Count; i++)
            {
                if (children[i].TryFindEntityInHierarchy(name, out entity))
                {
                    return true;
                }
            }

            entity = null;
            return false;
        }

        public bool IsRoot()
        {
            // Uses a fresh FindRoot walk, not the cached root.
            return FindRoot() == this;
        }

        private void SetHierarchyChanged()
        {
            // Recurses because every descendant's root changes along with this one.
            hierarchyChanged = true;
            foreach (var child in children) child.SetHierarchyChanged();
        }

        /// <summary>
        /// this will call if one of ancestors change it's guid
        /// args 1: guid old, args 2 new guid
        /// </summary>
        
        internal event EventHandler<(Guid old, Guid newGuid)> OnHierarchyGuidChange;

        #region Reference

        public bool BelongsInAWorld()
        {
            // root is never null, since FindRoot returns at least this entity, so the result
            // follows world.
            return world != null && root != null;
        }

        #endregion // --------------------- REFERENCE END -------------------------------

        internal void ChangeId(Guid newId)
        {
            // Sets guid directly rather than through SceneElement.ChangeId, so onGuidChange is not
            // raised. Instead the root's OnHierarchyGuidChange fires and the world indexer remaps
            // references, which requires world to be set.
            var oldId = guid;
            guid = newId;
            root?.OnHierarchyGuidChange?.Invoke(this, (oldId, guid));
            world.Indexer.UpdateEntityReferenceIds(oldId, guid);
        }

        /// <summary>
        /// Found by its Syncable name through SynchronizationFactory.FindMethod. It delegates to
        /// SyncAddComponent, so a known guid updates the existing component instead of adding a
        /// second one.
        /// </summary>
        [Syncable(ADD_COMPONENT)]
        public void SubscribeAddComponent(EntityComponent component)
        {
            SyncAddComponent(component);
        }

        /// <summary>
        /// Found by its Syncable name. An unknown component guid is ignored.
        /// </summary>
        [Syncable(REMOVE_COMPONENT)]
        public void SubscribeRemoveComponent(Guid componentId)
        {
            SyncRemoveComponent(componentId);
        }
    }
}
