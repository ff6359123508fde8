/*
 * Builds one test host: a VirtualDeviceTree for a chosen model, a RAFAPlugin wired to that tree's
 * plug-in, image and EDS streams, and a fresh output folder under the temp path. Every message
 * published on the plug-in stream is queued in Published. Tests start work through Run or
 * RunExample and then read Announcements, which picks the stub status updates out of that queue.
 * SucceededTaskTypes counts from those announcements.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aspex.Internal;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Message;
using RAFA;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA;
using Xunit;

namespace RAFA.Tests
{
    /// <summary>The host's part for a test: an instrument stand-in, the plug-in on it and what it publishes.</summary>
    public class Host
    {
        public readonly VirtualDeviceTree Instrument;
        public readonly RAFAPlugin Plugin;
        /// <summary>
        /// The name ends in a GUID formatted without hyphens, so each host gets its own output
        /// folder and tests don't read each other's files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "rafa-test-" + Guid.NewGuid().ToString("N"));
        public readonly ConcurrentQueue<SEMMessage> Published = new ConcurrentQueue<SEMMessage>();
        public PlugInMessageStream Messages => Instrument.PlugInStream;

        public Host(SEMModelType model = SEMModelType.Phenom, bool beamOn = true, bool holderLoaded = true)
        {
            Instrument = new VirtualDeviceTree(model, beamOn, holderLoaded);
            // The handler is attached before the plug-in is built, so anything the plug-in
            // publishes from its constructor on is queued.
            Instrument.PlugInStream.Published += (subscription, msg) => Published.Enqueue(msg);
            Plugin = new RAFAPlugin(Instrument, Instrument, Instrument.PlugInStream, Instrument.ImageStream, Instrument.EdsStream, Folder);
        }

        public bool Run(params ITask[] tasks)
        {
            var run = Plugin.Run(tasks);
            // The test fails if the run is unfinished after 60 s; Result is read only after that
            // wait, so it returns at once.
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "the run did not end");
            return run.Result;
        }

        /// <summary>Runs a recipe of example/ (its paths are relative to the checkout's root) on a new host of the model.</summary>
        public static Host RunExample(string recipe, string model)
        {
            var root = AppContext.BaseDirectory;
            // Climbs one parent at a time from the test binaries' directory until example/<recipe>
            // exists under it, then makes that directory current so the recipe's relative paths
            // resolve.
            while (!File.Exists(Path.Combine(root, "example", recipe)))
                root = Path.GetDirectoryName(root);
            Directory.SetCurrentDirectory(root);
            var host = new Host(Enum.Parse<SEMModelType>(model));
            Assert.True(host.Plugin.RunRecipe(Path.Combine("example", recipe)).Wait(60000));
            return host;
        }

        /// <summary>How many kinds of task reached Succeeded.</summary>
        public int SucceededTaskTypes => Announcements.SelectMany(a => a.Summaries)
            .Where(s => s.State == ThermoScientific.RAFA.Enums.TaskStatus.Succeeded).Select(s => s.TaskName).Distinct().Count();

        /// <summary>
        /// Only PLUGIN messages whose recipient is rafaStubStatusUpdate are status summaries, each
        /// deserialized from its raw bytes; the query is lazy, so every enumeration rereads the
        /// queue as it stands then.
        /// </summary>
        public IEnumerable<TaskStatesSummary> Announcements => Published
            .Where(m => m.mType == SEMMessage.SEMMessages.PLUGIN && m.mHeader.mRecipient.VALUE == (uint)RAFAMessageTypes.rafaStubStatusUpdate)
            .Select(m => Serialize.rawDeserialize<TaskStatesSummary>(m.data));
    }
}
