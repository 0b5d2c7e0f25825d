// The start: does the BepInEx preloader's part for OutdatedModsFix and no more. It sets the loader's
// paths under the game folder, reads each library that TargetDLLs names from <game>/*_Data/Managed,
// hands it to Patch and writes the result to the output folder; the game's files stay as they are.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;

if (args.Length != 2) {
    Console.Error.WriteLine("usage: Example <game folder> <output folder>");
    return 2;
}
var game = Path.GetFullPath(args[0]);
BepInEx.Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
BepInEx.Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
var managed = Directory.GetDirectories(game, "*_Data").Select(d => Path.Combine(d, "Managed")).First(Directory.Exists);
Directory.CreateDirectory(args[1]);
foreach (var name in OutdatedModsFix.TargetDLLs) {
    using (var asm = AssemblyDefinition.ReadAssembly(Path.Combine(managed, name))) {
        OutdatedModsFix.Patch(asm);
        asm.Write(Path.Combine(args[1], name));
    }
}
return 0;
