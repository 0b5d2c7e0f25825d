// Plain stand-in for the game's main library (Assembly-CSharp), not the game: just the classes and
// current, longer overloads that the fix table of OutdatedModsFix names. Each method returns the
// call it got, as "Method(arg, arg, ...)", so a caller sees which overload was reached and with what.

public class InputManager {
    public string KeyDown(string key, bool ignoreBlock = false, int player = 1) { return Call.Text("KeyDown", key, ignoreBlock, player); }
    public string KeyUp(string key, bool ignoreBlock, int player = 2) { return Call.Text("KeyUp", key, ignoreBlock, player); }
    public string KeyHold(string key, float minTime = 0.5f) { return Call.Text("KeyHold", key, minTime); }
}

public class PostProcessing {
    public string VignetteOverride(float r, float g, float b, float intensity, float smoothness, float speedIn, float speedOut, int priority = 5) {
        return Call.Text("VignetteOverride", r, g, b, intensity, smoothness, speedIn, speedOut, priority);
    }

    public string SaturationOverride(float amount, float speedIn, float speedOut, float time, string owner, int priority) {
        return Call.Text("SaturationOverride", amount, speedIn, speedOut, time, owner, priority);
    }
}

public class Sound {
    public string PlayLoop(bool playing, float fadeIn, float fadeOut, float pitch, float volume = 1f) { return Call.Text("PlayLoop", playing, fadeIn, fadeOut, pitch, volume); }
}

public class PlayerController {
    public string OverrideSpeed(float speed, float time, float sprintCap = 3f) { return Call.Text("OverrideSpeed", speed, time, sprintCap); }
}

public class PlayerHealth {
    public string HurtOther(int damage, float x, float y, bool savingGrace, int enemyIndex, string cause = "hit") {
        return Call.Text("HurtOther", damage, x, y, savingGrace, enemyIndex, cause);
    }
}

public class PlayerTumble {
    public string TumbleSet(bool tumbling, bool playerInput, PlayerController by, float time = 2f) { return Call.Text("TumbleSet", tumbling, playerInput, by, time); }
}

public class ChatManager {
    public string PossessChat(string message, float speed, bool crouch, float delay, int priority, bool shout, float volume, string speaker, string language = "en") {
        return Call.Text("PossessChat", message, speed, crouch, delay, priority, shout, volume, speaker, language);
    }
}

public class PlayerVoiceChat {
    public string OverridePitch(float pitch, float inTime, float outTime, float time, bool wobble = false, float wobbleSpeed = 1f) {
        return Call.Text("OverridePitch", pitch, inTime, outTime, time, wobble, wobbleSpeed);
    }
}

public static class SemiFunc {
    public static string InputDisplayReplaceTags(string text, string tagStart, string tagEnd) { return text.Replace(tagStart, "[").Replace(tagEnd, "]"); }
}

internal static class Call {
    internal static string Text(string method, params object[] args) { return method + "(" + string.Join(", ", args) + ")"; }
}
