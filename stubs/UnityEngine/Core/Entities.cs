// Stand-in for the engine (Unity.Entities): Entity, IComponentData, EntityManager and GameObjectEntity.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Entities
{
    public interface IComponentData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null { get { return default(Entity); } }
        public static bool operator ==(Entity a, Entity b) { return a.Index == b.Index && a.Version == b.Version; }
        public static bool operator !=(Entity a, Entity b) { return !(a == b); }
        public bool Equals(Entity other) { return this == other; }
        public override bool Equals(object obj) { return obj is Entity e && this == e; }
        public override int GetHashCode() { return Index; }
        public override string ToString() { return "Entity(" + Index + ":" + Version + ")"; }
    }

    // Holds the component data of every entity.
    public class EntityManager
    {
        readonly Dictionary<Entity, Dictionary<Type, object>> m_Data = new Dictionary<Entity, Dictionary<Type, object>>();
        int m_NextIndex = 1;

        public Entity CreateEntity()
        {
            // Indices are never reused and Version is always 1. Unity.Entities recycles the index
            // of a destroyed entity and raises its Version.
            var e = new Entity { Index = m_NextIndex++, Version = 1 };
            m_Data[e] = new Dictionary<Type, object>();
            return e;
        }

        public bool Exists(Entity entity) { return m_Data.ContainsKey(entity); }

        public void DestroyEntity(Entity entity) { m_Data.Remove(entity); }

        Dictionary<Type, object> Components(Entity entity)
        {
            if (!m_Data.TryGetValue(entity, out var c)) throw new ArgumentException("The entity does not exist: " + entity);
            return c;
        }

        public bool HasComponent<T>(Entity entity)
        {
            return m_Data.TryGetValue(entity, out var c) && c.ContainsKey(typeof(T));
        }

        public void AddComponentData<T>(Entity entity, T componentData) where T : struct
        {
            var c = Components(entity);
            if (c.ContainsKey(typeof(T))) throw new ArgumentException("The component of type:" + typeof(T).Name + " has already been added to the entity.");
            c[typeof(T)] = componentData;
        }


        public T GetComponentData<T>(Entity entity) where T : struct
        {
            if (!Components(entity).TryGetValue(typeof(T), out var value))
                throw new ArgumentException("A component with type:" + typeof(T).Name + " has not been added to the entity.");
            return (T)value;
        }

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct
        {
            var c = Components(entity);
            if (!c.ContainsKey(typeof(T)))
                throw new ArgumentException("A component with type:" + typeof(T).Name + " has not been added to the entity.");
            c[typeof(T)] = componentData;
        }

    }

    public class World
    {
        public static World Active { get; } = new World();
        public EntityManager EntityManager { get; } = new EntityManager();
    }

    // Gives its GameObject an entity in the active world while enabled.
    public class GameObjectEntity : MonoBehaviour
    {
        Entity m_Entity;

        public EntityManager EntityManager { get { return World.Active.EntityManager; } }

        public Entity Entity
        {
            get
            {
                // Unity's GameObjectEntity makes its entity in OnEnable, with the GameObject's
                // components, and removes it in OnDisable. Here the entity is made on first read
                // with no components, and it is removed only in OnDestroy.
                if (m_Entity == Entity.Null || !EntityManager.Exists(m_Entity)) m_Entity = EntityManager.CreateEntity();
                return m_Entity;
            }
        }

        void OnDestroy()
        {
            if (m_Entity != Entity.Null) EntityManager.DestroyEntity(m_Entity);
        }
    }
}
