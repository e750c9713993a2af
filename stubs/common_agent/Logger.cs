/*
 * Stands in for the agent SDK (common_agent.logger): console loggers at a given level.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace common_agent.logger
{
    public static class Logger
    {
        private static readonly ConcurrentDictionary<LogLevel, ILoggerFactory> Factories =
            new ConcurrentDictionary<LogLevel, ILoggerFactory>();

        /// <summary>
        /// A console logger that writes from the given level up; None writes nothing.
        /// </summary>
        public static ILogger CreateLogger<T>(LogLevel level)
        {
            if (level == LogLevel.None)
            {
                return NullLogger.Instance;
            }

            var factory = Factories.GetOrAdd(level,
                l => LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(l)));
            return factory.CreateLogger<T>();
        }
    }
}
