/*
 * Lets the player pick up key caps, carry them at a hold point, place them into sockets, or drop
 * and throw them. Each frame Update reads the left mouse button and E from both the legacy Input
 * class and the Input System. With empty hands it casts a centre-screen ray to highlight and pick
 * up a loose key cap or one seated in a socket. With a key cap in hand it picks the socket nearest
 * the view line, places the key cap there on click, or drops it on E. carriedKeycap,
 * currentAimedTarget and currentSocket are the shared state, and LateUpdate poses the arm bones
 * only while something is carried.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerKeycapHolder : MonoBehaviour
{
    [Header("Ссылки (найдутся автоматически)")]
    [SerializeField] private Camera playerCamera;
    [SerializeField] private CharacterController playerBody;

    [Header("Точка удержания над головой")]
    [SerializeField] private Transform holdPoint;

    [Header("Дистанции")]
    [SerializeField] private float pickupDistance = 2f;
    [SerializeField] private LayerMask interactableLayer = ~0;

    [Header("Настройки прицеливания в сокет")]
    [Tooltip("Радиус конуса прицела до сокета (0.05 - 0.1). Чем меньше число, тем точнее надо смотреть прямо на сокет")]
    [SerializeField] private float socketAimRadius = 0.08f;

    [Header("Обычный бросок вперёд (смотрим прямо)")]
    [SerializeField] private float throwForwardForce = 5.5f;
    [SerializeField] private float throwUpwardForce = 1.6f;

    [Header("Сброс под себя (смотрим в пол)")]
    [SerializeField] private float dropDownForwardForce = 0.9f;
    [SerializeField] private float dropDownUpwardForce = 1.0f;
    [SerializeField] private float dropDownSpawnOffset = 0.22f;

    [Header("Кости рук")]
    [SerializeField] private Transform rUpperarm;
    [SerializeField] private Transform rHand;
    [SerializeField] private Transform lUpperarm;
    [SerializeField] private Transform lHand;

    [Header("Подсветка клавиш (Emission)")]
    [ColorUsage(true, true)] [SerializeField] private Color highlightColor = new Color(0.35f, 0.35f, 0.35f);

    [Header("Углы костей")]
    [SerializeField] private Vector3 rUpperarmRot = new Vector3(18.028854f, 239.8801f, 306.28177f);
    [SerializeField] private Vector3 rHandRot = new Vector3(357.675f, 359.969f, 37.99999f);
    [SerializeField] private Vector3 lUpperarmRot = new Vector3(8.182205f, 121.58555f, 64.129196f);
    [SerializeField] private Vector3 lHandRot = new Vector3(357.6754f, 0.031246668f, 321.1887f);

    /// <summary>
    /// Root object of the held key cap, parented to holdPoint; null means empty hands, and that
    /// alone decides which branch of Update runs.
    /// </summary>
    private GameObject carriedKeycap;
    /// <summary>
    /// Object under the centre ray that is currently highlighted; it is only set while hands are
    /// empty.
    /// </summary>
    private GameObject currentAimedTarget;
    /// <summary>
    /// Socket whose hint is shown; it is set only while carrying, and is cleared with its hint
    /// hidden once hands are empty again.
    /// </summary>
    private KeycapSocket currentSocket;
    /// <summary>
    /// Cached sockets, inactive ones included; Update rebuilds the list whenever it is null or
    /// empty.
    /// </summary>
    private KeycapSocket[] allSockets;

    public GameObject CarriedKeycap => carriedKeycap;

    private void Start()
    {
        // Missing references fall back to the main camera and to any CharacterController found in
        // the scene.
        if (playerCamera == null) playerCamera = Camera.main;
        if (playerBody == null) playerBody = Object.FindAnyObjectByType<CharacterController>();
        RefreshSockets();
    }

    /// <summary>
    /// Public so sockets created later can be added, because Update only rebuilds the cache when it
    /// is empty.
    /// </summary>
    public void RefreshSockets()
    {
        allSockets = Object.FindObjectsByType<KeycapSocket>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }

    private void Update()
    {
        if (allSockets == null || allSockets.Length == 0) RefreshSockets();

        // The branch is chosen once per frame, so an E press that picks a key cap up cannot also
        // drop it in the same frame.
        bool lmbPressed = CheckLmbInput();
        bool ePressed = CheckEInput();

        if (carriedKeycap == null)
        {
            // Hides any socket hint still set from carrying, so no socket stays lit with empty
            // hands.
            if (currentSocket != null)
            {
                currentSocket.ShowHint(false);
                currentSocket = null;
            }

            HandleAimRaycast();
            if (ePressed && currentAimedTarget != null) PickupKeycap(currentAimedTarget);
        }
        else
        {
            DetectAimedSocket();

            if (lmbPressed)
            {
                // A click with no socket in aim, or at a socket that can't take it, does nothing; the
                // key cap is only placed, never thrown, by the mouse.
                if (currentSocket != null && currentSocket.CanAccept(carriedKeycap))
                {
                    // After placement both references are cleared, so the next frame goes back to
                    // aiming for pickups.
                    currentSocket.PlaceKeycap(carriedKeycap);
                    currentSocket = null;
                    carriedKeycap = null;
                }
            }
            else if (ePressed)
            {
                DropKeycap();
            }
        }
    }

    /// <summary>
    /// A click counts if either the legacy Input class or the Input System's Mouse reports it;
    /// Mouse.current is null when no mouse device exists.
    /// </summary>
    private bool CheckLmbInput()
    {
        if (Input.GetMouseButtonDown(0)) return true;
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) return true;
        return false;
    }

    /// <summary>
    /// Same dual check for the E key, with Keyboard.current null when no keyboard is present.
    /// </summary>
    private bool CheckEInput()
    {
        if (Input.GetKeyDown(KeyCode.E)) return true;
        if (Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame) return true;
        return false;
    }

    /// <summary>
    /// Runs after animation, so while carrying, the fixed Euler poses overwrite the animated arm
    /// rotations every frame; any unassigned bone is skipped.
    /// </summary>
    private void LateUpdate()
    {
        if (carriedKeycap != null)
        {
            if (rUpperarm != null) rUpperarm.localRotation = Quaternion.Euler(rUpperarmRot);
            if (rHand != null) rHand.localRotation = Quaternion.Euler(rHandRot);
            if (lUpperarm != null) lUpperarm.localRotation = Quaternion.Euler(lUpperarmRot);
            if (lHand != null) lHand.localRotation = Quaternion.Euler(lHandRot);
        }
    }

    /// <summary>
    /// Projects each socket onto the camera's forward line and keeps the one nearest that line. dot
    /// is the distance along the view to the socket's projection. Sockets behind the camera, closer
    /// than 0.05, or beyond their own activationDistance are skipped.
    /// </summary>
    private void DetectAimedSocket()
    {
        if (playerCamera == null) return;

        KeycapSocket targetSocket = null;
        float bestResult = socketAimRadius;

        Vector3 rayOrigin = playerCamera.transform.position;
        Vector3 rayDirection = playerCamera.transform.forward;

        for (int i = 0; i < allSockets.Length; i++)
        {
            KeycapSocket socket = allSockets[i];
            // Null entries from destroyed sockets and locked sockets are never targeted.
            if (socket == null || socket.isLocked) continue;

            Vector3 socketPos = socket.transform.position;
            // Example: a socket 2 units ahead and 0.05 to the side gives dot 2 and dist 0.05,
            // which passes the default radius of 0.08.
            float dot = Vector3.Dot(socketPos - rayOrigin, rayDirection);
            if (dot <= 0.05f || dot > socket.activationDistance) continue;

            Vector3 closestPointOnLine = rayOrigin + rayDirection * dot;
            float dist = Vector3.Distance(closestPointOnLine, socketPos);

            // Because bestResult starts at socketAimRadius, only sockets inside that radius can
            // win; on equal distances the later socket in the array wins because of <=.
            if (dist <= bestResult)
            {
                bestResult = dist;
                targetSocket = socket;
            }
        }

        // Hints are toggled only when the target changes, and the old socket is hidden before the
        // new one is shown.
        if (targetSocket != currentSocket)
        {
            if (currentSocket != null) currentSocket.ShowHint(false);
            currentSocket = targetSocket;
            if (currentSocket != null) currentSocket.ShowHint(true);
        }
    }

    /// <summary>
    /// Returns false when the body is airborne. Otherwise it tests the body's position against each
    /// enabled collider's world bounds. If no box matches, a 0.12 ray cast down from 0.04 above
    /// that position, reaching 0.08 below it, checks whether the first hit belongs to the target's
    /// hierarchy.
    /// </summary>
    private bool IsPlayerStandingOn(GameObject target)
    {
        if (target == null || playerBody == null) return false;

        if (!playerBody.isGrounded) return false;

        Vector3 p = playerBody.transform.position;

        Collider[] targetColliders = target.GetComponentsInChildren<Collider>();
        foreach (var col in targetColliders)
        {
            if (col == null || !col.enabled) continue;
            
            Bounds b = col.bounds;
            float padding = 0.02f;
            bool insideX = p.x >= b.min.x - padding && p.x <= b.max.x + padding;
            bool insideZ = p.z >= b.min.z - padding && p.z <= b.max.z + padding;
            // X and Z are padded by 0.02, while Y runs from 0.02 below the bounds centre to 0.25
            // above the top; with centre 0.5 and top 1.0, heights from 0.48 to 1.25 count.
            bool insideY = p.y >= b.center.y - 0.02f && p.y <= b.max.y + 0.25f;

            if (insideX && insideZ && insideY)
            {
                return true;
            }
        }

        // This ray has no layer mask, so the first collider of any layer decides the result.
        if (Physics.Raycast(p + Vector3.up * 0.04f, Vector3.down, out RaycastHit hit, 0.12f))
        {
            if (hit.transform.IsChildOf(target.transform) || hit.transform == target.transform)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A hit is kept as the target only if it isn't in a locked socket and the player isn't
    /// standing on it or its socket. It must also either sit inside a socket that holds a key cap
    /// or have a Rigidbody among its parents. Every other outcome unhighlights and clears the
    /// target.
    /// </summary>
    private void HandleAimRaycast()
    {
        if (playerCamera == null) return;

        Ray ray = playerCamera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
        if (Physics.Raycast(ray, out RaycastHit hit, pickupDistance, interactableLayer))
        {
            GameObject potentialTarget = hit.collider.gameObject;

            KeycapSocket socketScript = hit.collider.GetComponentInParent<KeycapSocket>();
            if (socketScript != null && socketScript.isLocked)
            {
                SetHighlight(currentAimedTarget, false);
                currentAimedTarget = null;
                return;
            }

            // Checks the whole socket as well, so a seated key cap can't be pulled from under the
            // player's feet.
            if (IsPlayerStandingOn(potentialTarget) || (socketScript != null && IsPlayerStandingOn(socketScript.gameObject)))
            {
                SetHighlight(currentAimedTarget, false);
                currentAimedTarget = null;
                return;
            }

            bool hasKeycapInSocket = (socketScript != null && socketScript.currentPlacedKeycap != null);
            bool isPhysicsKeycap = hit.collider.GetComponentInParent<Rigidbody>() != null;

            if (hasKeycapInSocket || isPhysicsKeycap)
            {
                // The highlight is swapped only when the target changes, which avoids rewriting
                // materials every frame.
                if (potentialTarget != currentAimedTarget)
                {
                    SetHighlight(currentAimedTarget, false);
                    currentAimedTarget = potentialTarget;
                    SetHighlight(currentAimedTarget, true);
                }
                return;
            }
        }

        SetHighlight(currentAimedTarget, false);
        currentAimedTarget = null;
    }

    /// <summary>
    /// For a hit inside a socket that holds a key cap, the seated key cap is highlighted rather
    /// than the hit collider. The socket's hint renderer and any renderer carrying a KeycapSocket
    /// are skipped.
    /// </summary>
    private void SetHighlight(GameObject target, bool enabled)
    {
        if (target == null) return;

        KeycapSocket socketScript = target.GetComponentInParent<KeycapSocket>();
        Transform keyRoot = target.transform;
        if (socketScript != null && socketScript.currentPlacedKeycap != null)
        {
            keyRoot = socketScript.currentPlacedKeycap.transform;
        }

        var renderers = keyRoot.GetComponentsInChildren<MeshRenderer>();
        foreach (var r in renderers)
        {
            if (socketScript != null && r == socketScript.hintRenderer) continue;
            if (r.GetComponent<KeycapSocket>() != null) continue;

            // Renderer.materials hands out per-renderer material instances, so the emission change
            // reaches only this key cap and not every object sharing the material.
            foreach (var mat in r.materials)
            {
                if (enabled)
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmissionColor", highlightColor);
                }
                else
                {
                    // Turning off first sets the colour to black, then drops the keyword.
                    mat.SetColor("_EmissionColor", Color.black);
                    mat.DisableKeyword("_EMISSION");
                }
            }
        }
    }

    /// <summary>
    /// Resolves what to carry. A key cap seated in a socket is taken through ReleaseKeycap;
    /// otherwise the Rigidbody owner or the hit object itself is used. The chosen root then becomes
    /// a kinematic body with collisions off, uses a BoxCollider instead of its mesh colliders, and
    /// snaps to holdPoint with zero local offset and rotation.
    /// </summary>
    private void PickupKeycap(GameObject keyObj)
    {
        SetHighlight(currentAimedTarget, false);

        if (IsPlayerStandingOn(keyObj)) return;

        Transform keycapRoot = null;
        KeycapSocket socketScript = keyObj.GetComponentInParent<KeycapSocket>();
        if (socketScript != null && socketScript.currentPlacedKeycap != null)
        {
            if (IsPlayerStandingOn(socketScript.gameObject)) return;
            keycapRoot = socketScript.ReleaseKeycap();
        }
        else
        {
            var rb = keyObj.GetComponentInParent<Rigidbody>();
            keycapRoot = (rb != null) ? rb.transform : keyObj.transform;
        }

        // A null root leaves the hands empty.
        if (keycapRoot == null) return;

        carriedKeycap = keycapRoot.gameObject;

        // Objects without a body get a light one, so they can later be dropped or thrown with
        // physics.
        var rigidbody = keycapRoot.GetComponent<Rigidbody>();
        if (rigidbody == null)
        {
            rigidbody = keycapRoot.gameObject.AddComponent<Rigidbody>();
            rigidbody.mass = 0.15f;
            rigidbody.linearDamping = 2f;
            rigidbody.angularDamping = 5f;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.Continuous;
        }

        // Kinematic with detectCollisions off, so the held key cap just follows holdPoint without
        // pushing or being pushed.
        rigidbody.isKinematic = true;
        rigidbody.detectCollisions = false; 

        // From here on the key cap collides only through a BoxCollider. If none exists, one is
        // added on the mesh object and sized to the mesh's local bounds.
        var meshColliders = keycapRoot.GetComponentsInChildren<MeshCollider>(true);
        foreach (var mc in meshColliders) mc.enabled = false;

        var meshFilter = keycapRoot.GetComponentInChildren<MeshFilter>();
        GameObject visObj = (meshFilter != null) ? meshFilter.gameObject : keycapRoot.gameObject;

        var bc = keycapRoot.GetComponentInChildren<BoxCollider>(true);
        if (bc == null)
        {
            bc = visObj.AddComponent<BoxCollider>();
            if (meshFilter != null && meshFilter.sharedMesh != null)
            {
                bc.center = meshFilter.sharedMesh.bounds.center;
                bc.size = meshFilter.sharedMesh.bounds.size;
            }
        }
        
        bc.enabled = true;
        bc.isTrigger = false; 

        keycapRoot.SetParent(holdPoint);
        keycapRoot.localPosition = Vector3.zero;
        keycapRoot.localRotation = Quaternion.identity;
        
        currentAimedTarget = null; 
    }

    /// <summary>
    /// Unparents the key cap and launches it from the camera. downView is the clamped downward part
    /// of the view direction. Above 0.25 the key cap is set a short flat distance ahead and 0.08
    /// below the camera and tossed softly; otherwise it is thrown along the full view from 0.35
    /// ahead.
    /// </summary>
    private void DropKeycap()
    {
        if (carriedKeycap == null) return;

        if (currentSocket != null)
        {
            currentSocket.ShowHint(false);
            currentSocket = null;
        }

        var rb = carriedKeycap.GetComponentInParent<Rigidbody>();
        Transform keycapRoot = rb != null ? rb.transform : carriedKeycap.transform;
        
        keycapRoot.SetParent(null);

        Vector3 lookForward = playerCamera != null ? playerCamera.transform.forward : transform.forward;
        Vector3 cameraPos = playerCamera != null ? playerCamera.transform.position : transform.position;

        Vector3 lookFlat = new Vector3(lookForward.x, 0f, lookForward.z).normalized;
        // Looking straight up or down leaves no horizontal part, so the body's forward, or world
        // forward, is used instead.
        if (lookFlat.sqrMagnitude < 0.01f)
            lookFlat = playerBody != null ? playerBody.transform.forward : Vector3.forward;

        float downView = Mathf.Clamp01(-lookForward.y);

        if (downView > 0.25f)
        {
            // Example with defaults: downView 0.55 gives t 0.5, so forward force is midway between
            // 1.925 and 0.9 (about 1.41), upward force about 1.14, and spawn offset 0.285; at 0.85
            // or more, t is 1 and the pure drop settings apply.
            float t = Mathf.InverseLerp(0.25f, 0.85f, downView);
            float forwardForce = Mathf.Lerp(throwForwardForce * 0.35f, dropDownForwardForce, t);
            float upwardForce = Mathf.Lerp(throwUpwardForce * 0.8f, dropDownUpwardForce, t);
            float spawnOffset = Mathf.Lerp(0.35f, dropDownSpawnOffset, t);

            keycapRoot.position = cameraPos + lookFlat * spawnOffset + Vector3.down * 0.08f;

            if (rb != null)
            {
                rb.isKinematic = false;
                rb.detectCollisions = true;
                // Limits how fast an overlapping key cap is pushed out once collisions are back
                // on.
                rb.maxDepenetrationVelocity = 1f;
                rb.linearVelocity = lookFlat * forwardForce + Vector3.up * upwardForce;
                // Only the downward drop adds a random spin of up to 0.8 radians per second.
                rb.angularVelocity = Random.insideUnitSphere * 0.8f;
            }
        }
        else
        {
            keycapRoot.position = cameraPos + lookForward * 0.35f;

            if (rb != null)
            {
                rb.isKinematic = false;
                rb.detectCollisions = true;
                rb.maxDepenetrationVelocity = 1f;
                rb.linearVelocity = lookForward * throwForwardForce + Vector3.up * throwUpwardForce;
            }
        }

        // For 0.35 seconds each collider ignores the player body, which it starts right next to.
        if (playerBody != null)
        {
            var colliders = keycapRoot.GetComponentsInChildren<Collider>();
            foreach (var col in colliders)
                StartCoroutine(TemporarilyIgnoreCollision(col, playerBody, 0.35f));
        }

        carriedKeycap = null;
    }
    
    /// <summary>
    /// Re-enables the pair only if both still exist after the wait, since either may be destroyed
    /// meanwhile.
    /// </summary>
    private System.Collections.IEnumerator TemporarilyIgnoreCollision(Collider col, CharacterController player, float duration)
    {
        if (col == null || player == null) yield break;
        Physics.IgnoreCollision(col, player, true);
        yield return new WaitForSeconds(duration);
        if (col != null && player != null) Physics.IgnoreCollision(col, player, false);
    }

    /// <summary>
    /// Swaps the held key cap for newKeycap and does nothing when hands are empty or newKeycap is
    /// null. The old one is unparented and set at the given pose as a motionless, non-kinematic
    /// body with its box collider on and a mesh collider off. The new one gets the same held setup
    /// as in PickupKeycap. Physics.SyncTransforms pushes the moves to the physics engine at once,
    /// so queries see the new collider positions.
    /// </summary>
    public void ForceSwapCarriedKeycap(GameObject newKeycap, Vector3 oldKeycapNewPos, Quaternion oldKeycapNewRot)
    {
        if (carriedKeycap == null || newKeycap == null) return;

        Transform oldKeyTransform = carriedKeycap.transform;
        oldKeyTransform.SetParent(null);
        oldKeyTransform.position = oldKeycapNewPos;
        oldKeyTransform.rotation = oldKeycapNewRot;

        Rigidbody oldRb = oldKeyTransform.GetComponent<Rigidbody>();
        if (oldRb != null)
        {
            oldRb.isKinematic = false;
            oldRb.detectCollisions = true;
            oldRb.linearVelocity = Vector3.zero;
            oldRb.angularVelocity = Vector3.zero;
        }

        var oldBc = oldKeyTransform.GetComponentInChildren<BoxCollider>(true);
        if (oldBc != null) oldBc.enabled = true;

        var oldMc = oldKeyTransform.GetComponentInChildren<MeshCollider>(true);
        if (oldMc != null) oldMc.enabled = false;

        var rb = newKeycap.GetComponentInParent<Rigidbody>();
        Transform keycapRoot = (rb != null) ? rb.transform : newKeycap.transform;
        if (rb == null)
        {
            // У вставленной клавиши нет тела: даём то же, что в PickupKeycap, чтобы её можно было
            // бросить или уронить
            rb = keycapRoot.gameObject.AddComponent<Rigidbody>();
            rb.mass = 0.15f;
            rb.linearDamping = 2f;
            rb.angularDamping = 5f;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
        }

        if (rb != null)
        {
            rb.isKinematic = true;
            rb.detectCollisions = false;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }

        var bc = keycapRoot.GetComponentInChildren<BoxCollider>(true);
        if (bc == null) 
        {
            bc = keycapRoot.gameObject.AddComponent<BoxCollider>();
        }
        
        bc.enabled = true;
        bc.isTrigger = false;

        var newMc = keycapRoot.GetComponentInChildren<MeshCollider>(true);
        if (newMc != null) newMc.enabled = false;

        keycapRoot.SetParent(holdPoint);
        keycapRoot.localPosition = Vector3.zero;
        keycapRoot.localRotation = Quaternion.identity;

        carriedKeycap = keycapRoot.gameObject;

        Physics.SyncTransforms();
    }
}
