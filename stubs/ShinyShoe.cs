// Stand-in for the game's object pools (ShinyShoe): objects are handed out and taken back on Dispose.
using System;
using System.Collections.Generic;

namespace ShinyShoe
{
    public static class GenericPools
    {
        private static readonly Dictionary<Type, Stack<object>> Pools = new();

        public static UsingGenericPoolObject<T> Get<T>(out T obj) where T : class, new()
        {
            obj = Take<T>();
            return new UsingGenericPoolObject<T>(obj);
        }

        public static UsingGenericPoolObject<List<T>> GetList<T>(out List<T> list)
        {
            list = Take<List<T>>();
            list.Clear();
            return new UsingGenericPoolObject<List<T>>(list);
        }

        private static T Take<T>() where T : class, new()
        {
            return Pools.TryGetValue(typeof(T), out Stack<object> pool) && pool.Count > 0 ? (T)pool.Pop() : new T();
        }

        internal static void Return(object obj)
        {
            if (!Pools.TryGetValue(obj.GetType(), out Stack<object> pool))
            {
                pool = new Stack<object>();
                Pools[obj.GetType()] = pool;
            }
            pool.Push(obj);
        }
    }

    public readonly struct UsingGenericPoolObject<T> : IDisposable where T : class
    {
        private readonly T _obj;

        internal UsingGenericPoolObject(T obj)
        {
            _obj = obj;
        }

        public void Dispose() => GenericPools.Return(_obj);
    }
}
