/*
 * Hides a list of keycap bodies at load and, once StartDropping is called, reveals them in random
 * order, each popping from zero to its stored scale before physics drops it. Awake stores each
 * scale for the per-key coroutine, and DropRoutine starts one coroutine per key, so several keys
 * can animate and fall at once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class KeycapDropper : MonoBehaviour
{
    [Header("Список всех падающих клавиш")]
    [SerializeField] private List<Rigidbody> keycaps = new List<Rigidbody>();
    
    [Header("Тайминги")]
    [SerializeField] private float initialDelay = 2.0f;
    [SerializeField] private float minDelayBetweenKeys = 0.05f;
    [SerializeField] private float maxDelayBetweenKeys = 0.2f;
    [SerializeField] private float popDuration = 0.2f;

    private Dictionary<Rigidbody, Vector3> originalScales = new Dictionary<Rigidbody, Vector3>();

    void Awake()
    {
        // Сохраняем оригинальные размеры и скрываем, делаем кинематическими
        foreach (var rb in keycaps)
        {
            if (rb != null)
            {
                originalScales[rb] = rb.transform.localScale;
                rb.transform.localScale = Vector3.zero; // Сжимаем до нуля
                rb.isKinematic = true; // Отключаем физику
                rb.gameObject.SetActive(false); // Скрываем
            }
        }
    }

    public void StartDropping()
    {
        StartCoroutine(DropRoutine());
    }

    private IEnumerator DropRoutine()
    {
        yield return new WaitForSeconds(initialDelay);

        // Перемешиваем список для случайного порядка выпадения
        List<Rigidbody> shuffled = new List<Rigidbody>(keycaps);
        for (int i = 0; i < shuffled.Count; i++)
        {
            Rigidbody temp = shuffled[i];
            // Picks from the not-yet-placed tail i..Count-1 (the int upper bound is exclusive), so
            // every order is equally likely.
            int randomIdx = Random.Range(i, shuffled.Count);
            shuffled[i] = shuffled[randomIdx];
            shuffled[randomIdx] = temp;
        }

        foreach (var rb in shuffled)
        {
            if (rb == null) continue;

            StartCoroutine(SpawnAndDropSingleKey(rb));

            float randomDelay = Random.Range(minDelayBetweenKeys, maxDelayBetweenKeys);
            // The gap counts from the start of each pop, so pops overlap when it is shorter than
            // popDuration.
            yield return new WaitForSeconds(randomDelay);
        }
    }

    private IEnumerator SpawnAndDropSingleKey(Rigidbody rb)
    {
        rb.gameObject.SetActive(true);
        
        Vector3 targetScale = originalScales[rb];
        float elapsed = 0f;

        // Анимация быстрого появления
        while (elapsed < popDuration)
        {
            elapsed += Time.deltaTime;
            // At t = 0.5 the sine gives about 0.71 of full scale, so growth is fast early and
            // eases at the end.
            float t = elapsed / popDuration;
            
            // Easing для "щелчка"
            rb.transform.localScale = Vector3.Lerp(Vector3.zero, targetScale, Mathf.Sin(t * Mathf.PI * 0.5f));
            yield return null;
        }

        // The last step can push t past 1, so the exact scale is set here; a zero popDuration
        // skips the loop entirely.
        rb.transform.localScale = targetScale;

        // Включаем физику и даем толчок
        rb.isKinematic = false;
        Vector3 randomForce = new Vector3(Random.Range(-0.5f, 0.5f), 0f, Random.Range(-0.5f, 0.5f));
        rb.linearVelocity = randomForce;
        rb.angularVelocity = Random.insideUnitSphere * 2f;

        yield return new WaitForSeconds(3.0f);
        // After three seconds of free motion the key is made kinematic again, staying wherever it
        // is.
        rb.isKinematic = true;
    }
}
