/*
 * Stands in for the agent SDK (common_agent.agentconfig): the agent's settings, taken from the
 * command-line arguments, else the environment, else a JSON config file, else the defaults, and
 * checked into an AgentConfig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using CommandLine;
using CommandLine.Text;
using common_agent.utils;
using Microsoft.Extensions.Logging;

namespace common_agent.agentconfig
{
    /// <summary>
    /// Every option is nullable, so an unset option differs from one given.
    /// </summary>
    public class BaseArguments
    {
        [Option('g', "gateway", Required = false, HelpText = "IoT hub gateway address, host:port")]
        public string Gateway { get; set; }

        [Option('t', "token", Required = false, HelpText = "Agent token")]
        public string Token { get; set; }

        [Option("type", Required = false, HelpText = "Agent type")]
        public string Type { get; set; }

        [Option('l', "log-level", Required = false,
            HelpText = "Trace, Debug, Information (when unset), Warning, Error, Critical or None")]
        public string LogLevel { get; set; }

        [Option('c', "config-file", Required = false, HelpText = "JSON file keyed by the long option names")]
        public string ConfigFile { get; set; }

        [Option('v', "version", Required = false, HelpText = "Print the version and exit")]
        public bool? Version { get; set; }
    }

    public class AgentConfig
    {
        public string Gateway { get; set; }
        public string Token { get; set; }
        public string Type { get; set; }
        public LogLevel LogLevel { get; set; }
    }

    public class Configurator<T> where T : BaseArguments, new()
    {
        private readonly string _name;
        private readonly string _version;
        private readonly List<(PropertyInfo Property, OptionAttribute Option)> _options;
        private readonly Dictionary<PropertyInfo, object> _file = new Dictionary<PropertyInfo, object>();
        private T _default = new T();
        private T _arguments = new T();
        private string _envPrefix = "";
        private bool _automaticEnv;

        public Configurator(string name, string version)
        {
            this._name = name;
            this._version = version;
            this._options = typeof(T).GetProperties()
                .Select(p => (p, p.GetCustomAttribute<OptionAttribute>()))
                .Where(o => o.Item2 != null)
                .ToList();
        }

        public void SetDefault(T defaults)
        {
            this._default = defaults;
        }

        public void SetEnvPrefix(string prefix)
        {
            this._envPrefix = prefix;
        }

        public void AutomaticEnv()
        {
            this._automaticEnv = true;
        }

        /// <summary>
        /// Returns the help text for --help or arguments that don't parse, else null. A yes/no
        /// option given without a value counts as true.
        /// </summary>
        public string BindArguments(string[] args)
        {
            var switches = this._options
                .Where(o => o.Property.PropertyType == typeof(bool?))
                .SelectMany(o => new[] { "--" + o.Option.LongName, "-" + o.Option.ShortName })
                .ToHashSet();
            var expanded = new List<string>();
            for (var i = 0; i < args.Length; i++)
            {
                expanded.Add(args[i]);
                if (switches.Contains(args[i]) && (i + 1 == args.Length || args[i + 1].StartsWith("-")))
                {
                    expanded.Add("true");
                }
            }

            var parser = new Parser(s =>
            {
                s.AutoVersion = false;
                s.HelpWriter = null;
            });
            var result = parser.ParseArguments<T>(expanded);
            if (result.Tag == ParserResultType.NotParsed)
            {
                return HelpText.AutoBuild(result, h =>
                {
                    h.AutoVersion = false;
                    h.Heading = this._name + " " + this._version;
                    h.Copyright = string.Empty;
                    return HelpText.DefaultParsingErrorsHandler(result, h);
                }, e => e).ToString() + Environment.NewLine;
            }

            this._arguments = ((Parsed<T>)result).Value;
            try
            {
                this.Settings();
            }
            catch (Exception e)
            {
                return e.Message + Environment.NewLine;
            }

            return null;
        }

        /// <summary>
        /// Each option from the arguments, else the environment, else the config file, else the
        /// defaults.
        /// </summary>
        public T Settings()
        {
            var settings = new T();
            foreach (var (property, option) in this._options)
            {
                var value = property.GetValue(this._arguments);
                if (value == null && this._automaticEnv)
                {
                    var name = (this._envPrefix + option.LongName).ToUpperInvariant().Replace('-', '_');
                    var text = Environment.GetEnvironmentVariable(name);
                    if (text != null)
                    {
                        value = Convert(property, text, name);
                    }
                }

                if (value == null)
                {
                    this._file.TryGetValue(property, out value);
                }

                property.SetValue(settings, value ?? property.GetValue(this._default));
            }

            return settings;
        }

        public Errors LoadConfigFile(string path)
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var (property, option) in this._options)
                {
                    if (document.RootElement.TryGetProperty(option.LongName, out var element))
                    {
                        var text = element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
                        this._file[property] = Convert(property, text, option.LongName);
                    }
                }
            }
            catch (Exception e)
            {
                return new Errors(e.Message);
            }

            return null;
        }

        public (AgentConfig, Errors) AgentConfig()
        {
            var settings = this.Settings();

            var gateway = settings.Gateway ?? "";
            var colon = gateway.LastIndexOf(':');
            if (colon < 1 || !int.TryParse(gateway.Substring(colon + 1), out var port) || port < 1 || port > 65535)
            {
                return (null, new Errors("gateway '" + gateway + "' is not host:port"));
            }

            if (string.IsNullOrEmpty(settings.Token))
            {
                return (null, new Errors("token is empty"));
            }

            var level = LogLevel.Information;
            if (!string.IsNullOrEmpty(settings.LogLevel) &&
                !(System.Enum.TryParse(settings.LogLevel, true, out level) && System.Enum.IsDefined(level)))
            {
                return (null, new Errors("log level '" + settings.LogLevel + "' is unknown"));
            }

            return (new AgentConfig
            {
                Gateway = gateway,
                Token = settings.Token,
                Type = settings.Type,
                LogLevel = level
            }, null);
        }

        private static object Convert(PropertyInfo property, string text, string source)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            try
            {
                return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                throw new FormatException(source + ": '" + text + "' is not a " + type.Name);
            }
        }
    }
}
