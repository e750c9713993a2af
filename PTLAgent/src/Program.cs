/*
 * Builds the agent settings from defaults, environment variables with the ptl_ prefix,
 * command-line arguments and an optional config file. It exits early for help text, the version
 * flag or configuration errors. It then creates a client from the resulting config and a PtlAgent,
 * and hands control to the client's Run.
 */
using CommandLine;
using common_agent;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PTLAgent
{
    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            var configurator = new Configurator<PtlOptions>("ptl-agent", Version.VVersion);
            configurator.SetDefault(new PtlOptions { Gateway = "127.0.0.1:9090", Type = "velvoro.ptl" });
            configurator.SetEnvPrefix("ptl_");
            configurator.AutomaticEnv();

            // A non-null result is help or usage text; it goes to stderr and the process exits
            // with code 1.
            var helpText = configurator.BindArguments(args);
            if (helpText != null)
            {
                await Console.Error.WriteAsync((string)helpText);
                Environment.Exit(1);
            }

            Console.WriteLine("Version : " + Version.VVersion);
            Console.WriteLine("Commit  : " + Version.VCommit);
            Console.WriteLine("Built   : " + Version.VDate);

            // The banner above is printed first, so the version flag exits with code 0 right after
            // showing it; an unset flag counts as false.
            if (configurator.Settings().Version.GetValueOrDefault())
                Environment.Exit(0);
            
            if (!String.IsNullOrEmpty(configurator.Settings().ConfigFile))
            {
                Errors err = configurator.LoadConfigFile(configurator.Settings().ConfigFile);
                if (err != null)
                {
                    await Console.Error.WriteLineAsync("Error loading config file:");
                    Console.Error.WriteLine(err);
                    Environment.Exit(1);
                }
            }

            // The agent config is taken only after the config file step, so that step has already
            // succeeded or the process has exited.
            var (config, argErr) = configurator.AgentConfig();
            if (argErr != null)
            {
                await Console.Error.WriteLineAsync("Invalid agent configuration: " + argErr.Message);
                Environment.Exit(1);
            }

            var grpcClient = Client.NewClient(config);
            // When the -r flag is absent, debug connectors default to false.
            var agent = new PtlAgent(config.Token, config.LogLevel, configurator.Settings().DebugConnectors.GetValueOrDefault());
            var ctxs = new CancellationTokenSource();

            Console.WriteLine("Welcome to Velvoro PTL Agent!");
            Console.WriteLine("Connecting to IoTHub Gateway: " + config.Gateway);
            grpcClient.Run(agent, ctxs);

            // Exit code 0 is returned only once Run has returned.
            return 0;
        }
    }
}
