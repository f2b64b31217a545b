using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityStandIn;

/// <summary>
/// Loads Level 1 and plays it from commands typed one a line, stepping frames at a fixed 1/60 s:
/// hold KEYS SECONDS, press KEY, look DX DY, wait SECONDS. The game's log lines are printed as they
/// come, and after each command one status line.
/// </summary>
public static class Program
{
    private const float FrameTime = 1f / 60f;

    public static void Main()
    {
        // The same drop every run, so a written play-through finds the keycaps where it expects them.
        UnityEngine.Random.InitState(1);
        Level1 level = Level1.Load();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (!Run(words))
            {
                Console.WriteLine($"? '{line.Trim()}': use hold KEYS SECONDS, press KEY, look DX DY or wait SECONDS");
                continue;
            }
            Console.WriteLine(Status(level));
        }
    }

    private static bool Run(string[] words)
    {
        switch (words[0])
        {
            case "hold" when words.Length == 3 && TryKeys(words[1], out KeyCode[] keys) && TrySeconds(words[2], out int frames):
                Host.Held.UnionWith(keys);
                Step(frames);
                Host.Held.Clear();
                return true;
            case "press" when words.Length == 2 && TryKeys(words[1], out KeyCode[] key) && key.Length == 1:
                Host.Held.Add(key[0]);
                Step(1);
                Host.Held.Clear();
                return true;
            case "look" when words.Length == 3 && TryNumber(words[1], out float dx) && TryNumber(words[2], out float dy):
                Host.MouseDelta = new Vector2(dx, dy);
                Step(1);
                return true;
            case "wait" when words.Length == 2 && TrySeconds(words[1], out int waitFrames):
                Step(waitFrames);
                return true;
            default:
                return false;
        }
    }

    private static void Step(int frames)
    {
        for (int i = 0; i < frames; i++) Host.Step(FrameTime);
    }

    private static bool TryKeys(string text, out KeyCode[] keys)
    {
        string[] names = text.Split('+');
        keys = new KeyCode[names.Length];
        for (int i = 0; i < names.Length; i++)
            if (!Enum.TryParse(names[i], true, out keys[i]) || !Enum.IsDefined(keys[i]) || char.IsDigit(names[i][0])) return false;
        return true;
    }

    private static bool TryNumber(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && float.IsFinite(value);

    private static bool TrySeconds(string text, out int frames)
    {
        frames = TryNumber(text, out float seconds) && seconds >= 0f ? (int)Math.Round(seconds / FrameTime) : -1;
        return frames >= 0;
    }

    private static string Status(Level1 level)
    {
        Vector3 p = level.Player.transform.position;
        GameObject carried = level.Holder.CarriedKeycap;
        string texts = string.Join(" | ", UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Select(t => t.text));
        return FormattableString.Invariant(
            $"[{Time.time:F2} s] player ({p.x:F2}, {p.y:F2}, {p.z:F2}) {(level.Body.isGrounded ? "grounded" : "in the air")}, carrying {(carried != null ? carried.name : "nothing")} | {texts}");
    }
}
