/*
 * Stands in for the agent SDK (common_agent.baseagent): what the client calls on an agent, and
 * the service through which an agent answers the hub.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using common_agent.thingstate;
using common_agent.utils;
using Google.Protobuf.WellKnownTypes;

namespace common_agent.baseagent
{
    public interface IBaseAgent
    {
        Errors Initialize(CancellationToken ctx, IService service);
        Errors HandleComState(Gateway.ComState state);
        Errors HandleThing(Gateway.Thing thing);
        Errors HandleConfiguration(Gateway.Config config);
        Errors HandleProperty(Gateway.Property property);
        Errors HandleDelete(Gateway.Delete delete);
        Errors HandleWrite(Gateway.Write write);
        Errors HandleAction(Gateway.Action action);
        Errors Close();
    }

    public interface IService
    {
        void UpdateThingState(ulong thingId, ThingStatus status, params StateOption[] options);
        void UpdatePropertyValue(ulong thingId, PropertyDelta delta);
        void ConfirmPropertyWrite(ulong thingId, PropertyDelta delta);
        void ResponseToAction(Api.ActionResponse response);

        /// <summary>
        /// Sends the command and waits at most timeout for the hub's answer.
        /// </summary>
        (List<Gateway.CommandResponse>, Errors) SynchronousRequestCommand(Gateway.CommandRequest request, TimeSpan timeout);
    }

    public class PropertyDelta
    {
        public string Name { get; set; }
        public Value Value { get; set; }
    }
}
