/*
 * Stands in for the agent SDK (common_agent.utils): the error value that every handler returns
 * and the per-key error notifications that a device keeps.
 */
using System.Collections.Concurrent;
using System.Linq;

namespace common_agent.utils
{
    public class Errors
    {
        public Errors(string message)
        {
            this.Message = message;
        }

        public string Message { get; }

        public override string ToString()
        {
            return this.Message;
        }
    }

    /// <summary>
    /// Error messages keyed by their source; a key saved again replaces its message.
    /// </summary>
    public class ErrorNotifications
    {
        private readonly ConcurrentDictionary<string, Errors> _errors = new ConcurrentDictionary<string, Errors>();

        public void Save(string key, Errors error)
        {
            this._errors[key] = error;
        }

        public void Remove(string key)
        {
            this._errors.TryRemove(key, out _);
        }

        public int Count()
        {
            return this._errors.Count;
        }

        /// <summary>
        /// The stored messages, each behind its key, in key order: "01: Error code E2; 02: ...".
        /// </summary>
        public string Message()
        {
            return string.Join("; ", this._errors.OrderBy(e => e.Key).Select(e => e.Key + ": " + e.Value.Message));
        }
    }
}
