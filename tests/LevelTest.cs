using System;
using System.Collections.Generic;
using UnityEngine;
using UnityStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh Level 1 for each test, played through the device state and the frame loop at 1/60 s.
/// </summary>
public abstract class LevelTest : IDisposable
{
    protected readonly Level1 level;
    protected readonly List<string> logs = new List<string>();

    protected LevelTest()
    {
        Host.Reset();
        UnityEngine.Random.InitState(7);
        Application.logMessageReceived += OnLog;
        level = Level1.Load();
    }

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        Host.Reset();
    }

    private void OnLog(string message, string stackTrace, LogType type) => logs.Add(message);

    protected bool Logged(string part) => logs.Exists(m => m.Contains(part));

    protected static void Run(float seconds, Action eachFrame = null)
    {
        for (int i = 0; i < Math.Round(seconds * 60f); i++)
        {
            Host.Step(1f / 60f);
            eachFrame?.Invoke();
        }
    }

    protected static void Hold(float seconds, params KeyCode[] keys) => Hold(seconds, null, keys);

    protected static void Hold(float seconds, Action eachFrame, params KeyCode[] keys)
    {
        Host.Held.UnionWith(keys);
        Run(seconds, eachFrame);
        Host.Held.Clear();
    }

    protected static void Press(KeyCode key)
    {
        Hold(1f / 60f, key);
        Run(1f / 60f);
    }

    protected Vector3 PlayerPosition => level.Player.transform.position;

    /// <summary>Puts the player there by hand and lets the player settle.</summary>
    protected void StandAt(Vector3 feet)
    {
        level.Player.transform.position = feet;
        Run(0.1f);
    }

    protected void StandOn(GameObject key) => StandAt(key.transform.position + Vector3.up * 0.1f);

    /// <summary>Turns the view onto the point with one mouse move, as a player would.</summary>
    protected void AimAt(Vector3 point)
    {
        Vector3 eye = level.Camera.transform.position, to = point - eye;
        float yaw = MathF.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        float pitch = -MathF.Asin(to.y / to.magnitude) * Mathf.Rad2Deg;
        float currentPitch = level.Camera.transform.localEulerAngles.x;
        if (currentPitch > 180f) currentPitch -= 360f;
        float turn = (yaw - level.Player.transform.localEulerAngles.y + 540f) % 360f - 180f;
        Host.MouseDelta = new Vector2(turn / 0.1f, -(pitch - currentPitch) / 0.1f);
        Run(1f / 60f);
    }

    /// <summary>A loose keycap laid by hand on the keyboard, as the drop would leave it.</summary>
    protected GameObject Lay(string letter, float x, float z)
    {
        GameObject key = level.LooseKeycaps[letter];
        key.SetActive(true);
        key.transform.localScale = Vector3.one;
        key.transform.position = new Vector3(x, Level1.KeyboardTop, z);
        return key;
    }

    /// <summary>Lays the keycap a step ahead of the player, aims at it and picks it up with E.</summary>
    protected GameObject PickUp(string letter)
    {
        GameObject key = Lay(letter, PlayerPosition.x, PlayerPosition.z + 1f);
        AimAt(key.transform.position + Vector3.up * 0.1f);
        Press(KeyCode.E);
        return key;
    }

    /// <summary>Picks the keycap up in front of the socket's row and aims at the socket.</summary>
    protected GameObject CarryToSocket(string letter, KeycapSocket socket)
    {
        StandAt(new Vector3(socket.transform.position.x, Level1.KeyboardTop, -0.5f));
        GameObject key = PickUp(letter);
        AimAt(socket.transform.position);
        return key;
    }

    /// <summary>Seats the keycap in the socket by hand and stands the player on it.</summary>
    protected GameObject SeatAndStand(string socket, string letter)
    {
        GameObject key = Lay(letter, 2.5f, -1.5f);
        level.Sockets[socket].PlaceKeycap(key);
        Run(0.05f);
        StandOn(key);
        return key;
    }

    protected void TypeOn(string key)
    {
        StandOn(level.TypingKeys[key].gameObject);
        Hold(1.1f, KeyCode.LeftShift);
    }
}
