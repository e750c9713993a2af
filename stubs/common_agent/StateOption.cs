/*
 * Stands in for the agent SDK (common_agent.thingstate): what a thing state update carries besides
 * its status. ThingStatus itself comes from protos/thingstate.proto.
 */
using common_agent.utils;

namespace common_agent.thingstate
{
    public class StateOption
    {
        public string Reason { get; private set; }
        public Errors Error { get; private set; }

        public static StateOption WithReason(string reason)
        {
            return new StateOption { Reason = reason };
        }

        public static StateOption WithError(Errors error)
        {
            return new StateOption { Error = error };
        }
    }
}
