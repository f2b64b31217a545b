using UnityEngine;

/// <summary>
/// Невидимый триггер вокруг игровой зоны.
/// Если любой грабаемый объект вылетел за границу — телепортирует его обратно в точку возврата.
/// Настройка: поставить на пустой GameObject в сцене, добавить BoxCollider триггером,
/// растянуть под размер "аквариума". Никаких скриптов на шарики больше не нужно.
/// </summary>
public class BoundaryCatchTrigger : MonoBehaviour
{
    [Header("Точка возврата")]
    [Tooltip("Перетащите сюда пустой объект-точку, куда будут возвращаться вылетевшие предметы")]
    [SerializeField] private Transform returnPoint;

    [Header("Или точные координаты (если returnPoint пустой)")]
    [SerializeField] private Vector3 customReturnPosition = new Vector3(0f, 1f, 0f);
    [SerializeField] private Vector3 customReturnRotation = Vector3.zero;

    [Header("Настройки")]
    [Tooltip("Тег игрока, которого триггер игнорирует")]
    [SerializeField] private string playerTag = "Player";

    /// <summary>
    /// Needs a trigger collider on this object; fires once per collider leaving it.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        // Игнорируем игрока
        if (other.CompareTag(playerTag) || other.GetComponentInParent<CharacterController>() != null)
            return;

        // Ищем Rigidbody на объекте или его родителе
        Rigidbody rb = other.attachedRigidbody;
        // The Rigidbody's transform is moved rather than the collider's, so a child collider
        // exiting brings the whole body back; without a Rigidbody the collider's own object moves.
        Transform objTransform = rb != null ? rb.transform : other.transform;

        // Пропускаем если это тоже часть игрока
        if (objTransform.GetComponentInParent<CharacterController>() != null)
            return;

        // Определяем точку возврата
        Vector3 target = returnPoint != null ? returnPoint.position : customReturnPosition;
        // The Euler fallback reads the inspector angles in degrees.
        Quaternion rotation = returnPoint != null ? returnPoint.rotation : Quaternion.Euler(customReturnRotation);

        // Защита: если объект уже близко к точке возврата — не дёргаем
        if (Vector3.Distance(objTransform.position, target) < 0.2f)
            return;

        Debug.Log($"<color=orange>[Граница] Объект '{objTransform.name}' вылетел за пределы зоны! Возвращаю на базу.</color>");

        // Обнуляем скорость
        if (rb != null)
        {
            // Velocities are cleared before moving so the object does not keep its exit speed and
            // fly out again.
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        // Телепортируем
        objTransform.position = target;
        objTransform.rotation = rotation;

        // Синхронизируем физику
        Physics.SyncTransforms();
    }
}
