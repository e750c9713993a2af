/*
 * Builds the agent's settings from defaults, ptl_-prefixed environment variables, command-line
 * arguments and an optional configuration file, then checks them as an agent configuration. Any
 * parse, load or validation failure is written to standard error and exits with code 1, while a
 * version request prints the version lines and exits with 0. With a valid configuration it creates
 * the gateway client and the PTL agent and hands the agent to the client's Run along with a fresh
 * cancellation source.
 */
using System;
using CommandLine;
using System.Threading;
using System.Threading.Tasks;
using common_agent.agentconfig;
using common_agent.logger;
using common_agent.rpc;
using common_agent.utils;

namespace PTLAgent
{
    class Version
    {
        public static string VVersion = "v1.0.0";
        public static string VCommit = "e122a5c2";
        public static string VDate = "18.06.2021 09:14:54";
    }

    class PtlOptions : BaseArguments
    {
        /// <summary>
        /// Nullable so that an unset flag is distinct from false; the agent gets connector
        /// debugging only when the value is exactly true.
        /// </summary>
        [Option('r', "debug-connectors", Required = false,
            HelpText = "Debug PTL Gateway connectors")]
        public bool? DebugConnectors { get; set; }
    }

    public class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Include version
            var settings =
                new Configurator<PtlOptions>("ptl-agent", Version.VVersion);

            // Add default settings
            settings.SetDefault(new PtlOptions
            {
                Gateway = "127.0.0.1:9090",
                Type = "velvoro.ptl"
            });

            // Use Environment
            settings.SetEnvPrefix("ptl_");
            settings.AutomaticEnv();

            // Bind arguments
            var helpText = settings.BindArguments(args);
            // A non-null result means parsing produced help or error text instead of settings, so
            // startup stops before anything else is printed.
            if (helpText != null)
            {
                await Console.Error.WriteAsync(helpText);
                Environment.Exit(1);
            }

            Console.WriteLine("Version : " + Version.VVersion);
            Console.WriteLine("Commit  : " + Version.VCommit);
            Console.WriteLine("Built   : " + Version.VDate);
            // The version lines are always printed once arguments parse; the version flag only
            // decides whether startup ends here.
            if (settings.Settings().Version == true)
                Environment.Exit(0);

            // Load from a configuration file
            if (!string.IsNullOrEmpty(settings.Settings().ConfigFile))
            {
                var loadConfigFileError =
                    settings.LoadConfigFile(settings.Settings().ConfigFile);
                if (loadConfigFileError != null)
                {
                    await Console.Error.WriteLineAsync("Error loading config file:");
                    Console.Error.WriteLine(loadConfigFileError);
                    Environment.Exit(1);
                }
            }

            // Validate specific arguments
            var (config, argsError) = settings.AgentConfig();
            if (argsError != null)
            {
                await Console.Error.WriteLineAsync("Invalid agent configuration: " + argsError.Message);
                Environment.Exit(1);
            }
            else
            {
                var IoTGateway = Client.NewClient(config);

                // A null DebugConnectors becomes false through the == true comparison.
                var agent = new PtlAgent(config.Token, config.LogLevel, settings.Settings().DebugConnectors == true);

                var ctx = new CancellationTokenSource();

                Console.WriteLine("Welcome to Velvoro PTL Agent!");
                Console.WriteLine("Connecting to IoTHub Gateway: " + config.Gateway);
                // The source passed here is never cancelled in Main, and the exit code of 0
                // follows once Run returns.
                IoTGateway.Run(agent, ctx);
            }

            return 0;
        }
    }
}
