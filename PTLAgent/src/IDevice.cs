/*
 * Declares what the PTL agent needs from a device beyond the base device: connection and
 * state-update flags, configuration fields, property rebuilding, and the job, display, alarm and
 * LED actions.
 */
using common_agent.basedevice;
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using common_agent.utils;
using System;

namespace PTLAgent
{
    public interface IDevice : IBaseDevice, IDisposable
    {
        bool IsConnected();
        bool StateUpdate();
        void EnableStateUpdate(bool value);
        MapField<string, Value> ConfigurationFields();
        Errors RebuildProperties();
        Errors AddJob(Api.ActionRequested request);
        Errors AddDisplay(Api.ActionRequested request);
        Errors TurnAlarm(Api.ActionRequested request, bool enabled);
        Errors TurnLeds(Api.ActionRequested request, int status);
     }
}
