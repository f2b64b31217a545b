/*
 * Carries two inspector-set values for a keycap: an ejected flag and its letter.
 */
using UnityEngine;

public class KeycapItem : MonoBehaviour
{
    [Header("Статус вылета")]
    [Tooltip("Если стоит галочка — клавиша уже вылетала с клавиатуры")]
    public bool isEjected = false;

    [Header("Буква этой клавиши")]
    [Tooltip("Например: W, O, R, L, D")]
    public string keySymbol = "W";
}
