/*
 * Unit tests for configuration diffing, frame parsing, write-name checks and byte encoding. They
 * drive a Device, an agent and a gateway through the Rig and HubDouble test doubles. The tests
 * then check the commands, values and errors those doubles record. Each nested class groups one
 * area and needs no shared state between tests.
 */
using System;
using System.Linq;
using System.Threading;
using PTLConnector;
using PTLUtils;
using Xunit;

namespace PTLAgent.Tests
{
    /// <summary>
    /// The rules that the jobs rest on.
    /// </summary>
    public static class RulesTests
    {
        public class Configuration
        {
            [Fact]
            public void ChangedKeysAreFlaggedAndDroppedLabelsBecomeDeleteCommands()
            {
                // The hub double records every command the device sends, so the counts below are
                // read from it and cleared between steps.
                var hub = new HubDouble();
                var device = new Device(1, hub, CancellationToken.None, false);
                // On the first save everything counts as new, so address, port and labels are all
                // reported as changed.
                var (changes, _) = device.SaveConfiguration(Rig.Config(5000, "01", "02"));
                Assert.Equal(new[] { "address", "port", "labels" }, changes.Keys);
                Assert.Null(device.RebuildProperties());
                // Two labels each get four properties (jobs, displays, leds, alarm), giving eight
                // create commands.
                Assert.Equal(8, hub.Commands.Count);
                hub.Clear();

                (changes, _) = device.SaveConfiguration(Rig.Config(5001, "02", "03"));
                Assert.Equal(new[] { "port", "labels" }, changes.Keys);
                Assert.Null(device.RebuildProperties());
                // All deletes for the dropped label come before the creates for the new one, and
                // label 02 produces no command.
                Assert.Equal(new[] { "Delete label_01_jobs", "Delete label_01_displays", "Delete label_01_leds", "Delete label_01_alarm",
                        "Create label_03_jobs", "Create label_03_displays", "Create label_03_leds", "Create label_03_alarm" },
                    hub.Commands.Select(c => c.Type + " " + c.Id.Name));
                Assert.Null(device.FindProperty("label_01_jobs").Item1);

                // Saving an identical configuration yields an empty change set.
                Assert.Empty(device.SaveConfiguration(Rig.Config(5001, "02", "03")).Item1);
            }
        }

        public class Frames
        {
            /// <summary>
            /// Builds a completed-jobs frame with one fixed-layout entry per job. The length byte
            /// is 9 plus 9 per job, so one job gives 18 (hex 12).
            /// </summary>
            private static string Completed(params (int Job, int Count)[] jobs)
            {
                var entries = string.Concat(jobs.Select(j => $" 00 00 00 01 05 01 {j.Job:X2} 00 {j.Count:X2}"));
                return $"AA 00 {9 + 9 * jobs.Length:X2} 7F 00 00 01 02 02 {jobs.Length:X2}{entries} 55";
            }

            [Fact]
            public void AJobTakesTheSlotOfItsOrderElseTheFirstEmptyOneOfFive()
            {
                using var rig = new Rig("01").Connected();
                // Job 1 appears again with count 9 and updates its existing slot. Job 6 finds all
                // five slots full and is left out.
                rig.Gateway.Send(Completed((1, 1), (2, 2), (3, 3), (4, 4), (5, 5), (1, 9), (6, 6)));
                Assert.True(rig.Hub.WaitFor(() => rig.Hub.Values.Count == 14));
                Assert.Equal(Rig.Json("[{\"job\":1,\"count\":9},{\"job\":2,\"count\":2},{\"job\":3,\"count\":3},{\"job\":4,\"count\":4},{\"job\":5,\"count\":5}]"),
                    rig.Hub.Last("label_01_jobs"));
                // The display pages follow slot order, one to five.
                Assert.Equal(new[] { 1.0, 2, 3, 4, 5 },
                    rig.Hub.Last("label_01_displays").ListValue.Values.Select(v => v.StructValue.Fields["page"].NumberValue));
            }

            [Fact]
            public void TheReaderDropsAFrameTooShortOrWithAWrongTail()
            {
                using var rig = new Rig("01").Connected();
                // A too-short frame and a frame whose last byte is 00 instead of 55 are followed
                // by a valid one. Only the valid frame should produce values.
                rig.Gateway.Send("AA 00 00 AA 00 05 01 02 03 04 " + Completed((7, 7)).Replace(" 55", " 00") + " " + JobTests.Completed1Count5);
                Assert.True(rig.Hub.WaitFor(() => rig.Hub.Values.Count == 2));
                // The pause gives any late value from the dropped frames time to show up before
                // the count is checked again.
                Thread.Sleep(200);
                Assert.Equal(2, rig.Hub.Values.Count);
                Assert.Equal(Rig.Json("{\"job\":1,\"count\":5}"), rig.Hub.Last("label_01_jobs").ListValue.Values[0]);
            }
        }

        public class Writes
        {
            [Fact]
            public void WriteNamesAreCheckedBeforeTheHardware()
            {
                using var rig = new Rig("01").Connected();
                // Registers the malformed names first, so each write below fails on its name check
                // rather than on lookup.
                foreach (var name in new[] { "label_01_jobs_x", "label_xyz_jobs", "label_01_foo" })
                {
                    rig.Agent.HandleProperty(new Gateway.Property { Id = new Gateway.Id { ThingId = 1, Name = name } });
                }

                Assert.Equal("Property label_09_jobs not found", rig.Write("label_09_jobs", "[]").Message);
                Assert.Equal("Property name label_01_jobs_x is invalid", rig.Write("label_01_jobs_x", "[]").Message);
                Assert.Equal("Property name label_xyz_jobs cannot be encoded", rig.Write("label_xyz_jobs", "[]").Message);
                Assert.Equal("Property label_01_foo: Suffix foo does not match any rule", rig.Write("label_01_foo", "1").Message);
                // No confirmation and no bytes sent to the gateway show that every failure
                // happened before the hardware was reached.
                Assert.Empty(rig.Hub.Confirms);
                Assert.Equal("", rig.Gateway.Received);
            }
        }

        public class Encoding
        {
            [Fact]
            public void DisplayTextMapsToDigitCodes()
            {
                Assert.Equal(Convert.FromHexString("0A0111051313"), new Job { DataToShow = Utils.StringToString("A1-5") }.GetDataToShow());
                Assert.Equal(Convert.FromHexString("060913010203"), new Job { DataToShow = Utils.StringToString("Gg?1234") }.GetDataToShow());
            }

            [Fact]
            public void GatewayIpIsFourBytes()
            {
                Assert.Equal(Convert.FromHexString("7F000001"), new PtlGateway("127.0.0.1", 5000).GetIpAddress());
                // An empty host yields null instead of an exception, while a three-part address
                // throws.
                Assert.Null(new PtlGateway("", 5000).GetIpAddress());
                Assert.ThrowsAny<Exception>(() => new PtlGateway("1.2.3", 5000).GetIpAddress());
            }

            [Fact]
            public void LabelIdsAreOneToEightHexDigits()
            {
                // A short id is padded on the left to four bytes. Empty, non-hex and nine-digit
                // ids are rejected.
                Assert.Equal(Convert.FromHexString("00000A1B"), Utils.StringToByteArray("0A1B"));
                foreach (var id in new[] { "", "xyz", "123456789" })
                {
                    Assert.ThrowsAny<Exception>(() => Utils.StringToByteArray(id));
                }
            }
        }
    }
}
