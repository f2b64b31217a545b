/*
 * Shows a fill-in line of code on a monitor and checks the word typed into it. Callers enable
 * typing with SetTypingEnabled and send characters through TypeCharacter and Backspace, which edit
 * a fixed row of slots shown between prefix and suffix. When every slot is filled and matches
 * expectedWord, input locks for good. A coroutine then runs a wave over the letters, swaps the
 * visible texts and raises onWordCompleted.
 */
using UnityEngine;
using TMPro;
using System.Collections;
using UnityEngine.Events;

public class TerminalTextManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the most recently awakened instance is the one reached through it.
    /// </summary>
    public static TerminalTextManager Instance;

    [Header("Статус печати")]
    [Tooltip("Разрешена ли печать прямо сейчас? (Включается автоматически при сборе клавиш)")]
    public bool isTypingEnabled = false;

    [Header("Текстовый компонент монитора")]
    [Tooltip("Перетащите сюда MainCodeText (TextMeshProUGUI) из Canvas")]
    [SerializeField] private TMP_Text monitorText;

    [Header("Настройки шаблона кода")]
    [SerializeField] private string prefix = "print(\"Hello, ";
    [SerializeField] private string suffix = "\")";
    [SerializeField] private int totalDots = 5;

    [Header("Слово для автоматической проверки")]
    [Tooltip("Целевое слово (World с заглавной буквы)")]
    [SerializeField] private string expectedWord = "World";

    [Header("Тексты после ввода World")]
    [SerializeField] private TMP_Text textToDisable1;
    [SerializeField] private TMP_Text textToDisable2;
    [SerializeField] private TMP_Text textToEnable;

    [Header("Анимация волны после ввода World")]
    [Tooltip("Скорость переката волны по буквам")]
    [SerializeField] private float waveStepSpeed = 0.10f;
    [Tooltip("Количество циклов переката волны")]
    [SerializeField] private int waveCycles = 2;
    [Tooltip("Пауза перед стартом волны после буквы D")]
    [SerializeField] private float pauseBeforeWave = 0.3f;
    [Tooltip("Пауза после окончания волны перед показом нового текста")]
    [SerializeField] private float delayAfterWaveBeforeTexts = 0.6f;

    public UnityEvent onWordCompleted;

    /// <summary>
    /// One character per slot, with '.' marking an empty one; currentInputIndex is both the next
    /// slot to fill and the count typed.
    /// </summary>
    private char[] slots;
    private int currentInputIndex = 0;
    /// <summary>
    /// Once set it is never cleared, so typing and backspace stay blocked after the word is
    /// completed.
    /// </summary>
    private bool isFinishingSequence = false;

    private void Awake()
    {
        Instance = this;
        slots = new char[totalDots];
        for (int i = 0; i < totalDots; i++)
        {
            slots[i] = '.';
        }
        UpdateMonitorDisplay();
    }

    public void SetTypingEnabled(bool enable)
    {
        isTypingEnabled = enable;
        Debug.Log("<color=cyan>[Терминал] Режим ввода текста: " + (enable ? "ВКЛЮЧЕН" : "ВЫКЛЮЧЕН") + "</color>");
    }

    public void TypeCharacter(char c)
    {
        if (!isTypingEnabled || isFinishingSequence)
        {
            Debug.LogWarning("[Терминал] Печать заблокирована!");
            return;
        }

        if (currentInputIndex >= totalDots) return;

        // The first slot is forced to upper case and the rest to lower case, so typing wORLD shows
        // World.
        if (currentInputIndex == 0)
        {
            slots[currentInputIndex] = char.ToUpper(c);
        }
        else
        {
            slots[currentInputIndex] = char.ToLower(c);
        }

        currentInputIndex++;
        UpdateMonitorDisplay();
        CheckWordCompletion();
    }

    public void Backspace()
    {
        if (!isTypingEnabled || isFinishingSequence) return;
        if (currentInputIndex <= 0) return;

        currentInputIndex--;
        slots[currentInputIndex] = '.';

        UpdateMonitorDisplay();
    }

    private void UpdateMonitorDisplay()
    {
        if (monitorText == null) return;
        string userInput = new string(slots);
        monitorText.text = prefix + userInput + suffix;
    }

    private void CheckWordCompletion()
    {
        // Only a full row is compared, ignoring case; an expectedWord whose length differs from
        // totalDots can never match.
        if (currentInputIndex < totalDots) return;

        string assembled = new string(slots);
        if (assembled.Equals(expectedWord, System.StringComparison.OrdinalIgnoreCase))
        {
            Debug.Log("<color=green>[УСПЕХ!] Слово World собрано! Запуск анимации волны...</color>");
            isTypingEnabled = false;
            isFinishingSequence = true;
            StartCoroutine(WorldWaveAndRevealRoutine());
        }
    }

    private IEnumerator WorldWaveAndRevealRoutine()
    {
        yield return new WaitForSeconds(pauseBeforeWave);

        // Each step raises and enlarges one letter with TextMeshPro rich-text tags while the rest
        // stay plain; with 2 cycles, 5 slots and 0.10 s steps the wave lasts about one second.
        for (int cycle = 0; cycle < waveCycles; cycle++)
        {
            for (int activeChar = 0; activeChar < totalDots; activeChar++)
            {
                string waveInput = "";
                for (int i = 0; i < totalDots; i++)
                {
                    if (i == activeChar)
                    {
                        waveInput += $"<voffset=0.25em><size=135%>{slots[i]}</size></voffset>";
                    }
                    else
                    {
                        waveInput += slots[i].ToString();
                    }
                }

                monitorText.text = prefix + waveInput + suffix;
                yield return new WaitForSeconds(waveStepSpeed);
            }
        }

        // Restores the plain text before the pause and the swap of visible texts.
        UpdateMonitorDisplay();
        yield return new WaitForSeconds(delayAfterWaveBeforeTexts);

        if (textToDisable1 != null) textToDisable1.gameObject.SetActive(false);
        if (textToDisable2 != null) textToDisable2.gameObject.SetActive(false);
        if (textToEnable != null) textToEnable.gameObject.SetActive(true);

        onWordCompleted?.Invoke();
    }
}
