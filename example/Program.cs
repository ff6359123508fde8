// The host's part: creates the instrument stand-in (with its message streams) from the command-line settings and
// the output folder, hands the plug-in the tasks to run and prints what comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Aspex.Internal;
using Aspex.Internal.SDK.Interfaces;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Message;
using RAFA;
using RAFA.Tasks;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA;

if (args.Length < 2)
{
    Console.WriteLine("usage: example <recipe file> <output folder> [model=Phenom] [beam=on|off] [holder=loaded|empty] [particle=x,y,r] [resume]");
    return 2;
}
var settings = args.Skip(2).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
var model = Enum.Parse<SEMModelType>(settings.GetValueOrDefault("model", "Phenom"));
var instrument = new VirtualDeviceTree(model, settings.GetValueOrDefault("beam", "on") == "on", settings.GetValueOrDefault("holder", "loaded") == "loaded");
// A particle placed on the sample (stage position and radius in micrometres), such as one across two fields.
if (settings.TryGetValue("particle", out var particle))
{
    var p = particle.Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    instrument.SampleParticles.Add((p[0], p[1], p[2]));
}
var messages = instrument.PlugInStream;
messages.Published += (subscription, msg) =>
{
    if (msg.mType == SEMMessage.SEMMessages.PLUGIN && msg.mHeader.mRecipient.VALUE == (uint)RAFAMessageTypes.rafaRunningSampleMessage)
        Console.WriteLine($"remaining time: {Serialize.rawDeserialize<TimeSpan>(msg.data)}");
    else if (msg.mType != SEMMessage.SEMMessages.PLUGIN)
        Console.WriteLine($"{msg.mType}: {Encoding.UTF8.GetString(msg.data ?? new byte[0])}");
};
// The client's view: task states and stub states as the client node receives them.
var client = new TaskClientStateHandler(new SEMClientNode(messages));
var shown = new Dictionary<string, AQCStubState>();
void Show(string what, AQCStubState state)
{
    if (shown.TryGetValue(what, out var last) ? last != state : state != AQCStubState.Empty)
        Console.WriteLine($"{what}: {state}");
    shown[what] = state;
}
client.TaskStatusChanged += (task, id, state) => Show($"task {task} #{id}", state);
client.OnEngineStateChanged += (stub, state) => Show($"stub {stub}", state);
var output = Path.GetFullPath(args[1]);
var plugin = new RAFAPlugin(instrument, instrument, messages, instrument.ImageStream, instrument.EdsStream, output);
var recipe = Path.GetFullPath(args[0]);
bool completed = (settings.ContainsKey("resume") ? plugin.ResumeRecipe(recipe) : plugin.RunRecipe(recipe)).GetAwaiter().GetResult();
Console.WriteLine($"run {(completed ? "completed" : "stopped")}; audit file: {Path.Combine(output, "JAFAR.txt")}");
foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories).Order())
    Console.WriteLine($"file: {Path.GetRelativePath(output, file)}");
return completed ? 0 : 1;
