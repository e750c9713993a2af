/*
 * Stands in for the agent SDK (common_agent.basecache): the agent's cache of devices.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using common_agent.utils;

namespace common_agent.basecache
{
    public interface IAgentCache<TK, TV>
    {
        (TV, Errors) Get(TK key);
        Errors Save(TK key, TV value);
        Errors Delete(TK key);
        IEnumerable<TV> All();
        void Clean();
    }

    /// <summary>
    /// Safe across threads: the client's dispatcher and the connectors' events share it.
    /// </summary>
    public class InMemoryCache<TK, TV> : IAgentCache<TK, TV>
    {
        private readonly ConcurrentDictionary<TK, TV> _items = new ConcurrentDictionary<TK, TV>();

        public (TV, Errors) Get(TK key)
        {
            if (this._items.TryGetValue(key, out var value))
            {
                return (value, null);
            }

            return (default, new Errors("Key " + key + " not found"));
        }

        public Errors Save(TK key, TV value)
        {
            this._items[key] = value;
            return null;
        }

        public Errors Delete(TK key)
        {
            return this._items.TryRemove(key, out _) ? null : new Errors("Key " + key + " not found");
        }

        public IEnumerable<TV> All()
        {
            return this._items.Values;
        }

        public void Clean()
        {
            this._items.Clear();
        }
    }
}
