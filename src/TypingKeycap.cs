/*
 * Turns an object into a walkable key that types into TerminalTextManager. While the grounded
 * player stands on it and holds Shift, Update accumulates a hold timer and sinks the key; at the
 * required hold time it plays a click, types its character or a backspace once, and starts a
 * coroutine that springs it back, during which Update does nothing. Stepping off or releasing
 * Shift resets the timer and lets the key drift back up. Each position change calls
 * Physics.SyncTransforms so the colliders under the player move in the same frame.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

public class TypingKeycap : MonoBehaviour
{
    [Tooltip("Какую букву печатает эта клавиша")]
    public char characterToType = 'W'; 
    [Header("Тип клавиши")]
    [Tooltip("Если включено — эта кнопка работает как Backspace")]
    public bool isBackspace = false; 

    [Header("Вдавливание и тайминги")]
    [SerializeField] private float requiredHoldTime = 1.0f; 
    [SerializeField] private Vector3 pressedOffset = new Vector3(0f, -0.0035f, 0f); // Вдавливание вниз
    /// <summary>
    /// Units per second for MoveTowards; for example, the 0.0035 default offset at 0.08 returns in
    /// about 0.044 s.
    /// </summary>
    [SerializeField] private float springReturnSpeed = 0.08f; 

    [Header("Звук клика клавиатуры")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip clickSound;

    /// <summary>
    /// Rest position captured in Start; every return and the final snap go back to it.
    /// </summary>
    private Vector3 initialLocalPos;
    private float holdTimer = 0f;
    /// <summary>
    /// Latches after firing so that continued holding does not retype; it clears only when the
    /// player steps off or releases Shift.
    /// </summary>
    private bool hasTriggeredThisPress = false;
    /// <summary>
    /// True while SpringBackRoutine runs, which makes Update return early.
    /// </summary>
    private bool isSpringingBack = false;
    private CharacterController playerController;

    void Start()
    {
        initialLocalPos = transform.localPosition;
        // If the scene has no CharacterController, the standing check is always false and the key
        // never fires.
        playerController = FindAnyObjectByType<CharacterController>();

        if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }
    }

    void Update()
    {
        if (isSpringingBack) return;

        // Without a manager the key still sinks and clicks, but TriggerKeyAction types nothing.
        if (TerminalTextManager.Instance != null && !TerminalTextManager.Instance.isTypingEnabled)
        {
            return;
        }

        bool isStandingOnThisKey = IsPlayerStandingOnThisKey();
        bool isShiftCurrentlyPressed = CheckShiftInput();

        // Если игрок стоит на клавише И зажал ШИФТ
        if (isStandingOnThisKey && isShiftCurrentlyPressed)
        {
            if (!hasTriggeredThisPress)
            {
                holdTimer += Time.deltaTime;

                // Плавное вдавливание вниз
                float progress = Mathf.Clamp01(holdTimer / requiredHoldTime);
                float smoothProgress = Mathf.SmoothStep(0f, 1f, progress);
                transform.localPosition = Vector3.Lerp(initialLocalPos, initialLocalPos + pressedOffset, smoothProgress);

                // МГНОВЕННО обновляем физику
                Physics.SyncTransforms();

                // КЛАВИША НАБРАЛАСЬ!
                if (holdTimer >= requiredHoldTime)
                {
                    hasTriggeredThisPress = true; 
                    PlayClickAudio();
                    TriggerKeyAction(); 
                    StartCoroutine(SpringBackRoutine()); 
                }
            }
        }
        else
        {
            // Если отошли или отпустили Шифт — мгновенный сброс отсчета
            holdTimer = 0f;
            hasTriggeredThisPress = false;
            
            if (transform.localPosition != initialLocalPos)
            {
                transform.localPosition = Vector3.MoveTowards(transform.localPosition, initialLocalPos, springReturnSpeed * Time.deltaTime);
                Physics.SyncTransforms(); // МГНОВЕННЫЙ сброс коллизий под персонажем тоже
            }
        }
    }

    private void PlayClickAudio()
    {
        if (clickSound == null) return;

        if (audioSource != null)
        {
            // The random pitch stays set on the AudioSource until the next click.
            audioSource.pitch = Random.Range(0.96f, 1.04f); 
            audioSource.PlayOneShot(clickSound);
        }
        else
        {
            // Without an AudioSource, the clip plays from a temporary source at the key's
            // position.
            AudioSource.PlayClipAtPoint(clickSound, transform.position);
        }
    }

    private void TriggerKeyAction()
    {
        if (TerminalTextManager.Instance == null) return;

        if (isBackspace)
        {
            Debug.Log("<color=yellow>[Клавиатура] Нажат Backspace! Стираем букву.</color>");
            TerminalTextManager.Instance.Backspace();
        }
        else
        {
            Debug.Log($"<color=cyan>[Клавиатура] Напечатана буква: {characterToType}!</color>");
            TerminalTextManager.Instance.TypeCharacter(characterToType);
        }
    }

    private IEnumerator SpringBackRoutine()
    {
        isSpringingBack = true;

        // Stops within 0.0001 units, then snaps exactly to rest below.
        while (Vector3.Distance(transform.localPosition, initialLocalPos) > 0.0001f)
        {
            transform.localPosition = Vector3.MoveTowards(transform.localPosition, initialLocalPos, springReturnSpeed * Time.deltaTime);
            Physics.SyncTransforms();
            yield return null;
        }

        transform.localPosition = initialLocalPos; 
        Physics.SyncTransforms();
        isSpringingBack = false;
    }

    // --- ПРОВЕРКА ШИФТА ---
    private bool CheckShiftInput()
    {
        // Проверяем и старый способ, и новый Input System одновременно
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return true;

        if (Keyboard.current != null)
        {
            if (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed) return true;
        }

        return false;
    }

    // --- ПРОВЕРКА КОЛЛИЗИИ С ПОЛОМ ---
    private bool IsPlayerStandingOnThisKey()
    {
        // Airborne players never count as standing on the key.
        if (playerController == null || !playerController.isGrounded) return false;

        // Координаты ног игрока
        Vector3 footPos = playerController.transform.position;

        // Метод 1: Проверяем ВСЕ коллайдеры на этой кнопке и её дочерних объектах
        Collider[] colliders = GetComponentsInChildren<Collider>();
        foreach (Collider col in colliders)
        {
            if (col == null || !col.enabled) continue;

            Bounds b = col.bounds;
            // Widens the X/Z footprint by 0.02 on each side so feet on an edge still register.
            float padding = 0.02f; 

            bool overlapX = footPos.x >= (b.min.x - padding) && footPos.x <= (b.max.x + padding);
            bool overlapZ = footPos.z >= (b.min.z - padding) && footPos.z <= (b.max.z + padding);
            
            // Высота: ищем коллайдеры, чья верхняя часть чуть выше центра кнопки
            bool overlapY = footPos.y >= (b.center.y - 0.02f) && footPos.y <= (b.max.y + 0.22f);

            if (overlapX && overlapZ && overlapY)
            {
                return true;
            }
        }

        // Метод 2: Жесткий лучевой сканер вниз (Страховка)
        Ray downRay = new Ray(footPos + Vector3.up * 0.03f, Vector3.down);
        if (Physics.Raycast(downRay, out RaycastHit hit, 0.1f))
        {
            // Проверяем, попал ли луч именно в эту кнопку (или её дочерние объекты)
            if (hit.transform.IsChildOf(transform) || hit.transform == transform)
            {
                return true;
            }
        }

        return false;
    }
}
