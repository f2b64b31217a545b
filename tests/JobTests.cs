/*
 * Each test drives the level only through LevelTest's helpers: it holds keys, moves the mouse or
 * places objects by hand, steps frames, and then asserts on scene state, on the clips listed in
 * Host.Played and on counters bumped by listeners it added. Frame callbacks passed to Run and Hold
 * sample state every frame, so states that last only part of a sequence, such as a text shown
 * mid-animation or the order keycaps appear in, can still be checked afterwards. Many tests repeat
 * an action after its first outcome to show that it happens only once. The one handler added to a
 * static event is removed in a finally block, so it does not outlive its test.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityStandIn;
using Xunit;

/// <summary>One test a job of shared/JOBS.md, each played in a fresh Level 1.</summary>
public class JobTests : LevelTest
{
    /// <summary>
    /// Null entries are skipped, since AudioSource.Play adds its clip to Host.Played even when no
    /// clip is set.
    /// </summary>
    private int Plays(string clip) => Host.Played.Count(c => c != null && c.name == clip);

    [Fact]
    public void J1_ReachingTheCubeRunsTheStartSequenceOnce()
    {
        // The watcher collects every code text seen and counts each flip of the lamp light,
        // because the flicker and the typing animation are over before the final asserts run.
        var codeTexts = new HashSet<string>();
        int lampChanges = 0;
        bool lampOn = level.LampLight.activeSelf;
        System.Action watch = () =>
        {
            codeTexts.Add(level.CodeText.text);
            if (level.LampLight.activeSelf != lampOn) lampChanges++;
            lampOn = level.LampLight.activeSelf;
        };
        // Half a second of W is what brings the player into the start cube; the following 15 s let
        // the whole sequence play out.
        Hold(0.5f, watch, KeyCode.W);
        Run(15f, watch);

        // Reading materials gives the renderer's instances, named with " (Instance)" appended, so
        // the name is matched by its start.
        Material screen = level.Monitor.materials[1];
        Assert.StartsWith("New Screen", screen.name);
        Assert.True(screen.mainTextureOffset == level.Manager.finalScreenOffset);
        // One Glitch play and no longer playing: a clip that does not loop stops counting as
        // playing once its length has passed.
        Assert.Equal(1, Plays("Glitch"));
        Assert.False(level.GlitchAudio.isPlaying);
        Assert.True(level.ComputerAudio.isPlaying && level.ComputerAudio.loop);
        // More than two flips with the lamp ending on means it flickered, not just switched on
        // once.
        Assert.True(level.LampLight.activeSelf && lampChanges > 2);
        Assert.StartsWith("Lamp On", level.Lamp.material.name);
        // Both texts only need to have appeared in some frame; the exact text is checked only for
        // the end state.
        Assert.Contains("print(\"Hello,  !\")", codeTexts);
        Assert.Contains(codeTexts, t => t.Contains("<voffset=0.25em>"));
        Assert.Equal("print(\"Hello, ...... !\")", level.CodeText.text);
        Assert.True(level.FirstText.gameObject.activeSelf && level.FirstText.alpha == 1f);
        Assert.True(level.WarningText.gameObject.activeSelf && level.WarningText.alpha == 1f);
        // The warning colour's green channel must change within 0.2 s, which shows it keeps
        // pulsing after the sequence.
        Color pulse = level.WarningText.color;
        Run(0.2f);
        Assert.NotEqual(pulse.g, level.WarningText.color.g);

        // The player is still inside the cube, so a second Glitch here would mean the sequence ran
        // again.
        Run(3f);
        Assert.All(level.LooseKeycaps.Values, key => Assert.True(key.activeSelf));
        Assert.Equal(1, Plays("Glitch"));
    }

    [Fact]
    public void J1_WithTriggerOnceOffStandingInTheCubeStartsOneSequence()
    {
        // With the once flag off, a player who stays inside for another second must still trigger
        // only a single sequence.
        level.Manager.triggerOnce = false;
        Hold(0.5f, KeyCode.W);
        Run(1f);

        Assert.Equal(1, Plays("Glitch"));
    }

    [Fact]
    public void J2_KeycapsHideUntilTheDropThenGrowFallAndFreeze()
    {
        // Before the drop every loose keycap is inactive, scaled to zero and kinematic, so nothing
        // falls early.
        Run(0.1f);
        foreach (GameObject key in level.LooseKeycaps.Values)
        {
            Assert.False(key.activeSelf);
            Assert.True(key.transform.localScale == Vector3.zero);
            Assert.True(key.GetComponent<Rigidbody>().isKinematic);
        }

        // order keeps the first frame each keycap turns active; fell records any keycap that was
        // ever non-kinematic during the run.
        var order = new List<string>();
        var fell = new HashSet<string>();
        Hold(0.5f, KeyCode.W);
        Run(18f, () =>
        {
            foreach (var pair in level.LooseKeycaps)
            {
                if (pair.Value.activeSelf && !order.Contains(pair.Key)) order.Add(pair.Key);
                if (!pair.Value.GetComponent<Rigidbody>().isKinematic) fell.Add(pair.Key);
            }
        });

        Assert.Equal(level.LooseKeycaps.Count, order.Count);
        // The keycaps must not appear in dictionary order; LevelTest seeds Random with 7, so this
        // order is the same on every run.
        Assert.NotEqual(level.LooseKeycaps.Keys.ToList(), order);
        Assert.Equal(level.LooseKeycaps.Count, fell.Count);
        Run(3f);
        foreach (GameObject key in level.LooseKeycaps.Values)
        {
            Assert.True(key.transform.localScale == Vector3.one);
            Assert.True(key.GetComponent<Rigidbody>().isKinematic);
            // Each keycap must end frozen no lower than 0.001 below the keyboard top and no higher
            // than 0.101 above it.
            Assert.InRange(key.transform.position.y, Level1.KeyboardTop - 0.001f, Level1.KeyboardTop + 0.101f);
        }
    }

    [Fact]
    public void J3_AnObjectLeavingThePlayAreaComesBackAtRestAndThePlayerIsLeftAlone()
    {
        // Thrown at 30 units/s along x, the keycap leaves the play area well within the half
        // second.
        GameObject key = Lay("X", 2.5f, -1.5f);
        Rigidbody body = key.GetComponent<Rigidbody>();
        body.isKinematic = false;
        body.linearVelocity = new Vector3(30f, 2f, 0f);
        // The frame check has to see the log message, zero velocity and the return point together;
        // it then adds a marker to logs for the assert to find.
        Run(0.5f, () =>
        {
            if (Logged("[Граница]") && body.linearVelocity == Vector3.zero && key.transform.position == level.ReturnPoint.position) logs.Add("back");
        });
        Assert.Contains("back", logs);

        // Clearing logs makes the player check see only messages logged after the keycap test.
        logs.Clear();
        StandAt(new Vector3(5f, 0f, 0f));
        Run(0.5f);
        Assert.False(Logged("[Граница]"));
        Assert.Equal(5f, PlayerPosition.x, 3);
    }

    [Fact]
    public void J4_WasdWalksTheMouseTurnsGravityHoldsAndABounceLifts()
    {
        // Dropped from 0.5, the player must land on the keyboard top (within 3 decimals) in 0.4 s.
        StandAt(new Vector3(2f, 0.5f, -1.5f));
        Run(0.4f);
        Assert.True(level.Body.isGrounded);
        Assert.Equal(Level1.KeyboardTop, PlayerPosition.y, 3);

        // Half a second of W moves the player from z = -1.5 to -0.5, about 2 units per second.
        Hold(0.5f, KeyCode.W);
        Assert.Equal(-0.5f, PlayerPosition.z, 1);
        Assert.True(level.Body.isGrounded);

        // AimAt turns 0.1 degrees per unit of mouse delta, so 900 is a quarter turn; W then walks
        // along +x, from x = 2 to 3.
        Host.MouseDelta = new Vector2(900f, 0f);
        Hold(0.5f, KeyCode.W);
        Assert.Equal(3f, PlayerPosition.x, 1);

        // An impulse of 3 must lift the player more than 0.2 above the keyboard within 0.2 s and
        // let them land again within a further second.
        level.Player.GetComponent<PlayerController>().AddBounceImpulse(3f);
        Run(0.2f);
        Assert.False(level.Body.isGrounded);
        Assert.True(PlayerPosition.y > Level1.KeyboardTop + 0.2f);
        Run(1f);
        Assert.True(level.Body.isGrounded);
        Assert.Equal(Level1.KeyboardTop, PlayerPosition.y, 3);
    }

    [Fact]
    public void J5_AimLightsPickUpCarriesThrowAndDrop()
    {
        StandAt(new Vector3(2f, Level1.KeyboardTop, -1.5f));
        GameObject key = Lay("X", 2f, -0.5f);
        // Read once: the stub renderer keeps this instance in its slot, so highlight changes made
        // later through the renderer show up on look.
        Material look = key.GetComponent<MeshRenderer>().materials[0];
        AimAt(key.transform.position + Vector3.up * 0.1f);
        // Aiming alone, without a key press, turns on emission with a red component above zero.
        Assert.True(look.IsKeywordEnabled("_EMISSION") && look.GetColor("_EmissionColor").r > 0f);

        // Picking up parents the keycap to the hold point, removes the highlight and raises the
        // right upper arm.
        Press(KeyCode.E);
        Assert.Same(key, level.Holder.CarriedKeycap);
        Assert.Same(level.HoldPoint, key.transform.parent);
        Assert.False(look.IsKeywordEnabled("_EMISSION"));
        Assert.True(level.RightUpperArm.localRotation.x != 0f);

        // Aiming about eye height, 5 units ahead, makes E a throw: more than 4 units/s forward and
        // over 2.5 units ahead one second later.
        AimAt(PlayerPosition + new Vector3(0f, 1.7f, 5f));
        Press(KeyCode.E);
        Assert.Null(level.Holder.CarriedKeycap);
        Assert.Null(key.transform.parent);
        Assert.True(key.GetComponent<Rigidbody>().linearVelocity.z > 4f);
        Run(1f);
        Assert.True(key.transform.position.z > PlayerPosition.z + 2.5f);

        // Aiming 0.3 ahead at floor level makes E a drop: the keycap comes to rest between 0.2 and
        // 1.4 in front of the player.
        key = PickUp("Z");
        AimAt(PlayerPosition + new Vector3(0f, 0f, 0.3f));
        Press(KeyCode.E);
        Run(1f);
        Assert.Null(level.Holder.CarriedKeycap);
        Assert.InRange(key.transform.position.z - PlayerPosition.z, 0.2f, 1.4f);
    }

    [Fact]
    public void J6_ACarriedKeycapIsSeatedByClickAndTakenOutWithE()
    {
        KeycapSocket socket = level.Sockets["W"];
        GameObject key = CarryToSocket("W", socket);
        // The hint shows because socket W is empty.
        Assert.True(socket.hintRenderer.enabled && socket.hintRenderer.gameObject.activeSelf);

        // A left click seats the carried keycap, snaps it to the socket's position and hides the
        // hint.
        Press(KeyCode.Mouse0);
        Assert.Null(level.Holder.CarriedKeycap);
        Assert.Same(key, socket.currentPlacedKeycap);
        Assert.Same(socket.transform, key.transform.parent);
        Assert.True(key.transform.localPosition == socket.snappedLocalPosition);
        Assert.False(socket.hintRenderer.gameObject.activeSelf);

        // E on a seated keycap takes it back into the hand and frees the socket.
        AimAt(key.transform.position + Vector3.up * 0.1f);
        Press(KeyCode.E);
        Assert.Same(key, level.Holder.CarriedKeycap);
        Assert.False(socket.isOccupied);
        Assert.Null(socket.currentPlacedKeycap);
    }

    [Fact]
    public void J6_AClickAtAnOccupiedSocketKeepsTheKeycapInHand()
    {
        KeycapSocket socket = level.Sockets["Q"];
        GameObject key = CarryToSocket("X", socket);
        // Socket Q already holds a seated keycap, so no hint is shown and the click must leave the
        // carried one in hand.
        Assert.False(socket.hintRenderer.enabled);
        Press(KeyCode.Mouse0);

        Assert.Same(key, level.Holder.CarriedKeycap);
        Assert.Same(level.HoldPoint, key.transform.parent);
        Assert.Same(level.SeatedKeys["Q"], socket.currentPlacedKeycap);
    }

    [Fact]
    public void J7_TheRightLetterSinksAndLocks()
    {
        // The static event is counted next to the socket's own event; each must fire once for a
        // single lock.
        int anyLocked = 0;
        System.Action count = () => anyLocked++;
        KeycapSocket.OnAnyKeyLocked += count;
        try
        {
            KeycapSocket socket = level.Sockets["W"];
            int locked = 0;
            socket.onCorrectKeyLocked.AddListener(() => locked++);
            GameObject key = SeatAndStand("W", "W");
            float lowest = PlayerPosition.y;
            // Holding Shift for 1.6 s presses the key down; lowest tracks how far the player sank
            // with it.
            Hold(1.6f, () => lowest = System.Math.Min(lowest, PlayerPosition.y), KeyCode.LeftShift);

            Assert.True(socket.isLocked);
            Assert.Equal(1, locked);
            Assert.Equal(1, anyLocked);
            // The keycap sank more than 0.003 into its socket, and the player went below the 0.2
            // standing height by the same margin.
            Assert.True(key.transform.localPosition.y < -0.003f);
            Assert.True(lowest < 0.2f - 0.003f);
        }
        finally
        {
            KeycapSocket.OnAnyKeyLocked -= count;
        }
    }

    [Fact]
    public void J7_AWrongLetterBouncesTheNeighboursThenItself()
    {
        KeycapSocket socket = level.Sockets["W"];
        int ejected = 0;
        socket.onWrongKeyEjected.AddListener(() => ejected++);
        // A name that holds the right keycap's name, as a copied object gets, is no match.
        level.LooseKeycaps["X"].name = "Keycap_W (1)";
        GameObject key = SeatAndStand("W", "X");
        float highest = PlayerPosition.y;
        // Hold until the ejection, then track the highest point during 0.3 s to catch the bounce
        // above 0.25.
        Hold(1.6f, KeyCode.LeftShift);
        Run(0.3f, () => highest = System.Math.Max(highest, PlayerPosition.y));

        Assert.Equal(1, ejected);
        Assert.True(highest > 0.25f);
        // Q and E sit beside W; right after the wrong press both are knocked loose while the wrong
        // keycap itself is still seated.
        foreach (string neighbour in new[] { "Q", "E" })
        {
            Assert.Null(level.SeatedKeys[neighbour].transform.parent);
            Assert.False(level.SeatedKeys[neighbour].GetComponent<Rigidbody>().isKinematic);
            Assert.False(level.Sockets[neighbour].isOccupied);
            Assert.Null(level.Sockets[neighbour].currentPlacedKeycap);
        }
        Assert.Same(socket.transform, key.transform.parent);

        // Two seconds later the wrong keycap is ejected too and socket W is neither occupied nor
        // locked.
        Run(2f);
        Assert.Null(key.transform.parent);
        Assert.False(socket.isOccupied || socket.isLocked);
        Assert.Null(socket.currentPlacedKeycap);
        Assert.True(key.GetComponent<KeycapItem>().isEjected);
    }

    [Fact]
    public void J8_FiveLockedSocketsCompleteThePuzzleOnce()
    {
        int completed = 0;
        level.Puzzle.onPuzzleCompleted.AddListener(() => completed++);
        // Before each letter the puzzle must still be unsolved and typing off, so completion can
        // only come after the fifth lock.
        foreach (string letter in Level1.TargetLetters)
        {
            Assert.True(completed == 0 && !level.Terminal.isTypingEnabled);
            SeatAndStand(letter, letter);
            Hold(1.6f, KeyCode.LeftShift);
        }
        Run(0.1f);

        Assert.False(level.WarningText.gameObject.activeSelf);
        Assert.True(level.Terminal.isTypingEnabled);
        Assert.Equal(1, completed);

        // Forcing after a real completion must not fire the event again.
        level.Puzzle.ForceCompletePuzzle();
        Run(0.1f);
        Assert.Equal(1, completed);
    }

    [Fact]
    public void J8_ForceCompletePuzzleDoesTheSameOnce()
    {
        int completed = 0;
        level.Puzzle.onPuzzleCompleted.AddListener(() => completed++);
        Run(0.1f);
        // Two forced completions in a row must fire the event only once.
        level.Puzzle.ForceCompletePuzzle();
        level.Puzzle.ForceCompletePuzzle();
        Run(0.1f);

        Assert.False(level.WarningText.gameObject.activeSelf);
        Assert.True(level.Terminal.isTypingEnabled);
        Assert.Equal(1, completed);
    }

    [Fact]
    public void J9_ShiftOnATypingKeyTypesItsLetterAndBackspaceErases()
    {
        Run(0.1f);
        level.Puzzle.ForceCompletePuzzle();
        // The name slot holds five characters shown as dots; typing W fills the first one:
        // "W....".
        TypeOn("W");
        Assert.Equal("print(\"Hello, W....\")", level.CodeText.text);
        Assert.Equal(1, Plays("Click"));

        // A second Shift hold without standing on the key again leaves the text unchanged.
        Hold(1.1f, KeyCode.LeftShift);
        Assert.Equal("print(\"Hello, W....\")", level.CodeText.text);

        // Later letters appear in lower case: "Wo...". Backspace then removes the last letter.
        TypeOn("O");
        Assert.Equal("print(\"Hello, Wo...\")", level.CodeText.text);
        TypeOn("Backspace");
        Assert.Equal("print(\"Hello, W....\")", level.CodeText.text);
    }

    [Fact]
    public void J10_TypingWorldRunsTheWaveAndTheReveal()
    {
        int completed = 0;
        level.Terminal.onWordCompleted.AddListener(() => completed++);
        Run(0.1f);
        level.Puzzle.ForceCompletePuzzle();
        // Typing is off right after the fifth letter, before the wave has run.
        foreach (string letter in Level1.TargetLetters) TypeOn(letter);
        Assert.False(level.Terminal.isTypingEnabled);

        bool waved = false;
        // The wave is caught only if some frame shows the 'r' raised and enlarged.
        Run(2.5f, () => waved |= level.CodeText.text.Contains("<voffset=0.25em><size=135%>r</size>"));

        Assert.True(waved);
        Assert.Equal("print(\"Hello, World\")", level.CodeText.text);
        Assert.False(level.FirstText.gameObject.activeSelf || level.WarningText.gameObject.activeSelf);
        Assert.True(level.FinalText.gameObject.activeSelf);
        Assert.Equal(1, completed);
    }

    [Fact]
    public void J11_CarryingThePairsKeyForThreeSecondsSwapsItOnce()
    {
        // This spot is near Q's socket, whose seated keycap is the other half of the swap pair
        // here.
        StandAt(new Vector3(-2.15f, Level1.KeyboardTop, -0.5f));
        GameObject seated = level.SeatedKeys["Q"];
        Vector3 seatedAt = seated.transform.position;
        GameObject carried = PickUp("X");
        // After 2.5 s the keycap is still carried; by 3.1 s it has been swapped.
        Run(2.5f);
        Assert.Same(carried, level.Holder.CarriedKeycap);
        Run(0.6f);

        Assert.Same(seated, level.Holder.CarriedKeycap);
        Assert.Same(level.HoldPoint, seated.transform.parent);
        Assert.False(level.Sockets["Q"].isOccupied);
        Assert.Null(carried.transform.parent);
        // The carried keycap takes the seated one's x and z (within 3 decimals), and the seated
        // one moves into the hand.
        Assert.Equal(seatedAt.x, carried.transform.position.x, 3);
        Assert.Equal(seatedAt.z, carried.transform.position.z, 3);

        // Drop and pick up the swapped-in keycap, then pick X up again: carrying it for 3.5 s must
        // not swap a second time.
        Press(KeyCode.E);
        Run(1f);
        Assert.Null(seated.transform.parent);
        Assert.Equal(Level1.KeyboardTop, seated.transform.position.y, 3);
        AimAt(seated.transform.position + Vector3.up * 0.1f);
        Press(KeyCode.E);
        Assert.Same(seated, level.Holder.CarriedKeycap);

        Press(KeyCode.E);
        carried = PickUp("X");
        Run(3.5f);
        Assert.Same(carried, level.Holder.CarriedKeycap);
    }

    [Fact]
    public void J12_ShiftOnThePairsKeySwapsTheSocketsKeycapOnce()
    {
        // The loose Z at (2.5, -1.5) is what the seated P keycap gets exchanged with.
        GameObject loose = Lay("Z", 2.5f, -1.5f);
        GameObject seated = level.SeatedKeys["P"];
        KeycapSocket socket = level.Sockets["P"];
        // A 1.25 s Shift hold on P puts Z in the socket, sets P free and plays Swap once.
        StandOn(seated);
        Hold(1.25f, KeyCode.LeftShift);

        Assert.Same(loose, socket.currentPlacedKeycap);
        Assert.Same(socket.transform, loose.transform.parent);
        Assert.Null(seated.transform.parent);
        Assert.Equal(1, Plays("Swap"));

        Run(1f);
        // The freed P keycap lands where Z lay: (2.5, keyboard top, -1.5).
        Assert.Equal(2.5f, seated.transform.position.x, 3);
        Assert.Equal(Level1.KeyboardTop, seated.transform.position.y, 3);
        Assert.Equal(-1.5f, seated.transform.position.z, 3);
        // A second hold on the same keycap leaves the Swap count at one.
        StandOn(seated);
        Hold(1.25f, KeyCode.LeftShift);
        Assert.Equal(1, Plays("Swap"));
    }
}
