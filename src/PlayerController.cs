using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// First-person movement through the CharacterController: WASD walks where the body faces, the
/// mouse turns the body and tilts the camera, gravity keeps the player on the ground, and
/// AddBounceImpulse sends the player upward.
/// </summary>
public class PlayerController : MonoBehaviour
{
    [Header("Ссылки (найдутся автоматически)")]
    [SerializeField] private Camera playerCamera;
    [SerializeField] private CharacterController characterController;

    [Header("Ходьба")]
    [Tooltip("Скорость ходьбы в метрах в секунду")]
    [SerializeField] private float moveSpeed = 2f;

    [Header("Обзор мышью")]
    [Tooltip("Градусов поворота на единицу смещения мыши")]
    [SerializeField] private float mouseSensitivity = 0.1f;
    [Tooltip("Предельный наклон камеры вверх и вниз (в градусах)")]
    [SerializeField] private float maxPitch = 85f;

    [Header("Гравитация")]
    [SerializeField] private float gravity = -9.81f;
    [Tooltip("Небольшая скорость вниз, прижимающая стоящего игрока к полу")]
    [SerializeField] private float groundedVerticalSpeed = -2f;

    private float verticalSpeed;
    private float yaw;
    private float pitch;

    private void Start()
    {
        if (characterController == null) characterController = GetComponent<CharacterController>();
        if (playerCamera == null) playerCamera = Camera.main;

        // Стартовый поворот берём из сцены
        yaw = transform.localEulerAngles.y;
        if (playerCamera != null)
        {
            pitch = playerCamera.transform.localEulerAngles.x;
            if (pitch > 180f) pitch -= 360f;
        }
    }

    private void Update()
    {
        Look();

        Vector2 input = ReadMoveInput();
        Vector3 motion = transform.TransformDirection(new Vector3(input.x, 0f, input.y)) * moveSpeed;

        // The speed is held at a small downward value while grounded, so every Move keeps touching
        // the floor and isGrounded stays true; a bounce (positive speed) is left to gravity.
        if (characterController.isGrounded && verticalSpeed < 0f) verticalSpeed = groundedVerticalSpeed;
        else verticalSpeed += gravity * Time.deltaTime;

        motion.y = verticalSpeed;
        characterController.Move(motion * Time.deltaTime);
    }

    /// <summary>
    /// Sends the player upward with the given speed; gravity brings the player down again.
    /// </summary>
    public void AddBounceImpulse(float force)
    {
        verticalSpeed = force;
    }

    private void Look()
    {
        // Смещение мыши: сначала новый Input System, иначе старые оси
        Vector2 delta = Mouse.current != null
            ? Mouse.current.delta.ReadValue()
            : new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));

        yaw += delta.x * mouseSensitivity;
        // Мышь вверх — взгляд вверх, поэтому наклон уменьшается
        pitch = Mathf.Clamp(pitch - delta.y * mouseSensitivity, -maxPitch, maxPitch);

        transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        if (playerCamera != null) playerCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    /// <summary>
    /// Reads the legacy input manager and the Input System, so either backend walks; x is strafe,
    /// y is forward.
    /// </summary>
    private Vector2 ReadMoveInput()
    {
        Keyboard keyboard = Keyboard.current;
        float x = 0f;
        float y = 0f;
        if (Input.GetKey(KeyCode.D) || (keyboard != null && keyboard.dKey.isPressed)) x += 1f;
        if (Input.GetKey(KeyCode.A) || (keyboard != null && keyboard.aKey.isPressed)) x -= 1f;
        if (Input.GetKey(KeyCode.W) || (keyboard != null && keyboard.wKey.isPressed)) y += 1f;
        if (Input.GetKey(KeyCode.S) || (keyboard != null && keyboard.sKey.isPressed)) y -= 1f;

        Vector2 input = new Vector2(x, y);
        // По диагонали не быстрее, чем прямо
        if (x != 0f && y != 0f) input = new Vector2(x * 0.70710677f, y * 0.70710677f);
        return input;
    }
}
