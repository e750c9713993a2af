/*
 * Stands in for the agent SDK (common_agent.basedevice): what an agent calls on any device.
 */
using System.Collections.Generic;
using common_agent.utils;
using Google.Protobuf.WellKnownTypes;

namespace common_agent.basedevice
{
    public interface IBaseDevice
    {
        ulong ThingId();
        bool AutoReconnect();
        void EnableAutoReconnect(bool value);
        (bool, Errors) UpdateAttributes(Struct attrs);
        (Dictionary<string, bool>, Errors) SaveConfiguration(Gateway.Config config);
        (bool, Errors) SaveProperty(Gateway.Property property);
        Errors DeleteProperty(string name);
        Errors WriteProperty(Gateway.Write write);
        Errors Connect();
        Errors Disconnect();
    }
}
