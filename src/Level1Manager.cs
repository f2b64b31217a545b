/*
 * Plays a scripted level scene when the player enters a trigger volume. Entry is detected both in
 * OnTriggerEnter and by polling bounds in Update, and both paths go through TriggerLevelSequence.
 * That method puts the new screen material in place at once and starts FullLevelSequenceRoutine,
 * which runs the stages in order by waiting on each nested coroutine: a glitch that flickers the
 * screen and lamp, the terminal dot animation, two text fade-ins, then the warning pulse and the
 * keycap dropper. The screen slot index is found once in Start and shared by SetScreenMaterial and
 * the glitch loop. A noise texture is built in Start only when no custom glitch material is set,
 * and it is refilled during the glitch.
 */
using System.Collections;
using UnityEngine;
using TMPro; // Подключаем TextMeshPro

public class Level1Manager : MonoBehaviour
{
    [Header("Trigger Zone (Куб скольжения)")]
    [Tooltip("Куб с галочкой IsTrigger на клавиатуре")]
    public Collider slideTriggerCube;

    [Header("Target Monitor (Экран)")]
    public Renderer monitorRenderer;
    public Material oldMaterial;
    public Material newMaterial;
    public Material customGlitchMaterial;

    [Header("Slot Settings (Настройка грани монитора)")]
    [Tooltip("Номер слота экрана на мониторе (0, 1, 2...). Если экран — первая грань, оставь 0")]
    public int screenSlotIndex = 0;
    /// <summary>
    /// When true, Start replaces screenSlotIndex with the first slot whose material name starts
    /// with oldMaterial's name, or failing that newMaterial's name.
    /// </summary>
    public bool autoDetectSlot = true;

    [Header("Final Screen Alignment")]
    [Tooltip("Финальный оффсет текстуры нового экрана (X = -0.027)")]
    public Vector2 finalScreenOffset = new Vector2(-0.027f, 0f);

    [Header("1. Glitch Timing (Дёргания)")]
    public float glitchDuration = 0.45f;

    [Header("2. Pause After Glitch (Пауза перед точками)")]
    [Tooltip("Сколько секунд ждать ПОСЛЕ глитча перед началом анимации точек")]
    public float delayAfterGlitchBeforeDots = 2.0f;

    [Header("3. Hello Dots Animation (Анимация кода с точками)")]
    [Tooltip("Текст кода. По окончании анимации он останется на экране!")]
    public TMP_Text helloTerminalText;
    [Tooltip("Скорость стирания одной точки (сделано медленнее)")]
    public float dotEraseSpeed = 0.20f;
    [Tooltip("Скорость появления одной точки (сделано медленнее)")]
    public float dotTypeSpeed = 0.20f;
    [Tooltip("Скорость переката волны по точкам (сделано плавнее)")]
    public float waveStepSpeed = 0.12f;
    [Tooltip("Количество циклов волны")]
    public int waveCycles = 2;
    /// <summary>
    /// hasTriggered with triggerOnce blocks repeat runs; playerInside stores the last overlap
    /// state, so only the frame the player enters counts.
    /// </summary>
    private bool hasTriggered;
    private bool playerInside;
    private CharacterController playerController;

    /// <summary>
    /// TextPrefix + six dots + TextSuffix gives print("Hello, ...... !"), the same literal that
    /// Start and the end of the animation write.
    /// </summary>
    private const string TextPrefix = "print(\"Hello, ";
    private const string TextSuffix = " !\")";
    private const int TotalDots = 6;

    [Header("4. Post-Glitch Texts (Тексты после кода)")]
    [Tooltip("Задержка перед первым текстом (3 секунды)")]
    public float delayBeforeFirstText = 3.0f;
    public TMP_Text firstText;
    public float firstTextFadeDuration = 1.0f;

    [Space(5)]
    [Tooltip("Пауза перед ворнинг-текстом (2 секунды)")]
    public float delayBeforeSecondText = 2.0f;
    public TMP_Text warningText;
    public float warningTextFadeDuration = 0.8f;

    [Header("Warning Pulse (Пульсация ошибки)")]
    public Color warningOriginalColor = Color.red;
    public Color warningPulseColor = new Color(1f, 0.5f, 0f);
    public float pulseScaleMultiplier = 1.15f;
    public float pulseSpeed = 4f;
    public bool loopWarningPulse = true;

    [Header("Lamp Flickering (Моргание лампы)")]
    public GameObject lampToggleObject;
    public Renderer lampRenderer;
    public Material lampOffMaterial;
    public Material lampOnMaterial;
    public bool lampFinalState = true;

    [Header("Audio (Звуки глитча и компьютера)")]
    [Tooltip("Источник звука треска/помех глитча")]
    public AudioSource glitchAudioSource;
    public AudioClip glitchSound;

    [Space(5)]
    [Tooltip("Источник звука включения / фоновой работы ПК (гул кулера, кинескоп)")]
    public AudioSource computerAudioSource;
    public AudioClip computerHumSound;
    public bool loopComputerSound = true;

    [Header("Trigger Settings")]
    public bool triggerOnce = true;

    // Runtime textures
    private Material proceduralNoiseMaterial;
    private Texture2D noiseTexture;
    /// <summary>
    /// Buffer of 64 × 64 = 4096 pixels, reused on every noise refresh so nothing is reallocated per
    /// frame.
    /// </summary>
    private Color32[] noisePixels;

    #region Unity Lifecycle

    private void Start()
    {
        if (slideTriggerCube == null)
        {
            // Falls back to this object's own collider, whose bounds the Update polling then
            // tests.
            slideTriggerCube = GetComponent<Collider>();
        }

        FindPlayer();
        // Must run before the first SetScreenMaterial so oldMaterial is written into the detected
        // slot, not the inspector default.
        FindScreenSlotIndex();

        // Устанавливаем чистый экран кода, чтобы не было конфликтов при старте
        SetScreenMaterial(oldMaterial, Vector2.zero);

        // Звуки выключены в начале
        if (glitchAudioSource != null) glitchAudioSource.Stop();
        if (computerAudioSource != null) computerAudioSource.Stop();

        // Тексты скрыты в начале
        if (firstText != null)
        {
            firstText.alpha = 0f;
            firstText.gameObject.SetActive(false);
        }
        if (warningText != null)
        {
            warningText.alpha = 0f;
            warningText.color = warningOriginalColor;
            warningText.gameObject.SetActive(false);
        }

        // Терминальный код: Изначально показываем код с 6 точками, чтобы он сразу был виден игроку при включении!
        if (helloTerminalText != null)
        {
            helloTerminalText.gameObject.SetActive(true);
            helloTerminalText.text = "print(\"Hello, ...... !\")";
        }

        GenerateProceduralNoise();
    }

    private void FindPlayer()
    {
        if (playerController == null)
        {
            playerController = FindFirstObjectByType<CharacterController>() ?? FindObjectOfType<CharacterController>();
        }
    }

    private void Update()
    {
        // After a triggerOnce run, Update stops polling entirely, so playerInside is no longer
        // refreshed.
        if (hasTriggered && triggerOnce) return;
        if (playerController == null) FindPlayer();

        // Overlap is polled every frame as well as through OnTriggerEnter, because a
        // CharacterController moved without a rigidbody may not raise trigger events. Only the
        // frame the player gets in starts the sequence, and playerInside keeps the two paths from
        // starting it twice for one entry.
        if (slideTriggerCube != null && playerController != null)
        {
            bool inside = slideTriggerCube.bounds.Intersects(playerController.bounds);
            if (inside && !playerInside)
            {
                TriggerLevelSequence();
            }
            playerInside = inside;
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // playerInside stops a start here when the Update poll already started the sequence for
        // this entry, and setting it below stops the poll from starting it again next frame.
        if ((hasTriggered && triggerOnce) || playerInside) return;

        if (other.CompareTag("Player") || other.GetComponent<CharacterController>() != null)
        {
            playerInside = true;
            TriggerLevelSequence();
        }
    }

    public void TriggerLevelSequence()
    {
        // With triggerOnce off, every later entry starts another full sequence.
        if (hasTriggered && triggerOnce) return;
        // Set before the coroutine starts, so a second entry during the running sequence is
        // already blocked.
        hasTriggered = true;

        // СРАЗУ меняем материал на нужный экран с финальным сдвигом (X = -0.027) 
        // до запуска глитч-эффекта, чтобы при окончании глитча экран был на месте!
        SetScreenMaterial(newMaterial, finalScreenOffset);

        StartCoroutine(FullLevelSequenceRoutine());
    }

    #endregion

    #region Main Level Sequence

    private IEnumerator FullLevelSequenceRoutine()
    {
        // Yielding a started coroutine suspends this routine until that stage finishes, which
        // keeps the stages in strict order.
        yield return StartCoroutine(GlitchSequenceRoutine());
        yield return new WaitForSeconds(delayAfterGlitchBeforeDots);

        if (helloTerminalText != null)
        {
            // Терминал уже виден с 6 точками. Просто запускаем анимацию стирания-печати!
            yield return StartCoroutine(AnimateHelloDotsRoutine());
        }

        yield return new WaitForSeconds(delayBeforeFirstText);

        if (firstText != null)
        {
            firstText.gameObject.SetActive(true);
            yield return StartCoroutine(FadeInText(firstText, firstTextFadeDuration));
        }

        yield return new WaitForSeconds(delayBeforeSecondText);

        if (warningText != null)
        {
            warningText.gameObject.SetActive(true);
            yield return StartCoroutine(FadeInText(warningText, warningTextFadeDuration));
            // The pulse is not awaited. It runs alongside the rest, and the dropper starts right
            // after the warning fade-in, so only when warningText is assigned.
            StartCoroutine(WarningPulseRoutine());

            // Запускаем падение клавиш прямо здесь!
            if (keycapDropper != null)
            {
                keycapDropper.StartDropping();
            }
        }
    }

    #endregion

    #region Glitch Sequence & FX

    private IEnumerator GlitchSequenceRoutine()
    {
        // With no monitor renderer the glitch ends at once, with no sound, lamp flicker or
        // computer hum, and the sequence goes on to the next wait.
        if (monitorRenderer == null) yield break;

        if (glitchAudioSource != null)
        {
            if (glitchSound != null) glitchAudioSource.clip = glitchSound;
            glitchAudioSource.Play();
        }

        float timer = 0f;
        Material[] mats = monitorRenderer.materials;
        // Either a per-run copy of the custom glitch material or the shared procedural noise
        // material built in Start.
        Material activeNoiseMat = customGlitchMaterial != null ? new Material(customGlitchMaterial) : proceduralNoiseMaterial;
        // Copies, so the random offsets below never reach the shared newMaterial or custom glitch
        // asset.
        Material tempGlitchMat = newMaterial != null ? new Material(newMaterial) : new Material(oldMaterial);

        while (timer < glitchDuration)
        {
            timer += Time.deltaTime;

            // Random.value lies in [0,1], so about 40% of steps show noise and the rest show the
            // screen-material copy.
            if (Random.value < 0.4f && activeNoiseMat != null)
            {
                if (customGlitchMaterial == null)
                {
                    UpdateNoisePixels();
                }
                mats[screenSlotIndex] = activeNoiseMat;
            }
            else
            {
                mats[screenSlotIndex] = tempGlitchMat;
            }

            // The slot's texture jumps by up to ±0.15 horizontally and ±0.35 vertically. With no
            // custom glitch material this offset lands on the shared procedural material.
            if (mats[screenSlotIndex].HasProperty("_MainTex"))
            {
                mats[screenSlotIndex].mainTextureOffset = new Vector2(
                    Random.Range(-0.15f, 0.15f),
                    Random.Range(-0.35f, 0.35f)
                );
            }

            // The materials getter hands back a fresh array, so edits only take effect once the
            // array is assigned back.
            monitorRenderer.materials = mats;

            // The lamp is on when Random.value exceeds 0.45, about 55% of steps. The object toggle
            // and the material swap share one roll so they stay in step.
            bool randomState = Random.value > 0.45f;
            if (lampToggleObject != null) lampToggleObject.SetActive(randomState);
            if (lampRenderer != null)
            {
                if (randomState && lampOnMaterial != null) lampRenderer.material = lampOnMaterial;
                else if (!randomState && lampOffMaterial != null) lampRenderer.material = lampOffMaterial;
            }

            // Each flicker step holds for a random 20 to 50 ms.
            yield return new WaitForSeconds(Random.Range(0.02f, 0.05f));
        }

        if (glitchAudioSource != null) glitchAudioSource.Stop();

        if (computerAudioSource != null)
        {
            if (computerHumSound != null) computerAudioSource.clip = computerHumSound;
            computerAudioSource.loop = loopComputerSound;
            computerAudioSource.Play();
        }

        // Replaces whatever glitch material the loop left in the slot and restores the final
        // texture offset.
        SetScreenMaterial(newMaterial, finalScreenOffset);
        // Копии глитча сняты с экрана и больше не нужны
        if (newMaterial != null)
        {
            Destroy(tempGlitchMat);
            if (customGlitchMaterial != null) Destroy(activeNoiseMat);
        }

        if (lampToggleObject != null) lampToggleObject.SetActive(lampFinalState);
        if (lampRenderer != null)
        {
            lampRenderer.material = lampFinalState ? lampOnMaterial : lampOffMaterial;
        }
    }

    #endregion

    #region Hello Dots Animation (Всегда оставляет выполненный код!)

    private IEnumerator AnimateHelloDotsRoutine()
    {
        // ШАГ 1: Стираем все 6 точек 
        for (int i = TotalDots; i >= 0; i--)
        {
            // i counts 6 down to 0, giving seven frames. The last frame shows print("Hello,  !")
            // with no dots, so at 0.20 s each, erasing takes 1.4 s.
            string dots = new string('.', i);
            helloTerminalText.text = TextPrefix + dots + TextSuffix;
            yield return new WaitForSeconds(dotEraseSpeed);
        }

        // ШАГ 2: Пауза
        yield return new WaitForSeconds(0.4f);

        // ШАГ 3: Печатаем обратно 6 точек
        for (int i = 1; i <= TotalDots; i++)
        {
            // Starts at one dot, because the erase loop already showed the empty state.
            string dots = new string('.', i);
            helloTerminalText.text = TextPrefix + dots + TextSuffix;
            yield return new WaitForSeconds(dotTypeSpeed);
        }

        yield return new WaitForSeconds(0.3f);

        // ШАГ 4: Красивая плавная волна перекатывания
        for (int cycle = 0; cycle < waveCycles; cycle++)
        {
            for (int activeDot = 0; activeDot < TotalDots; activeDot++)
            {
                // The active dot is wrapped in TextMeshPro rich-text tags that raise it 0.25em and
                // scale it to 135%. With 6 dots and 2 cycles that makes 12 frames, 1.44 s at 0.12
                // s each.
                string finalDots = "";
                for (int d = 0; d < TotalDots; d++)
                {
                    if (d == activeDot)
                    {
                        finalDots += "<voffset=0.25em><size=135%>.</size></voffset>";
                    }
                    else
                    {
                        finalDots += ".";
                    }
                }
                helloTerminalText.text = TextPrefix + finalDots + TextSuffix;
                yield return new WaitForSeconds(waveStepSpeed);
            }
        }

        // ШАГ 5: Остается на экране навсегда (до конца игры)!
        helloTerminalText.text = "print(\"Hello, ...... !\")";
    }

    #endregion

    #region Texture & Shape Utilities

    public void SetScreenMaterial(Material mat, Vector2 offset)
    {
        if (monitorRenderer == null || mat == null) return;

        Material[] mats = monitorRenderer.materials;
        // An out-of-range index is clamped and kept. With three materials, index 5 becomes 2.
        if (screenSlotIndex < 0 || screenSlotIndex >= mats.Length)
        {
            screenSlotIndex = Mathf.Clamp(screenSlotIndex, 0, mats.Length - 1);
        }

        mats[screenSlotIndex] = mat;
        // Сдвиг пишется в собственную копию рендерера, а не в общий ассет
        monitorRenderer.materials = mats;
        mats = monitorRenderer.materials;
        if (mats[screenSlotIndex].HasProperty("_MainTex"))
        {
            mats[screenSlotIndex].mainTextureOffset = offset;
        }
        monitorRenderer.materials = mats;
    }

    private void FindScreenSlotIndex()
    {
        if (monitorRenderer == null || !autoDetectSlot) return;

        Material[] mats = monitorRenderer.materials;
        for (int i = 0; i < mats.Length; i++)
        {
            // StartsWith is used because materials read from a renderer are instances whose names
            // carry an added " (Instance)" suffix.
            if (oldMaterial != null && mats[i].name.StartsWith(oldMaterial.name))
            {
                screenSlotIndex = i;
                return;
            }
        }

        for (int i = 0; i < mats.Length; i++)
        {
            if (newMaterial != null && mats[i].name.StartsWith(newMaterial.name))
            {
                screenSlotIndex = i;
                return;
            }
        }

        // If neither material is found, an in-range inspector index is kept, otherwise it falls
        // back to 0.
        if (screenSlotIndex < 0 || screenSlotIndex >= mats.Length) screenSlotIndex = 0;
    }

    private IEnumerator FadeInText(TMP_Text targetText, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Clamp01 caps alpha at 1 when the last frame overshoots. The final assignment below
            // also covers a zero or negative duration, where the loop never runs.
            targetText.alpha = Mathf.Clamp01(elapsed / duration);
            yield return null;
        }
        targetText.alpha = 1f;
    }

    private IEnumerator WarningPulseRoutine()
    {
        // The scale is read once, so the text oscillates between 1× and pulseScaleMultiplier× of
        // its size at pulse start.
        Vector3 baseScale = warningText.transform.localScale;
        float timer = 0f;

        // The flag is checked every frame. Clearing it stops the pulse and leaves the last colour
        // and scale in place.
        while (loopWarningPulse)
        {
            timer += Time.deltaTime * pulseSpeed;
            // The sine is remapped from [-1,1] to [0,1]. With pulseSpeed 4, one full pulse takes
            // 2π/4 ≈ 1.57 s.
            float t = (Mathf.Sin(timer) + 1f) * 0.5f;

            Color targetColor = Color.Lerp(warningOriginalColor, warningPulseColor, t);
            // Alpha is forced to 1 so the lerped colours, whatever their alpha, cannot undo the
            // fade-in.
            targetColor.a = 1f;
            warningText.color = targetColor;

            warningText.transform.localScale = baseScale * Mathf.Lerp(1f, pulseScaleMultiplier, t);
            yield return null;
        }
    }

    private void GenerateProceduralNoise()
    {
        // With a custom glitch material no texture is built, and the glitch never calls
        // UpdateNoisePixels.
        if (customGlitchMaterial != null) return;

        noiseTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        noiseTexture.filterMode = FilterMode.Point;
        noiseTexture.wrapMode = TextureWrapMode.Repeat;
        noisePixels = new Color32[64 * 64];

        // Uses oldMaterial's shader so the noise renders like the screen, otherwise the first of
        // three built-in shader names that resolves.
        Shader shaderReference = oldMaterial != null ? oldMaterial.shader : (Shader.Find("Universal Render Pipeline/Lit") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Texture"));
        proceduralNoiseMaterial = new Material(shaderReference);
        proceduralNoiseMaterial.mainTexture = noiseTexture;
    }

    private void UpdateNoisePixels()
    {
        if (noiseTexture == null) return;
        for (int i = 0; i < noisePixels.Length; i++)
        {
            // The integer overload excludes its upper bound, so c is 0 to 255, and each pixel is
            // an opaque grey of that level.
            byte c = (byte)Random.Range(0, 256);
            noisePixels[i] = new Color32(c, c, c, 255);
        }
        noiseTexture.SetPixels32(noisePixels);
        // Apply sends the changed pixels to the GPU, and without it the texture on screen would
        // not change.
        noiseTexture.Apply();
    }

    #endregion
    /// <summary>
    /// Set in the inspector. If left empty, the sequence finishes without any keycaps dropping.
    /// </summary>
    [SerializeField] private KeycapDropper keycapDropper;
}
