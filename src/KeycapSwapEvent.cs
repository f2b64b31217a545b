using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem;

/// <summary>
/// Event-трекер, гарантирующий то же самое, что делает G, но проверкой пары клавиш.
/// Вешать один раз на любой живой объект сцены.
/// </summary>
public class KeycapSwapEvent : MonoBehaviour
{
    /// <summary>
    /// One carry pair; keyToCarry matches the held keycap, keyToSwapWith is handed to the player
    /// once the hold time is reached. Each pair fires at most once, since hasSwapped is never
    /// cleared.
    /// </summary>
    [System.Serializable]
    public class CarrySwapPair
    {
        public GameObject keyToCarry;

        public GameObject keyToSwapWith;

        [HideInInspector] public bool hasSwapped; // Флаг: сработал ли свап
        public string name = "Пара при переноске";
    }

    /// <summary>
    /// One socket pair; keyInSocket is the keycap the player must stand on while holding Shift,
    /// keyToSwapWith is placed into that keycap's socket.
    /// </summary>
    [System.Serializable]
    public class ShiftPressSwapPair
    {
        public GameObject keyInSocket;

        public GameObject keyToSwapWith;

        [HideInInspector] public bool hasSwapped; // Флаг: один раз заменили — и всё
        [HideInInspector] public float pressTimer; // Накопленное время зажатия
        public string name = "Пара при вдавливании Shift";
    }

    [Header("1. Свап при переноске в руках (3 секунды)")]
    public List<CarrySwapPair> carrySwapPairs = new List<CarrySwapPair>()
    {
        new CarrySwapPair { name = "Пара переноски 1" },
        new CarrySwapPair { name = "Пара переноски 2" }
    };
    public float requiredCarryDuration = 3.0f; // Время удержания: 3 секунды

    [Header("2. Свап при зажатии Shift в сокете (1.2 секунды)")]
    public List<ShiftPressSwapPair> shiftPressSwapPairs = new List<ShiftPressSwapPair>()
    {
        new ShiftPressSwapPair { name = "Пара Shift 1" },
        new ShiftPressSwapPair { name = "Пара Shift 2" }
    };
    public float requiredShiftDuration = 1.2f; // Время удержания: 1.2 секунды

    [Header("Звук обмена (тихий)")]
    public AudioSource audioSource;    // Источник звука (лучше вынести наружу)
    public AudioClip swapSound;        // Аудиофайл (пиканье кнопки)
    [Range(0.05f, 1.0f)]
    public float swapSoundVolume = 0.35f; // Громкость: делаем сильно тише

    [Header("События")]
    public UnityEvent onAnySwapCompleted; // Общее событие на любой свап

    // Ссылки на активные скрипты
    private PlayerKeycapHolder playerHolder;
    private CharacterController playerController;

    // Таймер для логики переноски
    private float currentCarryTimer = 0f;
    private GameObject lastCarriedKey = null;

    private void Start()
    {
        // Both lookups run once; if no holder or controller exists at Start, carry swaps never run
        // and standing checks always fail.
        playerHolder = Object.FindAnyObjectByType<PlayerKeycapHolder>();
        playerController = Object.FindAnyObjectByType<CharacterController>();
    }

    private void Update()
    {
        HandleCarrySwap();
        HandleShiftPressSwap();
    }

    // --------------------------------------------------------------------------
    // 1. ЛОГИКА: СВАП ПРИ УДЕРЖАНИИ 3 СЕКУНДЫ В РУКАХ (НЕ ОТПУСКАЕМ!)
    // --------------------------------------------------------------------------
    private void HandleCarrySwap()
    {
        // A single timer is shared across all carry pairs and restarts whenever the held object
        // changes, so swapping hands between two keys never adds up their time.
        if (playerHolder == null) return;

        GameObject carried = playerHolder.CarriedKeycap;

        // Если рука пустая — сбрасываем таймер
        if (carried == null)
        {
            currentCarryTimer = 0f;
            lastCarriedKey = null;
            return;
        }

        // Если взяли новую клавишу — сброс таймера
        if (carried != lastCarriedKey)
        {
            currentCarryTimer = 0f;
            lastCarriedKey = carried;
        }

        // Time only accumulates while the held key matches a pair that hasn't fired; any frame
        // without a match zeroes the timer, so the hold must be unbroken.
        CarrySwapPair activePair = FindActiveCarryPair(carried);

        if (activePair != null && !activePair.hasSwapped)
        {
            // Копим время удержания (3 секунды без отпуская!)
            currentCarryTimer += Time.deltaTime;

            // At 60 fps with the default 3.0 s, this fires on about the 180th consecutive frame.
            if (currentCarryTimer >= requiredCarryDuration)
            {
                ExecuteCarrySwap(activePair);
            }
        }
        else
        {
            // Если свапа нет — таймер на нуле
            currentCarryTimer = 0f;
        }
    }

    /// <summary>
    /// Returns the first unfired pair in list order whose keyToCarry is the held object, its parent
    /// or its child, so a pick-up that grabs a child mesh or a wrapper still matches. Pairs with
    /// either key unset are skipped.
    /// </summary>
    private CarrySwapPair FindActiveCarryPair(GameObject carried)
    {
        foreach (var pair in carrySwapPairs)
        {
            if (pair == null || pair.hasSwapped) continue;
            if (pair.keyToCarry == null || pair.keyToSwapWith == null) continue;

            // Если клавиша в руке совпадает с keyToCarry
            if (carried == pair.keyToCarry || carried.transform.IsChildOf(pair.keyToCarry.transform) || pair.keyToCarry.transform.IsChildOf(carried.transform))
            {
                return pair;
            }
        }
        return null;
    }

    private void ExecuteCarrySwap(CarrySwapPair pair)
    {
        // Flagged before the swap, so a later step that fails still leaves the pair unable to fire
        // again.
        pair.hasSwapped = true; // Больше не свапаем
        currentCarryTimer = 0f;

        // 1. Запоминаем позицию и поворот замены
        Vector3 originalPos = pair.keyToSwapWith.transform.position;
        Quaternion originalRot = pair.keyToSwapWith.transform.rotation;

        // 2. Если клавиша замены стоит в сокете — корректно освобождаем сокет
        KeycapSocket socket = pair.keyToSwapWith.GetComponentInParent<KeycapSocket>();
        if (socket != null)
        {
            socket.ReleaseKeycap();
        }

        // 3. Бесшовно меняем клавишу в руках игрока
        playerHolder.ForceSwapCarriedKeycap(pair.keyToSwapWith, originalPos, originalRot);

        // 4. Проигрываем тихий звук
        PlaySwapAudio(originalPos);

        Debug.Log($"<color=magenta>[СВОП ПЕРЕНОСКИ] Сработала '{pair.name}' после 3 секунд удержания!</color>");
        onAnySwapCompleted?.Invoke();
    }

    // --------------------------------------------------------------------------
    // 2. ЛОГИКА: СВАП ПРИ ВДАВЛИВАНИИ SHIFT 1.2 СЕКУНДЫ (4 В 1, БЕСШОВНО)
    // --------------------------------------------------------------------------
    private void HandleShiftPressSwap()
    {
        // Read once per frame and shared by every pair.
        bool isShiftHeld = CheckShiftInput();

        // Each Shift pair has its own timer, so two pairs can charge at once if the player stands
        // on both keys.
        foreach (var pair in shiftPressSwapPairs)
        {
            if (pair == null || pair.hasSwapped) continue;
            if (pair.keyInSocket == null || pair.keyToSwapWith == null) continue;

            // Проверяем: жмет ли игрок Shift И стоит ли на клавише
            bool isPressingOn = IsPlayerStandingOn(pair.keyInSocket) && isShiftHeld;

            if (isPressingOn)
            {
                // Копим 1.2 секунды вдавливания
                pair.pressTimer += Time.deltaTime;

                // With the default 1.2 s, this fires after about 72 frames at 60 fps.
                if (pair.pressTimer >= requiredShiftDuration)
                {
                    ExecuteShiftSwap(pair);
                }
            }
            else
            {
                // Если мы убрали ногу/палец — сбрасываем таймер (как в игре: сработал и сбросился)
                pair.pressTimer = 0f;
            }
        }
    }

    private void ExecuteShiftSwap(ShiftPressSwapPair pair)
    {
        // Set before the socket lookup, so a pair whose keycap has no socket still counts as fired
        // and won't retry.
        pair.hasSwapped = true; // БЕСШОВНЫЙ СВОП СРАБОТАЛ. Больше никогда не убирается.
        pair.pressTimer = 0f;

        GameObject currentInSocket = pair.keyInSocket;
        GameObject nextKey = pair.keyToSwapWith;

        // Ищем сокет клавиши внутри клавиатуры
        KeycapSocket socket = currentInSocket.GetComponentInParent<KeycapSocket>();
        if (socket == null) return;

        // 1. Запоминаем трансформы клавиши, которую собираемся занести
        Vector3 nextPos = nextKey.transform.position;
        Quaternion nextRot = nextKey.transform.rotation;

        // 2. Если эта клавиша была вставлена где-то в другом сокете — корректно освобождаем его
        KeycapSocket oldSocket = nextKey.GetComponentInParent<KeycapSocket>();
        // The new key's old socket is released only if it differs from the target socket;
        // releasing the target socket would empty the slot about to be filled.
        if (oldSocket != null && oldSocket != socket)
        {
            oldSocket.ReleaseKeycap();
        }

        // 3. Бесшовно заменяем клавишу в сокете (без анимации проигрывания, без возвращения в руку)
        socket.SwapPlacedKeycap(nextKey, nextPos, nextRot);

        // 4. Проигрываем тихий звук
        PlaySwapAudio(socket.transform.position);

        Debug.Log($"<color=cyan>[БЕСШОВНЫЙ СВОП] '{pair.name}' сработала на 1.2 сек! Высота сохранена, Shift продолжается!</color>");
        onAnySwapCompleted?.Invoke();
    }

    private void PlaySwapAudio(Vector3 position)
    {
        // No clip means silence; otherwise the assigned source is used and its position is
        // ignored, and the 3D fallback at the given point is used only when no source is set.
        if (swapSound == null) return;

        if (audioSource != null)
        {
            // Играем через внешний "тихий" источник
            audioSource.PlayOneShot(swapSound, swapSoundVolume);
        }
        else
        {
            // Фолбэк
            AudioSource.PlayClipAtPoint(swapSound, position, swapSoundVolume);
        }
    }

    // --- Проверка нажатия Shift ---------------------
    private bool CheckShiftInput()
    {
        // 1. Проверка старого Input (KeyCode.LeftShift == 304, KeyCode.RightShift == 303)
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
        {
            return true;
        }

        // 2. Проверка нового Input System (на случай стандартного WASD)
        if (Keyboard.current != null)
        {
            if (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed)
            {
                return true;
            }
        }

        return false;
    }

    // --- Проверка, стоит ли игрок на конкретном объекте ---------------------
    private bool IsPlayerStandingOn(GameObject target)
    {
        // Airborne players never count, so jumping over a key doesn't charge its timer.
        if (target == null || playerController == null) return false;
        if (!playerController.isGrounded) return false;

        Vector3 playerPos = playerController.transform.position;

        // Проверяем пересечение с Collider ЭТОЙ КОНКРЕТНОЙ клавиши
        Collider[] colliders = target.GetComponentsInChildren<Collider>();
        foreach (var col in colliders)
        {
            if (col == null || !col.enabled) continue;

            Bounds b = col.bounds;

            // Расширяем горизонтальные границы, чтобы на лету ловить ноги
            float exp = 0.025f;
            bool horizontalLimit = playerPos.x >= b.min.x - exp && playerPos.x <= b.max.x + exp &&
                                   playerPos.z >= b.min.z - exp && playerPos.z <= b.max.z + exp;

            // Проверка вертикали: ноги (playerPos.y) должны быть выше центра коллайдера клавиши, но не выше закраины
            bool verticalLimit = playerPos.y >= b.center.y - 0.02f && playerPos.y <= b.max.y + 0.22f;

            if (horizontalLimit && verticalLimit)
            {
                return true;
            }
        }

        // Быстрый луч вниз (raycast), смотрящий строго в эту клавишу
        if (Physics.Raycast(playerPos + Vector3.up * 0.03f, Vector3.down, out RaycastHit hit, 0.12f))
        {
            if (hit.transform.IsChildOf(target.transform) || hit.transform == target.transform)
            {
                return true;
            }
        }

        return false;
    }
}
