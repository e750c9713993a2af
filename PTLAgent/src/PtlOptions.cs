/*
 * Adds an optional -r/--debug-connectors flag to the shared agent arguments.
 */
using common_agent;
using CommandLine;

namespace PTLAgent
{
    class PtlOptions : BaseArguments
    {
        [Option('r', "debug-connectors", Required = false, HelpText = "Debug PTL Gateway connectors")]
        public bool? DebugConnectors { get; set; }
    }
}
