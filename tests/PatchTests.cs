// Each case lays out a game folder with the stand-in Assembly-CSharp and runs the example, the
// loader's part, in its own process, since Patch keeps a per-process cache.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each Fact, so every case gets its own game folder, named by a
/// fresh GUID under the temp folder, and Dispose deletes it with everything in it.
/// </summary>
public class PatchTests : IDisposable {
    private static readonly string StandIn = Path.Combine(AppContext.BaseDirectory, "Assembly-CSharp.dll");
    private readonly string game = Path.Combine(Path.GetTempPath(), "omf-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// "Game_Data" matches the "*_Data" search in the example, so the example finds its Managed
    /// folder here.
    /// </summary>
    private string Managed { get { return Path.Combine(game, "Game_Data", "Managed"); } }
    private string Plugins { get { return Path.Combine(game, "BepInEx", "plugins"); } }
    private string Cfg { get { return Path.Combine(game, "BepInEx", "config", "OutdatedModsFix.cfg"); } }
    /// <summary>
    /// The example writes here because Run passes game/out as its output folder.
    /// </summary>
    private string Patched { get { return Path.Combine(game, "out", "Assembly-CSharp.dll"); } }

    public PatchTests() {
        Directory.CreateDirectory(Managed);
        Directory.CreateDirectory(Plugins);
        File.Copy(StandIn, Path.Combine(Managed, "Assembly-CSharp.dll"));
    }

    public void Dispose() { Directory.Delete(game, true); }

    /// <summary>
    /// Runs the example with dotnet in a child process; stdout is read to the end before
    /// WaitForExit so a full pipe cannot stall the child, and a nonzero exit fails the test with
    /// the log as the message.
    /// </summary>
    private string Run() {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        psi.ArgumentList.Add(game);
        psi.ArgumentList.Add(Path.Combine(game, "out"));
        using (var p = Process.Start(psi)) {
            var log = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, log);
            return log;
        }
    }

    /// <summary>
    /// The config folder does not exist before a first run, so it is created here.
    /// </summary>
    private void Settings(string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(Cfg));
        File.WriteAllText(Cfg, text);
    }

    // Writes a mod whose one method calls type.method(parameters) of the assembly named scope.
    private void Plugin(string relPath, string type, string method, params string[] parameters) {
        PluginIn("Assembly-CSharp", relPath, type, method, parameters);
    }

    /// <summary>
    /// Builds a tiny mod with Cecil: a reference to the assembly named scope at version 0.0, and an
    /// instance method reference returning string whose parameters map "string", "bool" and "int",
    /// with anything else becoming float. For example ("Sound", "PlayLoop", "bool", "float",
    /// "float", "float") gives a call to PlayLoop with four parameters.
    /// </summary>
    private void PluginIn(string scope, string relPath, string type, string method, params string[] parameters) {
        var path = Path.Combine(Plugins, relPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var name = Path.GetFileNameWithoutExtension(path);
        using (var asm = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition(name, new Version(1, 0)), name, ModuleKind.Dll)) {
            var mod = asm.MainModule;
            var sys = mod.TypeSystem;
            var gameRef = new AssemblyNameReference(scope, new Version(0, 0));
            mod.AssemblyReferences.Add(gameRef);
            var call = new MethodReference(method, sys.String, new TypeReference("", type, mod, gameRef)) { HasThis = true };
            foreach (var p in parameters)
                call.Parameters.Add(new ParameterDefinition(p == "string" ? sys.String : p == "bool" ? sys.Boolean : p == "int" ? sys.Int32 : sys.Single));
            var user = new MethodDefinition("Use", Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.Static, sys.Void);
            var il = user.Body.GetILProcessor();
            // One null for the instance, since HasThis is set, plus one per parameter; three
            // parameters push four nulls.
            for (int i = 0; i <= parameters.Length; i++) il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Call, call);
            // Drops the string result so the stack is empty at Ret.
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
            // Abstract plus sealed is how a static class looks in IL.
            var holder = new TypeDefinition("", "Mod", Mono.Cecil.TypeAttributes.Public | Mono.Cecil.TypeAttributes.Abstract | Mono.Cecil.TypeAttributes.Sealed, sys.Object);
            holder.Methods.Add(user);
            mod.Types.Add(holder);
            asm.Write(path);
        }
    }

    // The old forms the patch added: "Type.Method(n)" for each method on the generated bases.
    private string[] Added() {
        // Lists each non-constructor method on the types whose names end in "__OutdatedModsFix" as
        // "Type.Method(count)", sorted, so a one-parameter KeyDown on
        // InputManager__OutdatedModsFix gives "InputManager.KeyDown(1)".
        using (var asm = AssemblyDefinition.ReadAssembly(Patched))
            return asm.MainModule.Types.Where(t => t.Name.EndsWith("__OutdatedModsFix"))
                .SelectMany(t => t.Methods.Where(m => !m.IsConstructor).Select(m => t.Name.Replace("__OutdatedModsFix", "") + "." + m.Name + "(" + m.Parameters.Count + ")"))
                .OrderBy(s => s).ToArray();
    }

    /// <summary>
    /// The overload is chosen by the runtime types of args, so float literals such as 1f select
    /// float parameters, and passing fewer arguments reaches the shorter old form the patch added.
    /// </summary>
    private static object Call(Assembly asm, string type, string method, params object[] args) {
        var t = asm.GetType(type);
        return t.GetMethod(method, args.Select(a => a.GetType()).ToArray()).Invoke(Activator.CreateInstance(t), args);
    }

    /// <summary>
    /// The twelve old forms expected when every fix is on, in the same sorted order that Added
    /// produces, so sequences compare directly.
    /// </summary>
    private static readonly string[] All = {
        "ChatManager.PossessChat(8)", "InputManager.InputDisplayReplaceTags(3)", "InputManager.KeyDown(1)", "InputManager.KeyHold(1)",
        "InputManager.KeyUp(1)", "PlayerController.OverrideSpeed(2)", "PlayerHealth.HurtOther(4)", "PlayerTumble.TumbleSet(2)",
        "PlayerVoiceChat.OverridePitch(5)", "PostProcessing.SaturationOverride(5)", "PostProcessing.VignetteOverride(7)", "Sound.PlayLoop(4)"
    };

    [Fact]
    public void OnlyTheGameLibraryIsPatched() {
        // Other.dll is not in TargetDLLs, so it must not be read or written.
        File.Copy(StandIn, Path.Combine(Managed, "Other.dll"));
        // With OnlyWhenNeeded off, every fix goes in even though no plugins are installed.
        Settings("[General]\nOnlyWhenNeeded = false\n");
        Run();
        Assert.Equal(new[] { "Assembly-CSharp.dll" }, Directory.GetFiles(Path.Combine(game, "out")).Select(Path.GetFileName));
        Assert.Equal(File.ReadAllBytes(StandIn), File.ReadAllBytes(Path.Combine(Managed, "Assembly-CSharp.dll")));
        Assert.Equal(12, Added().Length);
    }

    [Fact]
    public void FirstRunWritesEveryFixOnAndEditsAreRead() {
        // A first run with no settings and no plugins writes all keys on, and because
        // OnlyWhenNeeded is on and no mod calls an old form, nothing is added.
        Assert.Contains("No installed mod needs a fix.", Run());
        var lines = File.ReadAllLines(Cfg).Where(l => l.Contains(" = ")).ToArray();
        // Thirteen keys: the twelve fixes plus OnlyWhenNeeded.
        Assert.Equal(13, lines.Length);
        Assert.All(lines, l => Assert.EndsWith(" = true", l));
        Assert.Empty(Added());

        // Edits the file the first run wrote; the second run must read both changes, leaving 12 -
        // 1 = 11 fixes.
        File.WriteAllText(Cfg, File.ReadAllText(Cfg).Replace("OnlyWhenNeeded = true", "OnlyWhenNeeded = false").Replace("Sound.PlayLoop = true", "Sound.PlayLoop = false"));
        var log = Run();
        Assert.Contains("Turned off in config: Sound.PlayLoop", log);
        Assert.Equal(All.Where(a => a != "Sound.PlayLoop(4)"), Added());
    }

    [Fact]
    public void UnreadableSettingsWarnAndUseTheDefaults() {
        // A folder at the settings path makes reading it fail; the defaults keep OnlyWhenNeeded
        // on, so only the fix that A.dll needs goes in.
        Directory.CreateDirectory(Cfg);
        Plugin("A.dll", "Sound", "PlayLoop", "bool", "float", "float", "float");
        var log = Run();
        Assert.Contains("[Warning: OutdatedModsFix] Could not read the settings file, using the defaults", log);
        Assert.Equal(new[] { "Sound.PlayLoop(4)" }, Added());
    }

    [Fact]
    public void ScanNamesTheModsThatCallOldFormsAndSkipsTheRest() {
        // Both DLLs sit under SomeMod, and the log names that top folder once.
        Plugin("SomeMod/sub/A.dll", "InputManager", "KeyDown", "string");
        Plugin("SomeMod/B.dll", "InputManager", "KeyDown", "string");
        Plugin("Direct.dll", "Sound", "PlayLoop", "bool", "float", "float", "float");
        Plugin("Pitch.dll", "PlayerVoiceChat", "OverridePitch", "float", "float", "float", "float", "bool");
        // A four-parameter OverridePitch is not among the old forms in All and adds nothing.
        Plugin("Current.dll", "PlayerVoiceChat", "OverridePitch", "float", "float", "float", "float");
        // KeyUp is missing from the expected list, so a mod with this file name is not counted.
        Plugin("MMHOOK_Assembly-CSharp.dll", "InputManager", "KeyUp", "string");
        // The reference points at NotTheGame, so this KeyHold call does not count.
        PluginIn("NotTheGame", "NoRef.dll", "InputManager", "KeyHold", "string");
        // Not a valid module; the run must still exit with 0.
        File.WriteAllText(Path.Combine(Plugins, "Junk.dll"), "not a module");
        // Trimming removes any trailing carriage return, so whole lines can be matched.
        var log = Run().Split('\n').Select(l => l.Trim()).ToArray();
        Assert.Contains("[Info: OutdatedModsFix] Fixed InputManager.KeyDown for: SomeMod", log);
        Assert.Contains("[Info: OutdatedModsFix] Fixed Sound.PlayLoop for: Direct", log);
        Assert.Contains("[Info: OutdatedModsFix] Fixed PlayerVoiceChat.OverridePitch for: Pitch", log);
        Assert.Contains("[Info: OutdatedModsFix] Added 3 fix(es) for outdated mods.", log);
        Assert.Equal(new[] { "InputManager.KeyDown(1)", "PlayerVoiceChat.OverridePitch(5)", "Sound.PlayLoop(4)" }, Added());
    }

    [Fact]
    public void FailedScanWarnsAndAddsEveryEnabledFix() {
        // Without a plugins folder the scan fails; every fix defaults to on, so all twelve go in.
        Directory.Delete(Plugins);
        Assert.Contains("[Warning: OutdatedModsFix] Could not check your installed mods", Run());
        Assert.Equal(All, Added());
    }

    [Fact]
    public void OldFormsForwardToTheLongestOverloadWithDefaults() {
        Settings("[General]\nOnlyWhenNeeded = false\n");
        Run();
        // Each game type that got a generated base must call that base's constructor from its one
        // constructor.
        using (var def = AssemblyDefinition.ReadAssembly(Patched)) // each constructor now calls the inserted base's
            Assert.All(def.MainModule.Types.Where(t => t.BaseType != null && t.BaseType.Name == t.Name + "__OutdatedModsFix"), t => Assert.Contains(
                t.Methods.Single(m => m.IsConstructor).Body.Instructions, i => i.Operand is MethodReference r && r.DeclaringType.Name == t.BaseType.Name));
        var asm = Assembly.LoadFile(Patched);
        foreach (var t in All.Select(a => a.Split('.')[0]).Distinct()) Assert.NotNull(Activator.CreateInstance(asm.GetType(t)));
        // The one-argument form fills the game's defaults: ignoreBlock False and player 1.
        Assert.Equal("KeyDown(jump, False, 1)", Call(asm, "InputManager", "KeyDown", "jump"));
        // enemyIndex has no default in the game and comes out as 0, while cause takes the game's
        // default "hit".
        Assert.Equal("HurtOther(3, 1, 2, True, 0, hit)", Call(asm, "PlayerHealth", "HurtOther", 3, 1f, 2f, true));
        // The missing PlayerController prints as empty text, and time takes the default 2.
        Assert.Equal("TumbleSet(True, False, , 2)", Call(asm, "PlayerTumble", "TumbleSet", true, false));
        // The fifth argument, true, does not reach wobble; the result shows the defaults False and
        // 1.
        Assert.Equal("OverridePitch(1, 2, 3, 4, False, 1)", Call(asm, "PlayerVoiceChat", "OverridePitch", 1f, 2f, 3f, 4f, true));
    }

    [Fact]
    public void ReplaceTagsReturnsTheSemiFuncText() {
        Plugin("Tags.dll", "InputManager", "InputDisplayReplaceTags", "string", "string", "string");
        Assert.Contains("Fixed InputManager.InputDisplayReplaceTags for: Tags", Run());
        // The old instance form gives what SemiFunc returns: "<jump>" with "<" and ">" becomes
        // "[jump]".
        Assert.Equal("[jump]", Call(Assembly.LoadFile(Patched), "InputManager", "InputDisplayReplaceTags", "<jump>", "<", ">"));
    }

    [Fact]
    public void GameChangesAreHandledAndTheOtherFixesStillGoIn() {
        var path = Path.Combine(Managed, "Assembly-CSharp.dll");
        using (var asm = AssemblyDefinition.ReadAssembly(StandIn)) {
            var mod = asm.MainModule;
            // Removing Sound must give "Game class not found".
            mod.Types.Remove(mod.GetType("Sound"));
            // Renaming TumbleSet must give "Game method not found".
            mod.GetType("PlayerTumble").Methods.Single(m => m.Name == "TumbleSet").Name = "TumbleSetNow";
            // Index 4 is enemyIndex; as a double it has no default, so HurtOther's fix fails.
            mod.GetType("PlayerHealth").Methods.Single(m => m.Name == "HurtOther").Parameters[4].ParameterType = mod.TypeSystem.Double;
            var input = mod.GetType("InputManager");
            // Adds one-string-parameter KeyUp and InputDisplayReplaceTags, so these old forms
            // already exist in the game and are not added.
            foreach (var name in new[] { "KeyUp", "InputDisplayReplaceTags" }) {
                var old = new MethodDefinition(name, Mono.Cecil.MethodAttributes.Public, mod.TypeSystem.String);
                old.Parameters.Add(new ParameterDefinition(mod.TypeSystem.String));
                old.Body.GetILProcessor().Emit(OpCodes.Ldnull);
                old.Body.GetILProcessor().Emit(OpCodes.Ret);
                input.Methods.Add(old);
            }
            asm.Write(path + ".new");
        }
        // Replaces the copy under Managed, with overwrite set.
        File.Move(path + ".new", path, true);
        Settings("[General]\nOnlyWhenNeeded = false\n");
        var log = Run();
        Assert.Contains("Game class not found: Sound", log);
        Assert.Contains("Game method not found: PlayerTumble.TumbleSet", log);
        Assert.Contains("Could not add PlayerHealth.HurtOther: no default for parameter enemyIndex of type System.Double", log);
        // 12 minus Sound, PlayerTumble, PlayerHealth, KeyUp and InputDisplayReplaceTags leaves 7.
        Assert.Contains("Added 7 fix(es) for outdated mods.", log);
        Assert.Equal(All.Where(a => !a.StartsWith("Sound") && !a.StartsWith("PlayerTumble") && !a.StartsWith("PlayerHealth")
            && a != "InputManager.KeyUp(1)" && a != "InputManager.InputDisplayReplaceTags(3)"), Added());
    }
}
