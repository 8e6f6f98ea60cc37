// Does the host's part only: points BepInEx's paths at a folder it makes, loads the plug-in the way
// the chainloader does, and prints the plug-in's log.
using System;
using System.IO;
using TourKeys;

var root = Path.Combine(Path.GetTempPath(), "tourkeys-host-" + Guid.NewGuid().ToString("N"));
BepInEx.Paths.GameRootPath = root;
BepInEx.Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
// A metadata file that is not from a supported game build.
var metadata = Path.Combine(root, "StageTour_Data", "il2cpp_data", "Metadata");
Directory.CreateDirectory(metadata);
File.WriteAllText(Path.Combine(metadata, "global-metadata.dat"), "not a game build");
var plugin = new RebindingPlugin();
plugin.Load();
Console.WriteLine("Plug-in log:");
foreach (var line in plugin.Log.Messages) Console.WriteLine("  " + line);
