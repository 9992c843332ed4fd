// Stand-in for the game (Landfall.TABS): ServiceLocator, where the game's services are found.
// A service is a component; the first request for one that is not there yet makes it on the
// "Services" object, as the game's scene always holds them.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Landfall.TABS
{
    public static class ServiceLocator
    {
        static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        static GameObject host;

        public static T GetService<T>() where T : class
        {
            object found;
            if (services.TryGetValue(typeof(T), out found) && !(found is UnityEngine.Object o && o == null)) return (T)found;
            if (!typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T).IsAbstract) return null;
            if (host == null)
            {
                host = new GameObject("Services");
                UnityEngine.Object.DontDestroyOnLoad(host);
            }
            T made = (T)(object)host.AddComponent(typeof(T));
            services[typeof(T)] = made;
            return made;
        }
    }
}
