/*
 * Stands in for the agent SDK (common_agent.constants): the errors that devices share.
 */
using common_agent.utils;

namespace common_agent.constants
{
    public static class Constants
    {
        public static readonly Errors ErrConfigNotFound = new Errors("Configuration not found");
        public static readonly Errors ErrNotFound = new Errors("not found");
        public static readonly Errors ErrDeviceNotConnected = new Errors("Device not connected");
    }
}
