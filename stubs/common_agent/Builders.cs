/*
 * Stands in for the agent SDK (common_agent.builders and common_agent.protoutils): the messages
 * an agent builds for the hub.
 */
using Google.Protobuf.WellKnownTypes;

namespace common_agent.builders
{
    public static class SingleCommandBuilder
    {
        public static Gateway.CommandRequest CreateCommand(ulong thingId, string name,
            Gateway.CommandRequest.Types.CommandType type, Struct metadata)
        {
            return new Gateway.CommandRequest
            {
                Type = type,
                Id = new Gateway.Id { ThingId = thingId, Name = name },
                Metadata = metadata
            };
        }
    }
}

namespace common_agent.protoutils
{
    public static class ProtoUtils
    {
        public static Api.ActionResponse ActionResponse(ulong thingId, string actionId, string name,
            Api.ResponseStatus status, Value output)
        {
            return new Api.ActionResponse
            {
                ThingId = thingId,
                ActionId = actionId,
                Name = name,
                Status = status,
                Output = output
            };
        }
    }
}
