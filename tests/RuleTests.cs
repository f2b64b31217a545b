/*
 * Each test checks a limit or refusal the jobs depend on, driving a fresh level through
 * LevelTest's helpers and asserting on state and on logged messages.
 */
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>The rules and refusals that the jobs rest on, played in a fresh Level 1.</summary>
public class RuleTests : LevelTest
{
    [Fact]
    public void LettersAreJudgedBySymbolIgnoringCaseAndSpaces()
    {
        GameObject key = level.LooseKeycaps["X"];
        // " w " still matches socket W, since case and surrounding spaces are ignored.
        key.GetComponent<KeycapItem>().keySymbol = " w ";
        SeatAndStand("W", "X");
        Hold(1.6f, KeyCode.LeftShift);
        Assert.True(level.Sockets["W"].isLocked);

        // Z in socket O does not lock, and the error log names the letter.
        SeatAndStand("O", "Z");
        Hold(1.6f, KeyCode.LeftShift);
        Assert.False(level.Sockets["O"].isLocked);
        Assert.True(Logged("[ОШИБКА!] Буква 'Z'"));
    }

    [Fact]
    public void ReleasingAPressBouncesThePlayerOnlyPastFifteenPercent()
    {
        // A 0.7 s press followed by a release leaves the player grounded at 0.2; a 1.1 s press
        // bounces them above 0.3 without locking.
        SeatAndStand("W", "W");
        Hold(0.7f, KeyCode.LeftShift);
        Run(0.3f);
        Assert.True(level.Body.isGrounded);
        Assert.Equal(0.2f, PlayerPosition.y, 2);

        Hold(1.1f, KeyCode.LeftShift);
        Run(0.2f);
        Assert.False(level.Body.isGrounded);
        Assert.True(PlayerPosition.y > 0.3f);
        Assert.False(level.Sockets["W"].isLocked);
    }

    [Fact]
    public void PickupIsRefusedUnderfootAndFromALockedSocket()
    {
        // Standing on the keycap, E on it is refused; E on a keycap in a locked socket is refused
        // as well.
        GameObject key = Lay("X", 2f, -1f);
        StandOn(key);
        AimAt(key.transform.position + new Vector3(0f, 0.1f, 0.1f));
        Press(KeyCode.E);
        Assert.Null(level.Holder.CarriedKeycap);

        GameObject seated = SeatAndStand("W", "W");
        Hold(1.6f, KeyCode.LeftShift);
        StandAt(new Vector3(-1.8f, Level1.KeyboardTop, -0.5f));
        AimAt(seated.transform.position + Vector3.up * 0.1f);
        Press(KeyCode.E);
        Assert.Null(level.Holder.CarriedKeycap);
        Assert.Same(seated, level.Sockets["W"].currentPlacedKeycap);
    }

    [Fact]
    public void TypingIsRefusedBeforeThePuzzleIsSolved()
    {
        Run(0.1f);
        string before = level.CodeText.text;
        TypeOn("W");
        Assert.Equal(before, level.CodeText.text);
        Assert.DoesNotContain(Host.Played, clip => clip != null && clip.name == "Click");
    }

    [Fact]
    public void AFullWrongWordWaitsUntilBackspaceMakesRoom()
    {
        Run(0.1f);
        level.Puzzle.ForceCompletePuzzle();
        // The sixth letter is dropped because the slot holds only five, and typing stays on since
        // "Worll" is wrong.
        foreach (string letter in new[] { "W", "O", "R", "L", "L", "D" }) TypeOn(letter);
        Assert.Equal("print(\"Hello, Worll\")", level.CodeText.text);
        Assert.True(level.Terminal.isTypingEnabled);

        TypeOn("Backspace");
        TypeOn("D");
        Assert.Equal("print(\"Hello, World\")", level.CodeText.text);
        Assert.False(level.Terminal.isTypingEnabled);
    }

    [Fact]
    public void SwapsNeedAnUnbrokenHold()
    {
        // Two 1 s holds with a 0.5 s gap in between do not add up to the 1.25 s that a swap needs.
        StandOn(level.SeatedKeys["P"]);
        Hold(1f, KeyCode.LeftShift);
        Run(0.5f);
        Hold(1f, KeyCode.LeftShift);
        Assert.Same(level.SeatedKeys["P"], level.Sockets["P"].currentPlacedKeycap);

        StandAt(new Vector3(-2.15f, Level1.KeyboardTop, -0.5f));
        PickUp("X");
        // Two 2 s carries with a drop in between do not add up to the 3 s a carry swap needs, and
        // no swap is logged.
        Run(2f);
        AimAt(PlayerPosition + new Vector3(0f, 0f, 0.3f));
        Press(KeyCode.E);
        Run(1f);
        GameObject carried = PickUp("X");
        Run(2f);
        Assert.Same(carried, level.Holder.CarriedKeycap);
        Assert.False(Logged("СВОП"));
    }
}
