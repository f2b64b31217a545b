/*
 * Polls the target sockets each frame and, once every one is locked, hides the warning object,
 * enables typing on the terminal singleton and raises the completion event. Start fills an empty
 * socket list from the scene, and Update logs only when the locked count changes. The isCompleted
 * flag lets these finishing steps run once, whether they are reached through Update or through the
 * context-menu method.
 */
using UnityEngine;
using UnityEngine.Events;

public class KeyboardPuzzleManager : MonoBehaviour
{
    [Header("5 Сокетов, которые нужно вдавить через Shift")]
    [Tooltip("Перетащите сюда 5 сокетов для слова WORLD (W, O, R, L, D)")]
    public KeycapSocket[] targetSockets;

    [Header("Объект ворнинг-текста")]
    [Tooltip("Перетащите сюда WarningsText из Canvas")]
    public GameObject warningsText;

    [Header("Событие победы")]
    public UnityEvent onPuzzleCompleted;

    private bool isCompleted = false;
    /// <summary>
    /// At -1 the first polled frame logs even a count of zero.
    /// </summary>
    private int lastReportedCount = -1;

    void Start()
    {
        // Автоматический поиск сокетов, если не назначены
        if (targetSockets == null || targetSockets.Length == 0)
        {
            // Uses every KeycapSocket in the scene, unordered, so the win count becomes however
            // many exist.
            targetSockets = FindObjectsByType<KeycapSocket>(FindObjectsSortMode.None);
        }
    }

    void Update()
    {
        if (isCompleted || targetSockets == null || targetSockets.Length == 0) return;

        int lockedCount = 0;
        foreach (var socket in targetSockets)
        {
            // A null entry never counts, so the puzzle cannot complete while the array holds one.
            if (socket != null && socket.isLocked)
            {
                lockedCount++;
            }
        }

        if (lockedCount != lastReportedCount)
        {
            lastReportedCount = lockedCount;
            Debug.Log($"<color=cyan>[Пазл] Вдавлено через Shift и зафиксировано: {lockedCount} из {targetSockets.Length}</color>");
        }

        if (lockedCount >= targetSockets.Length)
        {
            isCompleted = true;
            Debug.Log("<color=green>===================================================\n" +
                      "[УСПЕХ!] Все 5 клавиш продавлены через Shift! Ворнинг выключен, печать РАЗРЕШЕНА!\n" +
                      "===================================================</color>");
            
            // Отключаем ворнинг
            if (warningsText != null)
            {
                warningsText.SetActive(false);
            }

            // Разрешаем печать
            if (TerminalTextManager.Instance != null)
            {
                TerminalTextManager.Instance.SetTypingEnabled(true);
            }

            onPuzzleCompleted?.Invoke();
        }
    }

    [ContextMenu("Принудительно включить печать и убрать ворнинг")]
    public void ForceCompletePuzzle()
    {
        // Same steps as the win branch in Update, without the logging; setting the flag first
        // stops Update from firing the event again.
        if (isCompleted) return;
        isCompleted = true;
        if (warningsText != null) warningsText.SetActive(false);
        if (TerminalTextManager.Instance != null) TerminalTextManager.Instance.SetTypingEnabled(true);
        onPuzzleCompleted?.Invoke();
    }
}
