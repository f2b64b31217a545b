using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Level 1 built in code, as its scene would load it: every script on its object with its fields
/// set before Awake, which runs when the level's root is switched on. The scripts keep their
/// default values unless set here. Sizes: keys 0.3 wide and 0.1 tall on a keyboard whose top is at
/// 0.1, a player 1.8 tall.
/// </summary>
public sealed class Level1
{
    public const float KeyboardTop = 0.1f;
    public const float SocketRowZ = 0.6f;
    public const float TypingRowZ = 1.4f;
    public static readonly string[] TargetLetters = { "W", "O", "R", "L", "D" };
    private static readonly float[] TargetX = { -1.8f, -0.9f, 0f, 0.9f, 1.8f };
    private static readonly string[,] NeighbourLetters = { { "Q", "E" }, { "I", "P" }, { "F", "T" }, { "K", "J" }, { "S", "A" } };
    private static readonly string[] LooseLetters = { "W", "O", "R", "L", "D", "X", "Z" };

    public GameObject Root;
    public GameObject Player;
    public CharacterController Body;
    public Camera Camera;
    public PlayerKeycapHolder Holder;
    public Transform HoldPoint;
    public Transform RightUpperArm;
    public Level1Manager Manager;
    public MeshRenderer Monitor;
    public Material NewScreen;
    public TextMeshProUGUI CodeText, FirstText, WarningText, FinalText;
    public GameObject LampLight;
    public MeshRenderer Lamp;
    public AudioSource GlitchAudio, ComputerAudio;
    public KeycapDropper Dropper;
    public KeyboardPuzzleManager Puzzle;
    public TerminalTextManager Terminal;
    public KeycapSwapEvent Swaps;
    public Transform ReturnPoint;
    public readonly Dictionary<string, GameObject> LooseKeycaps = new Dictionary<string, GameObject>();
    public readonly Dictionary<string, KeycapSocket> Sockets = new Dictionary<string, KeycapSocket>();
    public readonly Dictionary<string, GameObject> SeatedKeys = new Dictionary<string, GameObject>();
    public readonly Dictionary<string, TypingKeycap> TypingKeys = new Dictionary<string, TypingKeycap>();

    public static Level1 Load()
    {
        var level = new Level1();
        level.Build();
        level.Root.SetActive(true);
        return level;
    }

    private void Build()
    {
        Root = new GameObject("Level 1");
        Root.SetActive(false);
        Transform root = Root.transform;
        Material keycapMaterial = NewMaterial("Keycap");

        Box(Make("Desk", root, new Vector3(0f, -0.5f, 0f)), Vector3.zero, new Vector3(12f, 1f, 12f));
        Box(Make("Keyboard Base", root, new Vector3(0f, KeyboardTop / 2f, 0f)), Vector3.zero, new Vector3(6f, KeyboardTop, 4f));

        BuildPlayer(root);
        BuildMonitorAndTexts(root);

        GameObject dropperObject = Make("Keycap Dropper", root, Vector3.zero);
        var dropped = new List<Rigidbody>();
        for (int i = 0; i < LooseLetters.Length; i++)
        {
            GameObject key = Keycap("Keycap_" + LooseLetters[i], LooseLetters[i], root, new Vector3(-1.5f + i * 0.5f, 0.5f, -0.3f), keycapMaterial);
            key.GetComponent<MeshCollider>().convex = true;
            dropped.Add(Add<Rigidbody>(key));
            LooseKeycaps[LooseLetters[i]] = key;
        }
        Dropper = Add<KeycapDropper>(dropperObject);
        Set(Dropper, "keycaps", dropped);
        Set(Manager, "keycapDropper", Dropper);

        var targets = new KeycapSocket[TargetLetters.Length];
        for (int i = 0; i < TargetLetters.Length; i++)
        {
            var neighbours = new GameObject[2];
            for (int side = 0; side < 2; side++)
            {
                string letter = NeighbourLetters[i, side];
                KeycapSocket socket = Socket(letter, root, new Vector3(TargetX[i] + (side == 0 ? -0.35f : 0.35f), KeyboardTop, SocketRowZ));
                neighbours[side] = Keycap("Key_" + letter, letter, socket.transform, Vector3.zero, keycapMaterial);
                neighbours[side].GetComponent<BoxCollider>().enabled = false;
                socket.currentPlacedKeycap = neighbours[side];
                socket.correctKeycapsForThisSocket = new[] { neighbours[side] };
                SeatedKeys[letter] = neighbours[side];
            }
            targets[i] = Socket(TargetLetters[i], root, new Vector3(TargetX[i], KeyboardTop, SocketRowZ));
            targets[i].isOccupied = false;
            targets[i].correctKeycapsForThisSocket = new[] { LooseKeycaps[TargetLetters[i]] };
            targets[i].neighborKeysToEject = neighbours;
        }

        Puzzle = Add<KeyboardPuzzleManager>(Make("Puzzle", root, Vector3.zero));
        Puzzle.targetSockets = targets;
        Puzzle.warningsText = WarningText.gameObject;

        Terminal = Add<TerminalTextManager>(Make("Terminal", root, Vector3.zero));
        Set(Terminal, "monitorText", CodeText);
        Set(Terminal, "textToDisable1", FirstText);
        Set(Terminal, "textToDisable2", WarningText);
        Set(Terminal, "textToEnable", FinalText);

        AudioClip click = Clip("Click", 0.05f);
        string[] typed = { "W", "O", "R", "L", "D", "Backspace" };
        for (int i = 0; i < typed.Length; i++)
        {
            GameObject key = Make("Type_" + typed[i], root, new Vector3(-1.5f + i * 0.6f, KeyboardTop, TypingRowZ));
            Box(key, KeyCenter, KeySize);
            Add<AudioSource>(key);
            TypingKeycap typing = Add<TypingKeycap>(key);
            typing.characterToType = typed[i][0];
            typing.isBackspace = typed[i] == "Backspace";
            Set(typing, "clickSound", click);
            TypingKeys[typed[i]] = typing;
        }

        Swaps = Add<KeycapSwapEvent>(Make("Swap Events", root, Vector3.zero));
        Swaps.carrySwapPairs = new List<KeycapSwapEvent.CarrySwapPair>
        {
            new KeycapSwapEvent.CarrySwapPair { name = "X → Q", keyToCarry = LooseKeycaps["X"], keyToSwapWith = SeatedKeys["Q"] }
        };
        Swaps.shiftPressSwapPairs = new List<KeycapSwapEvent.ShiftPressSwapPair>
        {
            new KeycapSwapEvent.ShiftPressSwapPair { name = "P → Z", keyInSocket = SeatedKeys["P"], keyToSwapWith = LooseKeycaps["Z"] }
        };
        Swaps.swapSound = Clip("Swap", 0.1f);

        GameObject boundary = Make("Play Area", root, new Vector3(0f, 1.5f, 0f));
        Box(boundary, Vector3.zero, new Vector3(8f, 4f, 7f)).isTrigger = true;
        ReturnPoint = Make("Return Point", root, new Vector3(0f, 0.6f, 0f)).transform;
        Set(Add<BoundaryCatchTrigger>(boundary), "returnPoint", ReturnPoint);
    }

    private void BuildPlayer(Transform root)
    {
        Player = Make("Player", root, new Vector3(0f, KeyboardTop, -1.8f));
        Player.tag = "Player";
        Body = Add<CharacterController>(Player);
        Body.height = 1.8f;
        Body.radius = 0.3f;
        Body.center = new Vector3(0f, 0.9f, 0f);
        Add<PlayerController>(Player);

        GameObject eye = Make("Main Camera", Player.transform, new Vector3(0f, 1.6f, 0f));
        eye.tag = "MainCamera";
        Camera = Add<Camera>(eye);
        HoldPoint = Make("Hold Point", Player.transform, new Vector3(0f, 2.0f, 0f)).transform;
        RightUpperArm = Make("R_UpperArm", Player.transform, new Vector3(0.25f, 1.4f, 0f)).transform;
        Transform leftUpperArm = Make("L_UpperArm", Player.transform, new Vector3(-0.25f, 1.4f, 0f)).transform;

        Holder = Add<PlayerKeycapHolder>(Player);
        Set(Holder, "holdPoint", HoldPoint);
        Set(Holder, "rUpperarm", RightUpperArm);
        Set(Holder, "rHand", Make("R_Hand", RightUpperArm, new Vector3(0f, -0.3f, 0f)).transform);
        Set(Holder, "lUpperarm", leftUpperArm);
        Set(Holder, "lHand", Make("L_Hand", leftUpperArm, new Vector3(0f, -0.3f, 0f)).transform);
    }

    private void BuildMonitorAndTexts(Transform root)
    {
        GameObject monitor = Make("Monitor", root, new Vector3(0f, 1.5f, 2.6f));
        Monitor = Add<MeshRenderer>(monitor);
        Material oldScreen = NewMaterial("Old Screen");
        Monitor.materials = new[] { NewMaterial("Monitor Frame"), oldScreen };
        NewScreen = NewMaterial("New Screen");

        Transform canvas = Make("Canvas", monitor.transform, Vector3.zero).transform;
        CodeText = Add<TextMeshProUGUI>(Make("MainCodeText", canvas, Vector3.zero));
        FirstText = Add<TextMeshProUGUI>(Make("FirstText", canvas, Vector3.zero));
        FirstText.text = "Кто-то разобрал клавиатуру...";
        WarningText = Add<TextMeshProUGUI>(Make("WarningsText", canvas, Vector3.zero));
        WarningText.text = "ERROR: keys W, O, R, L, D missing";
        GameObject finalText = Make("FinalText", canvas, Vector3.zero);
        FinalText = Add<TextMeshProUGUI>(finalText);
        FinalText.text = "Hello, World!";
        finalText.SetActive(false);

        GameObject lamp = Make("Lamp", root, new Vector3(2.5f, 1f, 2.6f));
        Lamp = Add<MeshRenderer>(lamp);
        Material lampOff = NewMaterial("Lamp Off");
        Lamp.material = lampOff;
        LampLight = Make("Lamp Light", lamp.transform, Vector3.zero);
        LampLight.SetActive(false);

        GlitchAudio = Add<AudioSource>(Make("Glitch Audio", monitor.transform, Vector3.zero));
        ComputerAudio = Add<AudioSource>(Make("Computer Audio", monitor.transform, Vector3.zero));

        GameObject cube = Make("Slide Trigger", root, new Vector3(0f, 0.6f, -1f));
        BoxCollider trigger = Box(cube, Vector3.zero, new Vector3(1.2f, 1f, 0.4f));
        trigger.isTrigger = true;
        Manager = Add<Level1Manager>(cube);
        Manager.slideTriggerCube = trigger;
        Manager.monitorRenderer = Monitor;
        Manager.oldMaterial = oldScreen;
        Manager.newMaterial = NewScreen;
        Manager.helloTerminalText = CodeText;
        Manager.firstText = FirstText;
        Manager.warningText = WarningText;
        Manager.lampToggleObject = LampLight;
        Manager.lampRenderer = Lamp;
        Manager.lampOffMaterial = lampOff;
        Manager.lampOnMaterial = NewMaterial("Lamp On");
        Manager.glitchAudioSource = GlitchAudio;
        Manager.glitchSound = Clip("Glitch", 0.5f);
        Manager.computerAudioSource = ComputerAudio;
        Manager.computerHumSound = Clip("Computer Hum", 5f);
    }

    private static readonly Vector3 KeyCenter = new Vector3(0f, 0.05f, 0f);
    private static readonly Vector3 KeySize = new Vector3(0.3f, 0.1f, 0.3f);

    /// <summary>A keycap with its letter, mesh, renderer, mesh collider and a box of its size; its origin is its bottom centre.</summary>
    private static GameObject Keycap(string name, string letter, Transform parent, Vector3 localPosition, Material material)
    {
        GameObject key = Make(name, parent, localPosition);
        Add<KeycapItem>(key).keySymbol = letter;
        Add<MeshFilter>(key).sharedMesh = new Mesh { name = "Keycap", bounds = new Bounds(KeyCenter, KeySize) };
        Add<MeshRenderer>(key).material = material;
        Add<MeshCollider>(key);
        Box(key, KeyCenter, KeySize);
        return key;
    }

    private KeycapSocket Socket(string letter, Transform parent, Vector3 position)
    {
        GameObject socketObject = Make("Socket_" + letter, parent, position);
        KeycapSocket socket = Add<KeycapSocket>(socketObject);
        socket.expectedLetter = letter;
        socket.hintRenderer = Add<MeshRenderer>(Make("Hint", socketObject.transform, KeyCenter));
        Sockets[letter] = socket;
        return socket;
    }

    private static GameObject Make(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = Add<BoxCollider>(go);
        box.center = center;
        box.size = size;
        return box;
    }

    /// <summary>Adds a component with its events made, as a loaded scene has them.</summary>
    private static T Add<T>(GameObject go) where T : Component, new()
    {
        T component = go.AddComponent<T>();
        foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
            if (field.FieldType == typeof(UnityEvent) && field.GetValue(component) == null) field.SetValue(component, new UnityEvent());
        return component;
    }

    /// <summary>Sets a serialized private field, as the scene's data would.</summary>
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

    private static Material NewMaterial(string name) => new Material(Shader.Find("Standard")) { name = name };

    private static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(44100 * seconds), 1, 44100, false);
}
