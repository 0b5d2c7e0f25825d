/*
 * Rewrites the game's main library before it loads so that old, shorter method calls still
 * resolve. For each fix in the table, it finds the current overload on the game class and adds a
 * method with the old parameter list that forwards to it, filling in the missing arguments with
 * defaults. Patch reads the config and can scan the installed plugin DLLs to learn which fixes any
 * mod actually calls. The added methods go on a generated abstract base class inserted under each
 * game class, and the Bases cache shares that class across fixes on the same game class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Mono.Cecil;
using Mono.Cecil.Cil;

public static class OutdatedModsFix {
    /// <summary>
    /// One named log source, shared by every method here, so all messages from the patch show under
    /// the same name.
    /// </summary>
    private static readonly ManualLogSource Log = Logger.CreateLogSource("OutdatedModsFix");

    // type        = the game class that holds the method,
    // method      = the method name; the overload with the most parameters is the one forwarded to,
    // keep        = how many leading parameters the old call had,
    // oldHadExtraBool = the old call also had a trailing bool that is accepted and ignored.
    // Every other parameter is filled in by the fix itself from the parameter's default value,
    // or off for bools, 0 for numbers, null for text.
    private static readonly Fix[] Fixes = {
        new Fix("InputManager",       "KeyDown",        1, "Old KeyDown(key). Used by SomeEmotesREPO, FreecamSpectate."),
        new Fix("InputManager",       "KeyUp",          1, "Old KeyUp(key). Used by MoreUpgrades."),
        new Fix("InputManager",       "KeyHold",        1, "Old KeyHold(key). Used by FreecamSpectate."),
        new Fix("PostProcessing",     "VignetteOverride", 7, "Old VignetteOverride without priority. Used by LoveFixation."),
        new Fix("PostProcessing",     "SaturationOverride", 5, "Old SaturationOverride without priority. Used by SteampunkItems."),
        new Fix("Sound",              "PlayLoop",       4, "Old PlayLoop without volume. Used by Maxwell, FreddyEnemy, FNAF1Valuables."),
        new Fix("PlayerController",   "OverrideSpeed",  2, "Old OverrideSpeed without sprint cap. Used by SteampunkItems, Retro Smashpack."),
        new Fix("PlayerHealth",       "HurtOther",      4, "Old HurtOther. Used by FreddyEnemy."),
        new Fix("PlayerTumble",       "TumbleSet",      2, "Old TumbleSet. Used by PocketCartPlus."),
        new Fix("ChatManager",        "PossessChat",    8, "Old PossessChat without language. Used by PocketCartPlus, Retro Smashpack."),
        // the old call also had a bool on the end:
        new Fix("PlayerVoiceChat",    "OverridePitch",  4, "Old OverridePitch(4 numbers + on/off). Used by Retro Smashpack.", oldHadExtraBool: true)
    };

    // The one fix that is not a shortened parameter list: an InputManager.InputDisplayReplaceTags
    // that returns text, forwarded to the static SemiFunc helper of the same name.
    private const string ReplaceTagsKey = "InputManager.InputDisplayReplaceTags";

    /// <summary>
    /// The loader reads this to decide which assemblies to hand to Patch, and here it asks for only
    /// the game's main library.
    /// </summary>
    public static IEnumerable<string> TargetDLLs { get { return new[] { "Assembly-CSharp.dll" }; } }

    /// <summary>
    /// Runs three stages in order: read settings, optionally scan plugins, then add forwarders. If
    /// reading the settings throws, allowed stays empty and onlyWhenNeeded stays null, so every fix
    /// counts as enabled and the scan still runs.
    /// </summary>
    public static void Patch(AssemblyDefinition asm) {
        var mod = asm.MainModule;

        // Which fixes are allowed comes from the config file.
        ConfigFile cfg = null;
        ConfigEntry<bool> onlyWhenNeeded = null;
        var allowed = new Dictionary<string, ConfigEntry<bool>>();
        try {
            // The true argument makes the file save when it is created, and each Bind writes any
            // missing entry with its default of true.
            cfg = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "OutdatedModsFix.cfg"), true);
            onlyWhenNeeded = cfg.Bind("General", "OnlyWhenNeeded", true, "Only add a fix when an installed mod uses the old method. Turn off to always add every enabled fix.");
            foreach (var f in Fixes) allowed[f.Key] = cfg.Bind("Fixes", f.Key, true, f.Description + " Set to false to never add this fix.");
            allowed[ReplaceTagsKey] = cfg.Bind("Fixes", ReplaceTagsKey, true, "Old InputDisplayReplaceTags that returned text. Used by SteampunkItems. Set to false to never add this fix.");
        } catch (Exception ex) {
            Log.LogWarning("Could not read the settings file, using the defaults: " + ex.Message);
        }

        Dictionary<string, List<string>> users = null;
        // A null onlyWhenNeeded means the settings failed, so the default behaviour of scanning is
        // kept. If the scan throws, users stays null and Wanted then lets every enabled fix
        // through.
        if (onlyWhenNeeded == null || onlyWhenNeeded.Value) {
            try {
                users = ScanPlugins();
            } catch (Exception ex) {
                Log.LogWarning("Could not check your installed mods, so every enabled fix will be added: " + ex.Message);
            }
        }

        // Counts only forwarders that were really created, because AddForwarder returns false when
        // the class or method is missing or an old-style overload already exists.
        int added = 0;
        foreach (var f in Fixes) {
            if (!Wanted(f.Key, allowed, users)) continue;
            try {
                // Each fix is wrapped on its own so that one that throws, for example from
                // EmitDefault on an unsupported value type, is logged and the remaining fixes
                // still run.
                if (AddForwarder(mod, f)) { added++; Report(f.Key, users); }
            } catch (Exception ex) {
                Log.LogWarning("Could not add " + f.Key + ": " + ex.Message);
            }
        }
        // The text-returning InputDisplayReplaceTags is not a shortened parameter list, so it goes
        // through the same gate but uses its own builder.
        if (Wanted(ReplaceTagsKey, allowed, users)) {
            try {
                if (AddInputDisplayReplaceTags(mod)) { added++; Report(ReplaceTagsKey, users); }
            } catch (Exception ex) {
                Log.LogWarning("Could not add " + ReplaceTagsKey + ": " + ex.Message);
            }
        }
        Log.LogInfo(added == 0 ? "No installed mod needs a fix." : "Added " + added + " fix(es) for outdated mods.");
    }

    // Whether a fix should go in. Off in the config wins; if the mod scan worked, a fix with no
    // user among the installed mods is left out.
    private static bool Wanted(string key, Dictionary<string, ConfigEntry<bool>> allowed, Dictionary<string, List<string>> users) {
        // An entry missing from allowed, as after a settings failure, is not treated as off. For
        // example, with allowed empty and users null the result is true.
        ConfigEntry<bool> on;
        if (allowed.TryGetValue(key, out on) && !on.Value) { Log.LogInfo("Turned off in config: " + key); return false; }
        return users == null || users.ContainsKey(key);
    }

    private static void Report(string key, Dictionary<string, List<string>> users) {
        List<string> who;
        // Names the mods only when the scan ran and found this key, and otherwise logs just the
        // key.
        Log.LogInfo("Fixed " + key + (users != null && users.TryGetValue(key, out who) ? " for: " + string.Join(", ", who.ToArray()) : ""));
    }

    // Reads every installed plugin's method references with Cecil and works out which fixes each one needs.
    // Returns fix name (or InputManager.InputDisplayReplaceTags) -> names of the mods that want it.
    private static Dictionary<string, List<string>> ScanPlugins() {
        // Maps a fix key to the plugin owners that call the old form, and it becomes the users map
        // that Wanted and Report read.
        var found = new Dictionary<string, List<string>>();
        // Groups the fixes by method name so each method reference in a plugin is checked only
        // against fixes that share its name.
        var fixesForMethod = new Dictionary<string, List<Fix>>();
        foreach (var f in Fixes) {
            List<Fix> list;
            if (!fixesForMethod.TryGetValue(f.Method, out list)) fixesForMethod[f.Method] = list = new List<Fix>();
            list.Add(f);
        }
        // Deferred reading loads metadata only on demand, so skimming the references of many
        // plugin files stays cheap.
        var readerParams = new ReaderParameters { ReadingMode = ReadingMode.Deferred };
        foreach (var dll in Directory.GetFiles(BepInEx.Paths.PluginPath, "*", SearchOption.AllDirectories)) {
            if (!dll.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) continue;
            var fileName = Path.GetFileName(dll);
            // Files whose names start with MMHOOK are skipped, and their references are never
            // counted as users.
            if (fileName.StartsWith("MMHOOK", StringComparison.OrdinalIgnoreCase)) continue;
            var owner = OwnerName(dll);
            try {
                using (var module = ModuleDefinition.ReadModule(dll, readerParams)) {
                    // Only plugins that reference Assembly-CSharp can call game methods, so any
                    // other module is skipped.
                    if (!module.AssemblyReferences.Any(r => r.Name == "Assembly-CSharp")) continue;
                    foreach (var mr in module.GetMemberReferences().OfType<MethodReference>()) {
                        var t = mr.DeclaringType;
                        if (t == null) continue;
                        string key = null;
                        List<Fix> list;
                        if (fixesForMethod.TryGetValue(mr.Name, out list)) {
                            foreach (var f in list) {
                                // An old call is recognised by the class name, the scope
                                // Assembly-CSharp and the parameter count. For example,
                                // OverridePitch with keep 4 plus the extra bool matches only
                                // references with 5 parameters, while a call to a current, longer
                                // overload matches no fix.
                                if (t.Name == f.Type && t.Scope != null && t.Scope.Name == "Assembly-CSharp" && mr.Parameters.Count == f.Keep + (f.OldHadExtraBool ? 1 : 0)) {
                                    key = f.Key;
                                    break;
                                }
                            }
                        }
                        // This fix is matched on its return type alone, with no check on parameter
                        // count.
                        if (key == null && t.Name == "InputManager" && t.Scope != null && t.Scope.Name == "Assembly-CSharp"
                            && mr.Name == "InputDisplayReplaceTags" && mr.ReturnType.FullName == "System.String") {
                            key = ReplaceTagsKey;
                        }
                        if (key == null) continue;
                        List<string> who;
                        if (!found.TryGetValue(key, out who)) found[key] = who = new List<string>();
                        // Each owner is listed once per key, even when several of its files or
                        // references use the old call.
                        if (!who.Contains(owner)) who.Add(owner);
                    }
                }
            } catch {
                // not a mod, or a file Cecil cannot read — skip it
            }
        }
        return found;
    }

    /// <summary>
    /// Credits a DLL to the first path segment under the plugins folder. For example, a file at
    /// &lt;plugins&gt;/Pack/sub/A.dll gives "Pack", and one at &lt;plugins&gt;/A.dll gives "A".
    /// </summary>
    private static string OwnerName(string dll) {
        var rel = dll.Substring(BepInEx.Paths.PluginPath.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\', '/');
        var parts = rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\', '/');
        var first = parts[0];
        return first.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(first) : first;
    }

    // One generated abstract base class per game class, inserted between the class and its
    // original base; the added overloads live on it.
    private static readonly Dictionary<string, TypeDefinition> Bases = new Dictionary<string, TypeDefinition>();

    /// <summary>
    /// Returns the cached base for this class if one exists. Otherwise it creates an abstract class
    /// named after the game class with the suffix __OutdatedModsFix, deriving from the class's
    /// original base, with a protected constructor that calls the original base's parameterless
    /// constructor. It then reparents the game class onto it.
    /// </summary>
    private static TypeDefinition GetShimBase(ModuleDefinition mod, TypeDefinition type) {
        TypeDefinition existing;
        if (Bases.TryGetValue(type.FullName, out existing)) return existing;
        var originalBase = type.BaseType;
        var newBase = new TypeDefinition(type.Namespace, type.Name + "__OutdatedModsFix",
            Mono.Cecil.TypeAttributes.Class | Mono.Cecil.TypeAttributes.Public | Mono.Cecil.TypeAttributes.Abstract | Mono.Cecil.TypeAttributes.BeforeFieldInit | Mono.Cecil.TypeAttributes.AnsiClass, originalBase);
        // HasThis marks this as an instance constructor reference, which is needed for it to be
        // called on this.
        var baseCtorRef = new MethodReference(".ctor", mod.TypeSystem.Void, originalBase) { HasThis = true };
        var newCtor = new MethodDefinition(".ctor",
            Mono.Cecil.MethodAttributes.Family | Mono.Cecil.MethodAttributes.HideBySig | Mono.Cecil.MethodAttributes.SpecialName | Mono.Cecil.MethodAttributes.RTSpecialName, mod.TypeSystem.Void);
        var il = newCtor.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, mod.ImportReference(baseCtorRef));
        il.Emit(OpCodes.Ret);
        newBase.Methods.Add(newCtor);
        mod.Types.Add(newBase);
        type.BaseType = newBase;
        // point the class's calls to the original base constructor at the new base's one
        foreach (var c in type.Methods.Where(m => m.IsConstructor && !m.IsStatic && m.HasBody)) {
            foreach (var ins in c.Body.Instructions) {
                var mr = ins.Operand as MethodReference;
                if (ins.OpCode == OpCodes.Call && mr != null && mr.Name == ".ctor"
                    && mr.DeclaringType.FullName == originalBase.FullName) {
                    ins.Operand = newCtor;
                }
            }
        }
        // Caching by full name means a second fix on the same class reuses this base instead of
        // inserting another layer.
        Bases[type.FullName] = newBase;
        return newBase;
    }

    /// <summary>
    /// Returns true only when a forwarder was added. It returns false when the class or target is
    /// not found or when the class already declares the old signature.
    /// </summary>
    private static bool AddForwarder(ModuleDefinition mod, Fix f) {
        var type = mod.GetType(f.Type);
        if (type == null) { Log.LogWarning("Game class not found: " + f.Type); return false; }

        // the current overload the old one will be forwarded to
        var target = type.Methods
            .Where(m => m.Name == f.Method && m.Parameters.Count > f.Keep && !m.IsStatic)
            .OrderByDescending(m => m.Parameters.Count)
            .FirstOrDefault();
        if (target == null) { Log.LogWarning("Game method not found: " + f.Key); return false; }

        // the first `keep` argument types of the current call (leading params, in order)
        var oldTypes = target.Parameters.Take(f.Keep).Select(p => p.ParameterType.FullName).ToList();
        if (f.OldHadExtraBool) oldTypes.Add("System.Boolean");
        // already has an old-style overload? - leave it alone
        if (type.Methods.Any(m => m.Name == f.Method && m.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(oldTypes))) return false;

        var shim = GetShimBase(mod, type);

        // The forwarder has the same name and the target's return type, and it is a non-virtual
        // public instance method on the inserted base.
        var forwarder = new MethodDefinition(f.Method,
            Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.HideBySig, target.ReturnType);

        // the old leading parameters, same types and names
        for (int i = 0; i < f.Keep; i++)
            forwarder.Parameters.Add(new ParameterDefinition(target.Parameters[i].Name, ParameterAttributes.None, target.Parameters[i].ParameterType));
        if (f.OldHadExtraBool)   // the old trailing bool - accepted and ignored
            forwarder.Parameters.Add(new ParameterDefinition("_unused", ParameterAttributes.None, mod.TypeSystem.Boolean));

        var il = forwarder.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        // Inside the base, this has the base's type, but the target is declared on the game class,
        // so the cast is needed before the call.
        il.Emit(OpCodes.Castclass, type);   // the forwarder lives on the base class - cast back to the game class
        // Ldarg with a ParameterDefinition lets Cecil work out the slot after this. The ignored
        // bool is never loaded, so it is dropped.
        for (int i = 0; i < f.Keep; i++)
            il.Emit(OpCodes.Ldarg, forwarder.Parameters[i]);
        // the extras the old call did not pass get a default value
        for (int i = f.Keep; i < target.Parameters.Count; i++)
            EmitDefault(il, target.Parameters[i]);
        // A plain call, not callvirt, goes straight to the chosen target overload.
        il.Emit(OpCodes.Call, target);
        il.Emit(OpCodes.Ret);

        shim.Methods.Add(forwarder);

        return true;
    }

    // the default value for one parameter the old call did not pass
    private static void EmitDefault(ILProcessor il, ParameterDefinition p) {
        // Uses the parameter's declared constant if it has one, and otherwise false, 0 or null.
        // For example, a float parameter declared with a default of 1 emits ldc.r4 1, and one
        // without a default emits 0.
        string n = p.ParameterType.FullName;
        object c = p.HasConstant ? p.Constant : null;
        switch (n) {
            case "System.Boolean": il.Emit(OpCodes.Ldc_I4, (c != null && (bool)c) ? 1 : 0); break;
            case "System.Int32": il.Emit(OpCodes.Ldc_I4, c == null ? 0 : Convert.ToInt32(c)); break;
            case "System.Single": il.Emit(OpCodes.Ldc_R4, c == null ? 0f : Convert.ToSingle(c)); break;
            case "System.String":
                if (c == null) il.Emit(OpCodes.Ldnull); else il.Emit(OpCodes.Ldstr, (string)c);
                break;
            default:
                // Value types other than these four, enums included, have no way to build a
                // default here. The exception reaches Patch, which logs it and skips the fix.
                if (p.ParameterType.IsValueType)
                    throw new NotSupportedException("no default for parameter " + p.Name + " of type " + n);
                il.Emit(OpCodes.Ldnull);
                break;
        }
    }

    // Adds an InputManager.InputDisplayReplaceTags that returns text and forwards to the
    // static three-parameter SemiFunc helper, unless the game still has one.
    private static bool AddInputDisplayReplaceTags(ModuleDefinition mod) {
        // Returns false without changing anything when either class is missing, when InputManager
        // already has a text-returning version, or when SemiFunc has no static three-parameter
        // string helper.
        var inputManager = mod.GetType("InputManager");
        var semiFunc = mod.GetType("SemiFunc");
        if (inputManager == null || semiFunc == null) return false;
        if (inputManager.Methods.Any(m => m.Name == "InputDisplayReplaceTags" && m.ReturnType.FullName == "System.String")) return false; // older game still has it
        var helper = semiFunc.Methods.FirstOrDefault(m => m.Name == "InputDisplayReplaceTags" && m.IsStatic
            && m.ReturnType.FullName == "System.String" && m.Parameters.Count == 3);
        if (helper == null) return false;

        var shim = GetShimBase(mod, inputManager);

        var forwarder = new MethodDefinition(helper.Name,
            Mono.Cecil.MethodAttributes.Public | Mono.Cecil.MethodAttributes.HideBySig, helper.ReturnType);
        foreach (var p in helper.Parameters)
            forwarder.Parameters.Add(new ParameterDefinition(p.Name, ParameterAttributes.None, p.ParameterType));
        // pass the three arguments straight through to the helper
        var il = forwarder.Body.GetILProcessor();
        // Arguments start at 1 because slot 0 is this, which the static helper does not take.
        il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Ldarg_2);
        il.Emit(OpCodes.Ldarg_3);
        il.Emit(OpCodes.Call, helper);
        il.Emit(OpCodes.Ret);
        shim.Methods.Add(forwarder);
        return true;
    }

    /// <summary>
    /// One row of the fix table, used both to find old calls in plugins and to build the forwarder.
    /// </summary>
    private class Fix {
        public string Type;
        public string Method;
        public string Description;
        public int Keep;
        public bool OldHadExtraBool;

        public Fix(string type, string method, int keep, string desc, bool oldHadExtraBool = false) {
            Type = type;
            Method = method;
            Keep = keep;
            Description = desc;
            OldHadExtraBool = oldHadExtraBool;
        }

        /// <summary>
        /// Serves as the config entry name, as the key in the scan result and in log messages, for
        /// example "InputManager.KeyDown".
        /// </summary>
        public string Key { get { return Type + "." + Method; } }
    }
}
