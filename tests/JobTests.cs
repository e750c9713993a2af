/*
 * End-to-end tests of the PTL agent. Start runs the built agent as a child process to check its
 * command line. The other nested classes drive a Rig through hub messages, actions, writes and raw
 * gateway frames. Expected gateway traffic is compared as hex text. Shared frames are kept as
 * constants, and Led and Alarm build frames that differ only in their last bytes. Most tests start
 * from Rig.Connected, so the records hold only what the step under test caused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using common_agent.rpc;
using common_agent.thingstate;
using Xunit;

namespace PTLAgent.Tests
{
    /// <summary>
    /// One test a job of shared/JOBS.md. Each nested class runs beside the others, as every
    /// connector command waits 3.1 s.
    /// </summary>
    public static class JobTests
    {
        /// <summary>
        /// Init0102 is the frame the gateway must receive when a thing with labels 01 and 02
        /// connects.
        /// </summary>
        public const string Init0102 = "AA 00 10 7F 00 00 01 01 02 00 00 00 01 00 00 00 02 55";
        /// <summary>
        /// Job1Count5 is the frame expected both from add_job and from a jobs write of job 1, count
        /// 5 on label 01.
        /// </summary>
        public const string Job1Count5 = "AA 00 11 7F 00 00 01 03 01 00 00 00 01 03 01 01 00 05 55";
        /// <summary>
        /// Completed1Count5 travels from the gateway to the agent. In HardwareReports it fills slot
        /// 0 of label 01's jobs with job 1, count 5.
        /// </summary>
        public const string Completed1Count5 = "AA 00 12 7F 00 00 01 02 02 01 00 00 00 01 05 01 01 00 05 55";
        /// <summary>
        /// EmptyJobs is the value a jobs property is seeded with: five slots with null job and
        /// count. The displays seed is derived from it by renaming the keys.
        /// </summary>
        public const string EmptyJobs = "[{\"job\":null,\"count\":null},{\"job\":null,\"count\":null},{\"job\":null,\"count\":null},{\"job\":null,\"count\":null},{\"job\":null,\"count\":null}]";

        public static string Led(int index, int status)
        {
            // Index and status are each formatted as two upper-case hex digits; for example,
            // Led(2, 1) ends in "00 02 01 55". In these tests, status 0 means off, 1 on and 2
            // blink.
            return $"AA 00 10 7F 00 00 01 08 01 00 00 00 01 02 00 {index:X2} {status:X2} 55";
        }

        public static string Alarm(int status)
        {
            // For example, Alarm(1) ends in "00 00 01 55". Status 1 turns the alarm on and 0 turns
            // it off.
            return $"AA 00 10 7F 00 00 01 09 01 00 00 00 01 02 00 00 {status:X2} 55";
        }

        public class Start
        {
            private static (int, string, string) Run(string args, int port = 0, string token = null)
            {
                // This uses the host in DOTNET_HOST_PATH when it is set, otherwise dotnet from the
                // PATH. The dll path is quoted so spaces in it survive.
                var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                    "\"" + Path.Combine(AppContext.BaseDirectory, "PTLAgent.dll") + "\" " + args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // ToList takes the names first, so the environment is not changed while its keys
                // are enumerated. Removing them keeps inherited PTL_ settings out of each run.
                foreach (var name in start.Environment.Keys.Where(k => k.StartsWith("PTL_")).ToList())
                {
                    start.Environment.Remove(name);
                }

                if (token != null)
                {
                    start.Environment["PTL_TOKEN"] = token;
                }

                using var process = Process.Start(start);
                // Both pipes are read at the same time before waiting, so the child never blocks
                // on a full pipe that nobody drains.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                // A run that hangs past 20 s fails here instead of blocking the test.
                Assert.True(process.WaitForExit(20000));
                return (process.ExitCode, output.Result, error.Result);
            }

            [Fact]
            public void VersionExitsZeroAndTheAgentRunsUntilTheHubClosesTheLink()
            {
                // --version must exit 0 and print the version and commit lines.
                var (code, output, _) = Run("--version");
                Assert.Equal(0, code);
                Assert.Contains("Version : v1.0.0", output);
                Assert.Contains("Commit  : e122a5c2", output);

                var hub = new TcpListener(IPAddress.Loopback, 0);
                hub.Start();
                var port = ((IPEndPoint)hub.LocalEndpoint).Port;
                var file = Path.GetTempFileName();
                // The config file points the agent's gateway setting at the listener, which plays
                // the hub.
                File.WriteAllText(file, "{\"gateway\":\"127.0.0.1:" + port + "\"}");
                var accepted = new Thread(() =>
                {
                    // Disposing the client after the check closes the link. The agent must then
                    // exit 0 by itself.
                    using var agent = hub.AcceptTcpClient();
                    // The first delimited message must be a Hello carrying the value given as
                    // PTL_TOKEN.
                    Assert.Equal("secret", AgentMessage.Parser.ParseDelimitedFrom(agent.GetStream()).Hello.Token);
                });
                accepted.Start();
                (code, output, _) = Run("-c " + file, port, "secret");
                accepted.Join();
                hub.Stop();
                Assert.Equal(0, code);
                Assert.Contains("127.0.0.1:" + port, output);
            }

            [Fact]
            public void BadStartsPrintToStandardErrorAndExitOne()
            {
                // --help counts as a bad start: it exits 1, and the usage text goes to standard
                // error.
                var (code, _, error) = Run("--help");
                Assert.Equal(1, code);
                Assert.Contains("--debug-connectors", error);

                (code, _, error) = Run("--bogus", token: "x");
                Assert.Equal(1, code);
                Assert.Contains("bogus", error);

                (code, _, error) = Run("-c /nonexistent/agent.json", token: "x");
                Assert.Equal(1, code);
                Assert.Contains("Error loading config file", error);

                (code, _, error) = Run("");
                // With no arguments and no PTL_TOKEN, startup is refused as an invalid
                // configuration.
                Assert.Equal(1, code);
                Assert.Contains("Invalid agent configuration", error);

                (code, _, error) = Run("-g nowhere", token: "x");
                // An address without a port fails validation even when a token is given.
                Assert.Equal(1, code);
                Assert.Contains("Invalid agent configuration", error);
            }
        }

        public class HubLink
        {
            [Fact]
            public void OnlyConnectedLetsAConfigurationChangeReconnect()
            {
                using var rig = new Rig("01");
                rig.Device.EnableAutoReconnect(true);
                // Agent.Status follows the last ComState handled.
                rig.Agent.HandleComState(new Gateway.ComState { Status = Gateway.ComState.Types.ComStatus.Connected });
                Assert.Equal(Gateway.ComState.Types.ComStatus.Connected, rig.Agent.Status);
                Assert.Null(rig.Agent.HandleComState(new Gateway.ComState { Status = Gateway.ComState.Types.ComStatus.Connecting }));
                Assert.Equal(Gateway.ComState.Types.ComStatus.Connecting, rig.Agent.Status);
                rig.Hub.Clear();

                // While the hub is Connecting, a new configuration is saved with two labels but
                // sends no state update, even with auto-reconnect on.
                Assert.Null(rig.Agent.HandleConfiguration(rig.Config("01", "02")));
                Assert.Empty(rig.Hub.States);
                Assert.Equal(2, rig.Device.ConfigurationFields()["labels"].ListValue.Values.Count);
            }
        }

        public class Provision
        {
            [Fact]
            public void NewThingIsInactiveAndAKnownOneIsDisconnectedAndUpdated()
            {
                using var rig = new Rig("01");
                // The constructor's HandleThing, for a thing not yet known, reports exactly one
                // state: Inactive.
                Assert.Equal(ThingStatus.Inactive, rig.Hub.States.Single().Status);
                rig.Connected();

                var attributes = Rig.Json("{\"line\":\"A\"}").StructValue;
                // A second HandleThing for thing 1, which is now known, disconnects the device.
                Assert.Null(rig.Agent.HandleThing(new Gateway.Thing { Id = new Gateway.Id { ThingId = 1 }, Attributes = attributes }));
                Assert.False(rig.Device.IsConnected());
                // Closed shows that the device dropped its gateway link.
                Assert.True(SpinWait.SpinUntil(() => rig.Gateway.Closed, 5000));
                // Passing the same attributes again gives (false, null), which shows that the
                // handler already stored them. Clone keeps the rig's struct unshared.
                Assert.Equal((false, null), rig.Device.UpdateAttributes(attributes.Clone()));
                Assert.Empty(rig.Hub.States);
            }
        }

        public class Configure
        {
            [Fact]
            public void ChangedLabelsReconnectWhenTheHubIsConnected()
            {
                using var rig = new Rig("01", "02");
                rig.Connected();
                rig.Agent.HandleComState(new Gateway.ComState { Status = Gateway.ComState.Types.ComStatus.Connected });

                Assert.Null(rig.Agent.HandleConfiguration(rig.Config("01")));
                // A label change with the hub Connected gives two states, Initializing then
                // Active.
                Assert.Equal(new[] { ThingStatus.Initializing, ThingStatus.Active }, rig.Hub.States.Select(s => s.Status));
                Assert.Equal("New configuration correctly applied: reconnected", rig.Hub.States[1].Reason);
                // One command request is sent for each of label 02's four properties, in this
                // order.
                Assert.Equal(new[] { "label_02_jobs", "label_02_displays", "label_02_leds", "label_02_alarm" },
                    rig.Hub.Commands.Select(c => c.Id.Name));
                // The reconnect's frame reaches the gateway.
                Assert.True(rig.Gateway.WaitFor("AA 00 0C 7F 00 00 01 01 01 00 00 00 01 55"));
            }

            [Fact]
            public void AFailedReconnectLeavesTheConfigurationSavedAndTheThingInError()
            {
                using var rig = new Rig("01");
                rig.Connected();
                rig.Agent.HandleComState(new Gateway.ComState { Status = Gateway.ComState.Types.ComStatus.Connected });

                // The duplicate label is caught only when reconnecting, so the error is wrapped in
                // the configuration-updated message.
                var error = rig.Agent.HandleConfiguration(rig.Config("01", "01"));
                Assert.Equal("Configuration updated but an error occurred while reconnecting: Label 01 is repeated", error.Message);
                // Here the text sits in the Error field, whereas a failed connect puts it in
                // Reason.
                Assert.Equal((ThingStatus.Error, null, "Label 01 is repeated"), rig.Hub.States.Last());
                Assert.Equal(2, rig.Device.ConfigurationFields()["labels"].ListValue.Values.Count);
            }

            [Fact]
            public void AConfigurationWithoutAddressPortOrALabelListIsRefused()
            {
                using var rig = new Rig("01");
                // Each missing key is refused with its own message.
                foreach (var (key, message) in new[]
                         {
                             ("address", "PTL gateway address not found"),
                             ("port", "PTL gateway port not found"),
                             ("labels", "PTL labels not found")
                         })
                {
                    // Config builds a new message on each call, so each pass removes exactly one
                    // key.
                    var config = rig.Config("02");
                    config.Value.Fields.Remove(key);
                    Assert.Equal(message, rig.Agent.HandleConfiguration(config).Message);
                }

                // Refused configurations leave the stored one, label 01 alone, in place.
                Assert.Equal("01", rig.Device.ConfigurationFields()["labels"].ListValue.Values.Single().StringValue);

                var notAList = rig.Config("02");
                notAList.Value.Fields["labels"] = Rig.Json("\"02\"");
                // Labels given as a string instead of a list are refused too; only the presence of
                // an error is checked.
                Assert.NotNull(rig.Agent.HandleConfiguration(notAList));
            }
        }

        public class Properties
        {
            [Fact]
            public void AStoredPropertyIsFoundByWritesAndDeletesDropIt()
            {
                using var rig = new Rig("01");
                var device = rig.Device;
                Assert.Null(rig.Agent.HandleProperty(new Gateway.Property { Id = new Gateway.Id { ThingId = 1, Name = "label_01_alarm" } }));
                Assert.NotNull(device.FindProperty("label_01_alarm").Item1);
                // A write to a stored property before connecting fails, with the not-connected
                // error inside the write message.
                Assert.Equal("Error writing property label_01_alarm: Device not connected", rig.Write("label_01_alarm", "true").Message);

                Assert.Null(rig.Agent.HandleDelete(new Gateway.Delete { Id = new Gateway.Id { ThingId = 1, Name = "label_01_alarm" } }));
                Assert.Null(device.FindProperty("label_01_alarm").Item1);

                // A delete without a property name removes the thing itself.
                Assert.Null(rig.Agent.HandleDelete(new Gateway.Delete { Id = new Gateway.Id { ThingId = 1 } }));
                // The cache lookup now gives an error as its second item.
                Assert.NotNull(rig.Agent.Cache.Get(1).Item2);
                // The removed device is disposed, so its ThingId throws.
                Assert.Throws<ObjectDisposedException>(() => device.ThingId());
            }
        }

        public class Write
        {
            [Fact]
            public void EachSuffixSendsItsFrameAndIsConfirmed()
            {
                using var rig = new Rig("01").Connected();
                Assert.Null(rig.Write("label_01_jobs", "[{\"job\":1,\"count\":5}]"));
                Assert.Null(rig.Write("label_01_displays", "[{\"page\":1,\"text\":\"A1-5\"}]"));
                Assert.Null(rig.Write("label_01_alarm", "true"));
                Assert.Null(rig.Write("label_01_leds", "[1]"));

                // Frames arrive in write order, each followed by a space. The displays frame is
                // the same one that add_display sends.
                Assert.Equal(Job1Count5 + " AA 00 15 7F 00 00 01 03 01 00 00 00 01 07 03 01 0A 01 11 05 13 13 55 "
                             + Alarm(1) + " " + Led(0, 1) + " ", rig.Gateway.Received);
                Assert.Equal(new[] { "label_01_jobs", "label_01_displays", "label_01_alarm", "label_01_leds" },
                    rig.Hub.Confirms.Select(c => c.Name));
                // The leds write is confirmed with the list that was written.
                Assert.Equal(Rig.Json("[1]"), rig.Hub.Confirms[3].Value);

                // The written states are stored: turning LED 0 off sends its frame.
                Assert.Equal(Rig.Json("true"), rig.Device.FindProperty("label_01_alarm").Item1.Value);
                rig.Gateway.Clear();
                // LED 0 is on from the write, so turning it off is a change and sends a frame.
                Assert.Null(rig.Action("turn_off_leds", "{\"label\":\"01\",\"leds\":[0]}"));
                Assert.Equal(Led(0, 0) + " ", rig.Gateway.Received);
            }
        }

        public class Connect
        {
            [Fact]
            public void ConnectInitializesLabelsAndSeedsTheirProperties()
            {
                using var rig = new Rig("01", "02");
                rig.Hub.Clear();
                Assert.Null(rig.Action("connect"));

                Assert.True(rig.Gateway.WaitFor(Init0102));
                // Eight create requests: two labels times four properties each.
                Assert.Equal(8, rig.Hub.Commands.Count(c => c.Type == Gateway.CommandRequest.Types.CommandType.Create));
                Assert.Equal(Rig.Json("false"), rig.Hub.Last("label_02_alarm"));
                // Nine LEDs, all seeded off.
                Assert.Equal(Rig.Json("[0,0,0,0,0,0,0,0,0]"), rig.Hub.Last("label_02_leds"));
                Assert.Equal(Rig.Json(EmptyJobs), rig.Hub.Last("label_01_jobs"));
                // The displays seed is five slots of {"page":null,"text":null}.
                Assert.Equal(Rig.Json(EmptyJobs.Replace("job", "page").Replace("count", "text")), rig.Hub.Last("label_01_displays"));
                Assert.Equal((ThingStatus.Active, "Active", null), rig.Hub.States.Single());
                Assert.Equal(Api.ResponseStatus.Completed, rig.Hub.Responses.Single().Status);
                Assert.True(rig.Device.AutoReconnect());
            }

            [Fact]
            public void ARepeatedLabelFailsTheConnect()
            {
                using var rig = new Rig("01", "01");
                // Unlike a failed reconnect, a failed connect carries the text as Reason, with a
                // null Error.
                Assert.Equal("Label 01 is repeated", rig.Action("connect").Message);
                Assert.Equal((ThingStatus.Error, "Label 01 is repeated", null), rig.Hub.States.Last());
                Assert.Equal(Api.ResponseStatus.Failed, rig.Hub.Responses.Single().Status);

                // A second try closes the first try's link.
                Assert.NotNull(rig.Action("connect"));
                // The listener reads one connection at a time, so Accepted reaches 2 only after
                // the first link has closed.
                Assert.True(SpinWait.SpinUntil(() => rig.Gateway.Accepted == 2, 5000));
            }

            [Fact]
            public void DisconnectClosesTheLink()
            {
                using var rig = new Rig("01").Connected();
                Assert.Null(rig.Action("disconnect"));
                Assert.True(SpinWait.SpinUntil(() => rig.Gateway.Closed, 5000));
                // Disconnect reports a single Inactive state and turns auto-reconnect off.
                Assert.Equal((ThingStatus.Inactive, "Inactive", null), rig.Hub.States.Single());
                Assert.False(rig.Device.AutoReconnect());
                Assert.Equal(Api.ResponseStatus.Completed, rig.Hub.Responses.Single().Status);
            }
        }

        public class AddJob
        {
            [Fact]
            public void AddJobSetsTheMaterialAndFillsASlot()
            {
                using var rig = new Rig("01").Connected();
                Assert.Null(rig.Action("add_job", "{\"label\":\"01\",\"job\":1,\"count\":5}"));
                Assert.True(rig.Gateway.WaitFor(Job1Count5));
                // Replace turns every slot into job 1, count 5, but only slot 0 is compared.
                Assert.Equal(Rig.Json(EmptyJobs.Replace("null,\"count\":null", "1,\"count\":5")).ListValue.Values[0],
                    rig.Hub.Last("label_01_jobs").ListValue.Values[0]);
                Assert.Equal(Api.ResponseStatus.Completed, rig.Hub.Responses.Single().Status);
            }
        }

        public class AddDisplay
        {
            [Fact]
            public void AddDisplayShowsTheCodesAndFillsASlot()
            {
                using var rig = new Rig("01").Connected();
                Assert.Null(rig.Action("add_display", "{\"label\":\"01\",\"page\":1,\"text\":\"A1-5\"}"));
                Assert.True(rig.Gateway.WaitFor("AA 00 15 7F 00 00 01 03 01 00 00 00 01 07 03 01 0A 01 11 05 13 13 55"));
                Assert.Equal(Rig.Json("{\"page\":1,\"text\":\"A1-5\"}"), rig.Hub.Last("label_01_displays").ListValue.Values[0]);
            }
        }

        public class AlarmActions
        {
            [Fact]
            public void AlarmTurnsOnAndOff()
            {
                using var rig = new Rig("01").Connected();
                // These actions take the label as a bare JSON string.
                Assert.Null(rig.Action("turn_on_alarm", "\"01\""));
                Assert.Equal(Rig.Json("true"), rig.Hub.Last("label_01_alarm"));
                Assert.Null(rig.Action("turn_off_alarm", "\"01\""));
                Assert.Equal(Rig.Json("false"), rig.Hub.Last("label_01_alarm"));
                // On then off, in call order, each frame followed by a space.
                Assert.Equal(Alarm(1) + " " + Alarm(0) + " ", rig.Gateway.Received);
            }
        }

        public class Leds
        {
            [Fact]
            public void OnlyLedsWhoseStateChangesAreSent()
            {
                using var rig = new Rig("01").Connected();
                Assert.Null(rig.Action("turn_on_leds", "{\"label\":\"01\",\"leds\":[0,2]}"));
                // LED 0 is already on, so this call sends nothing.
                Assert.Null(rig.Action("turn_on_leds", "{\"label\":\"01\",\"leds\":[0]}"));
                Assert.Null(rig.Action("turn_off_leds", "{\"label\":\"01\",\"leds\":[0]}"));
                // Blinking LED 2 sends status 2, even though the LED is already on.
                Assert.Null(rig.Action("blink_leds", "{\"label\":\"01\",\"leds\":[2]}"));

                // Three changes and one blink give four frames; the repeated turn-on is absent.
                Assert.Equal(Led(0, 1) + " " + Led(2, 1) + " " + Led(0, 0) + " " + Led(2, 2) + " ", rig.Gateway.Received);
                // The published list keeps each LED's last status: LED 2 blinking, all others off.
                Assert.Equal(Rig.Json("[0,0,2,0,0,0,0,0,0]"), rig.Hub.Last("label_01_leds"));
            }
        }

        public class Refuse
        {
            [Fact]
            public void AnUnknownActionOrLabelFails()
            {
                using var rig = new Rig("01").Connected();
                Assert.Equal("Action blink is not supported", rig.Action("blink").Message);
                Assert.Equal("There is no property associated with label 09", rig.Action("turn_on_alarm", "\"09\"").Message);
                Assert.All(rig.Hub.Responses, r => Assert.Equal(Api.ResponseStatus.Failed, r.Status));
                // A failed response carries the error message as a JSON string in Output.
                Assert.Equal(Rig.Json("\"Action blink is not supported\""), rig.Hub.Responses[0].Output);
                // Refused actions send nothing to the gateway.
                Assert.Equal("", rig.Gateway.Received);
            }
        }

        public class HardwareReports
        {
            [Fact]
            public void APickedJobFillsTheJobsAndDisplaysSlots()
            {
                using var rig = new Rig("01").Connected();
                rig.Gateway.Send(Completed1Count5);
                // The frame publishes two values, jobs and displays, so the test waits for both.
                Assert.True(rig.Hub.WaitFor(() => rig.Hub.Values.Count == 2));
                Assert.Equal(Rig.Json("{\"job\":1,\"count\":5}"), rig.Hub.Last("label_01_jobs").ListValue.Values[0]);
                Assert.Equal(Rig.Json("{\"page\":1,\"text\":\"\"}"), rig.Hub.Last("label_01_displays").ListValue.Values[0]);
            }

            [Fact]
            public void ALabelErrorSetsErrorUntilE1ClearsIt()
            {
                using var rig = new Rig("01", "02").Connected();
                rig.Gateway.Send("AA 00 10 7F 00 00 01 02 02 01 00 00 00 02 03 0A E2 55");
                Assert.True(rig.Hub.WaitFor(() => rig.Hub.States.Count == 1));
                // The reason is the error notifications joined as "key: message", here the label
                // 02.
                Assert.Equal((ThingStatus.Error, "02: Error code E2", null), rig.Hub.States[0]);

                // The same frame with E1 in place of E2 clears the notification, and the thing
                // goes back to Connected with no reason.
                rig.Gateway.Send("AA 00 10 7F 00 00 01 02 02 01 00 00 00 02 03 0A E1 55");
                Assert.True(rig.Hub.WaitFor(() => rig.Hub.States.Count == 2));
                Assert.Equal((ThingStatus.Connected, null, null), rig.Hub.States[1]);
            }
        }

        public class Stop
        {
            [Fact]
            public void CloseDisposesEveryDeviceAndEmptiesTheCache()
            {
                using var rig = new Rig("01").Connected();
                Assert.Null(rig.Agent.Close());
                // Close empties the cache and ends the gateway link.
                Assert.Empty(rig.Agent.Cache.All());
                Assert.True(SpinWait.SpinUntil(() => rig.Gateway.Closed, 5000));
            }
        }
    }
}
