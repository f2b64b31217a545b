/*
 * Holds one keycap in a floor socket and decides whether it carries the right letter when the
 * player presses it. Keys arrive through PlaceKeycap or SwapPlacedKeycap and leave through
 * ReleaseKeycap. While a key sits unlocked, Update tracks Shift held by a player standing on it,
 * sinks the key, and at full depth calls ProcessKeyResult. A match sets isLocked and raises the
 * instance and static events. A miss starts EjectWrongSequenceRoutine, which clears neighbouring
 * sockets, launches their keys as rigidbodies, and later launches this socket's key and frees the
 * socket.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;

public class KeycapSocket : MonoBehaviour
{
    [Header("Главный статус гнезда")]
    [Tooltip("Если стоит галочка — гнездо занято!")]
    public bool isOccupied = true;

    [Header("Дистанция до сокета")]
    public float activationDistance = 3f;

    [Header("Какую букву ждет этот сокет")]
    [Tooltip("Например: W (сокет примет только эту букву как верную)")]
    public string expectedLetter = "W";

    [Header("Координаты вставки клавиши")]
    public Vector3 snappedLocalPosition = Vector3.zero;
    public Vector3 snappedLocalRotation = Vector3.zero;

    [Header("Клавиша, которая ДОЛЖНА стоять на этом месте")]
    [Tooltip("Перетащите сюда правильную клавишу")]
    public GameObject[] correctKeycapsForThisSocket;

    [Header("Соседние клавиши ЭТОГО гнезда (обычные GameObject!)")]
    [Tooltip("Перетащите сюда 2 обычных объекта соседних кнопок клавиатуры")]
    public GameObject[] neighborKeysToEject;

    [Header("Вдавливание клавиши (Shift)")]
    [SerializeField] private Vector3 pressedOffset = new Vector3(0f, -0.0035f, 0f);

    [Header("Тайминги")]
    [SerializeField] private float initialDelay = 0.6f;
    [SerializeField] private float pressDuration = 0.9f;
    /// <summary>
    /// MoveTowards speed in local units per second; the default 0.0035 offset returns in about 0.06
    /// s.
    /// </summary>
    [SerializeField] private float springReturnSpeed = 0.06f;
    /// <summary>
    /// Waited after the neighbours are launched, which itself follows a fixed 0.1 s pause.
    /// </summary>
    [SerializeField] private float delayBeforeSelfEject = 2f;

    [Header("Настройки вылета клавиш")]
    [SerializeField] private float ejectUpForceMin = 1.2f;
    [SerializeField] private float ejectUpForceMax = 1.7f;
    [SerializeField] private float ejectHorizForce = 0.25f;
    [SerializeField] private float ejectTorque = 4f;

    [Header("Сила подкидывания игрока")]
    [SerializeField] private float bounceForce = 4.5f;
    /// <summary>
    /// Applied once at the start of the wrong-key sequence if the player is on the key.
    /// </summary>
    [SerializeField] private float wrongKeyPlayerBounce = 1.2f;

    [Header("Визуальный шарик-подсказка")]
    public Renderer hintRenderer;

    [Header("Звук клика при фиксации")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip keyClickSound;

    [Header("События")]
    public UnityEvent onCorrectKeyLocked;
    public UnityEvent onWrongKeyEjected;

    /// <summary>
    /// While true, Update does nothing and ReleaseKeycap returns null; a neighbouring socket's
    /// wrong-key sequence can reset it.
    /// </summary>
    [HideInInspector] public bool isLocked = false;
    [HideInInspector] public GameObject currentPlacedKeycap;

    /// <summary>
    /// Static, so one set is shared by every socket.
    /// </summary>
    public static readonly HashSet<GameObject> AlreadyEjectedKeys = new HashSet<GameObject>();
    /// <summary>
    /// Raised by whichever socket locks, so listeners need no reference to each socket.
    /// </summary>
    public static event System.Action OnAnyKeyLocked;

    /// <summary>
    /// Seconds Shift has been held while on the key; reset whenever either condition lapses.
    /// </summary>
    private float shiftHoldTimer = 0f;
    private CharacterController playerController;
    private PlayerController customPlayerController;

    /// <summary>
    /// Smoothed press depth from 0 to 1; read on release to size the bounce.
    /// </summary>
    private float currentDepressRatio = 0f;
    /// <summary>
    /// True for the whole ejection coroutine, blocking Update and ReleaseKeycap.
    /// </summary>
    private bool isEjectingSequence = false;

    private void Awake()
    {
        if (hintRenderer == null) hintRenderer = GetComponent<Renderer>();
        if (hintRenderer == null) hintRenderer = GetComponentInChildren<Renderer>();
        if (audioSource == null) audioSource = GetComponent<AudioSource>();
        ForceHideHint();
    }

    private void Start()
    {
        // The first CharacterController found is treated as the player; if none exists, standing
        // checks return false and no player is moved or bounced.
        playerController = FindAnyObjectByType<CharacterController>();
        if (playerController != null) customPlayerController = playerController.GetComponent<PlayerController>();
    }

    private void Update()
    {
        // Press logic runs only for an unlocked socket that holds a key and is not ejecting.
        if (isLocked || isEjectingSequence || currentPlacedKeycap == null) return;

        bool playerIsOnKey = IsPlayerStandingOnKeycap();
        bool isShiftPressed = CheckShiftInput();

        if (playerIsOnKey && isShiftPressed)
        {
            shiftHoldTimer += Time.deltaTime;

            if (shiftHoldTimer < initialDelay)
            {
                // During the initial delay the key is held at its rest pose.
                currentPlacedKeycap.transform.localPosition = snappedLocalPosition;
                currentDepressRatio = 0f;
            }
            else if (shiftHoldTimer < (initialDelay + pressDuration))
            {
                // E.g. timer 1.05 with defaults gives (1.05 − 0.6) / 0.9 = 0.5;
                // SmoothStep(0,1,0.5) is 0.5, so the key sits at half the offset.
                float progress = (shiftHoldTimer - initialDelay) / pressDuration;
                float smoothProgress = Mathf.SmoothStep(0f, 1f, progress);
                currentDepressRatio = smoothProgress;

                Vector3 targetPosition = snappedLocalPosition + pressedOffset;
                Vector3 desiredPos = Vector3.Lerp(snappedLocalPosition, targetPosition, smoothProgress);
                // The key is a child of this socket after placement, so this socket's
                // TransformDirection turns the local step into a world move, and the player sinks
                // by the same amount as the key.
                Vector3 deltaLocal = desiredPos - currentPlacedKeycap.transform.localPosition;

                if (playerController != null)
                    playerController.Move(transform.TransformDirection(deltaLocal));

                currentPlacedKeycap.transform.localPosition = desiredPos;
                // Pushes the moved collider into physics at once, so the standing check's raycast
                // sees the new height.
                Physics.SyncTransforms();
            }
            else
            {
                currentPlacedKeycap.transform.localPosition = snappedLocalPosition + pressedOffset;
                currentDepressRatio = 1f;
                Physics.SyncTransforms();

                PlayClickAudio();
                // Either branch of ProcessKeyResult makes Update return early from the next frame,
                // so the click and the judgement happen once per full press.
                ProcessKeyResult();
            }
        }
        else
        {
            // Releasing after more than 15% depth while still on the key bounces the player; the
            // ratio is read here before the reset below clears it.
            if (currentDepressRatio > 0.15f && playerIsOnKey)
            {
                if (customPlayerController != null)
                    customPlayerController.AddBounceImpulse(bounceForce * currentDepressRatio);
            }

            shiftHoldTimer = 0f;
            currentDepressRatio = 0f;

            if (currentPlacedKeycap.transform.localPosition != snappedLocalPosition)
            {
                // Springs back gradually instead of snapping; SyncTransforms keeps the collider in
                // step each frame.
                currentPlacedKeycap.transform.localPosition = Vector3.MoveTowards(currentPlacedKeycap.transform.localPosition, snappedLocalPosition, springReturnSpeed * Time.deltaTime);
                Physics.SyncTransforms();
            }
        }
    }

    private void PlayClickAudio()
    {
        if (keyClickSound == null) return;
        if (audioSource != null)
        {
            // Pitch is varied by up to 4% each click and stays set on the source afterwards.
            audioSource.pitch = Random.Range(0.96f, 1.04f);
            audioSource.PlayOneShot(keyClickSound);
        }
        else
        {
            // Without a source the clip plays from a temporary object at the socket's position.
            AudioSource.PlayClipAtPoint(keyClickSound, transform.position);
        }
    }

    /// <summary>
    /// The placed key's symbol comes from a KeycapItem on the key, its children (inactive ones
    /// included) or its parents, in that order; with no item or an empty symbol the trimmed object
    /// name is used.
    /// </summary>
    private void ProcessKeyResult()
    {
        bool isCorrect = false;

        // ПОИСК КОМПОНЕНТА БУКВЫ В КЛАВИШЕ
        KeycapItem itemComp = currentPlacedKeycap.GetComponent<KeycapItem>();
        if (itemComp == null) itemComp = currentPlacedKeycap.GetComponentInChildren<KeycapItem>(true);
        if (itemComp == null) itemComp = currentPlacedKeycap.GetComponentInParent<KeycapItem>();

        string placedSymbol = (itemComp != null && !string.IsNullOrEmpty(itemComp.keySymbol))
            ? itemComp.keySymbol.Trim()
            : currentPlacedKeycap.name.Trim();

        // 1. Сверка с Инспектором
        if (correctKeycapsForThisSocket != null && correctKeycapsForThisSocket.Length > 0)
        {
            for (int i = 0; i < correctKeycapsForThisSocket.Length; i++)
            {
                GameObject cr = correctKeycapsForThisSocket[i];
                if (cr == null) continue;

                // Comparing hierarchies both ways lets the inspector entry be the key's root or
                // any part of it.
                if (currentPlacedKeycap == cr || currentPlacedKeycap.transform.IsChildOf(cr.transform) || cr.transform.IsChildOf(currentPlacedKeycap.transform))
                {
                    isCorrect = true;
                    break;
                }

                // "(Clone)" is stripped so spawned copies match their prefab names; the names must
                // then be equal, so a name that only contains the other is no match.
                string pName = currentPlacedKeycap.name.Replace("(Clone)", "").Trim().ToLower();
                string cName = cr.name.Replace("(Clone)", "").Trim().ToLower();

                if (pName == cName)
                {
                    isCorrect = true;
                    break;
                }

                // Сравнение по буквам KeycapItem
                KeycapItem crItem = cr.GetComponent<KeycapItem>();
                if (crItem == null) crItem = cr.GetComponentInChildren<KeycapItem>(true);
                if (crItem == null) crItem = cr.GetComponentInParent<KeycapItem>();

                // E.g. a keySymbol of "w " matches a placed symbol "W" after trimming, since case
                // is ignored.
                if (crItem != null && !string.IsNullOrEmpty(crItem.keySymbol) && string.Equals(crItem.keySymbol.Trim(), placedSymbol, System.StringComparison.OrdinalIgnoreCase))
                {
                    isCorrect = true;
                    break;
                }
            }
        }

        // 2. Классический Expected Letter фолбэк
        if (!isCorrect && !string.IsNullOrEmpty(expectedLetter) && string.Equals(placedSymbol, expectedLetter.Trim(), System.StringComparison.OrdinalIgnoreCase))
        {
            isCorrect = true;
        }

        if (isCorrect)
        {
            Debug.Log($"<color=green>[ВЕРНО!] Буква '{placedSymbol}' верна! Зафиксирована в гнезде {name}.</color>");
            // Locking stops Update and makes ReleaseKeycap refuse, so the key stays fixed.
            isLocked = true;
            onCorrectKeyLocked?.Invoke();
            OnAnyKeyLocked?.Invoke();
            Physics.SyncTransforms();
        }
        else
        {
            Debug.Log($"<color=red>[ОШИБКА!] Буква '{placedSymbol}' НЕ подходит для гнезда {name}! Вылет соседей и клавиши.</color>");
            onWrongKeyEjected?.Invoke();
            // The coroutine sets isEjectingSequence before its first yield, so Update is blocked
            // from the next frame.
            StartCoroutine(EjectWrongSequenceRoutine());
        }
    }

    /// <summary>
    /// With defaults the neighbours fly 0.1 s after the miss and this socket's key about 2.1 s
    /// after it.
    /// </summary>
    private IEnumerator EjectWrongSequenceRoutine()
    {
        isEjectingSequence = true;

        if (customPlayerController != null && IsPlayerStandingOnKeycap())
        {
            customPlayerController.AddBounceImpulse(wrongKeyPlayerBounce);
        }

        yield return new WaitForSeconds(0.1f);

        // 1. Сначала выбрасываем соседние клавиши, чтобы освободить их намагниченные гнезда
        if (neighborKeysToEject != null)
        {
            for (int i = 0; i < neighborKeysToEject.Length; i++)
            {
                GameObject nr = neighborKeysToEject[i];
                if (nr == null) continue;

                KeycapSocket nSock = nr.GetComponentInParent<KeycapSocket>();

                // Резервный поиск сокета соседа по координатам мира
                if (nSock == null)
                {
                    // Searches every socket, inactive ones included, except this one; the first
                    // within 0.12 world units of the neighbour is taken.
                    KeycapSocket[] allS = FindObjectsByType<KeycapSocket>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                    foreach (var ts in allS)
                    {
                        if (ts != null && ts != this && Vector3.Distance(ts.transform.position, nr.transform.position) < 0.12f)
                        {
                            nSock = ts;
                            break;
                        }
                    }
                }

                if (nSock != null)
                {
                    // Clearing currentPlacedKeycap stops that socket's Update and lets it accept a
                    // key again.
                    nSock.isOccupied = false;
                    nSock.currentPlacedKeycap = null;
                    nSock.isLocked = false;
                }

                KeycapItem nItem = nr.GetComponent<KeycapItem>();
                if (nItem == null) nItem = nr.GetComponentInChildren<KeycapItem>(true);
                if (nItem == null) nItem = nr.GetComponentInParent<KeycapItem>();

                // A neighbour already marked ejected is not launched again, though its socket was
                // still cleared above.
                if (nItem != null && nItem.isEjected) continue;
                if (nItem == null)
                {
                    // A neighbour without a KeycapItem gets one, with its object name as the
                    // symbol.
                    nItem = nr.AddComponent<KeycapItem>();
                    nItem.keySymbol = nr.name;
                }
                nItem.isEjected = true;

                LaunchPhysicalKey(nr);
            }
        }

        // Задержка перед вылетом самой неверной клавиши
        yield return new WaitForSeconds(delayBeforeSelfEject);

        // 2. Выбрасываем саму неправильную клавишу
        if (currentPlacedKeycap != null)
        {
            // Another socket's ejection can clear currentPlacedKeycap during the wait; then
            // nothing is launched, but the flag below is still reset.
            GameObject toEj = currentPlacedKeycap;
            KeycapItem toItem = toEj.GetComponent<KeycapItem>();
            if (toItem == null) toItem = toEj.GetComponentInChildren<KeycapItem>(true);
            if (toItem == null) toItem = toEj.GetComponentInParent<KeycapItem>();

            if (toItem != null) toItem.isEjected = true;

            currentPlacedKeycap = null;
            isOccupied = false;
            isLocked = false;
            shiftHoldTimer = 0f;
            currentDepressRatio = 0f;

            LaunchPhysicalKey(toEj);
        }

        isEjectingSequence = false;
    }

    /// <summary>
    /// Detaches the key while keeping its world pose, raises it 0.012 units, gives it a light
    /// non-kinematic Rigidbody, swaps its mesh colliders for a box collider and sets a random
    /// upward velocity and spin.
    /// </summary>
    private void LaunchPhysicalKey(GameObject obj)
    {
        if (obj == null) return;
        obj.isStatic = false;

        Vector3 safeWorldPos = obj.transform.position;
        Quaternion safeWorldRot = obj.transform.rotation;

        obj.transform.SetParent(null, true);
        obj.transform.position = safeWorldPos + Vector3.up * 0.012f;
        obj.transform.rotation = safeWorldRot;

        Rigidbody rb = obj.GetComponent<Rigidbody>();
        if (rb == null) rb = obj.AddComponent<Rigidbody>();
        rb.isKinematic = false;
        rb.useGravity = true;
        rb.mass = 0.15f;
        rb.linearDamping = 1.2f;
        rb.angularDamping = 2.5f;
        rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

        MeshCollider[] meshCols = obj.GetComponentsInChildren<MeshCollider>(true);
        // Unity does not allow a non-convex MeshCollider on a non-kinematic Rigidbody, so mesh
        // colliders are turned off and a box collider is used for flight.
        foreach(var mc in meshCols) mc.enabled = false;

        MeshFilter mf = obj.GetComponentInChildren<MeshFilter>();
        GameObject geo = (mf != null) ? mf.gameObject : obj;
        // An existing box collider is reused; otherwise one is added on the mesh object and sized
        // from the mesh's local bounds.
        BoxCollider boxCol = obj.GetComponentInChildren<BoxCollider>(true);
        if (boxCol == null)
        {
            boxCol = geo.AddComponent<BoxCollider>();
            if (mf != null && mf.sharedMesh != null)
            {
                boxCol.center = mf.sharedMesh.bounds.center;
                boxCol.size = mf.sharedMesh.bounds.size;
            }
        }
        boxCol.enabled = true;
        boxCol.isTrigger = false;

        if (playerController != null)
        {
            // The launched box and the player's controller ignore each other for 0.35 s, then
            // collide again.
            StartCoroutine(RestorePlayerCollisionRoutine(boxCol, playerController, 0.35f));
        }

        Physics.SyncTransforms();

        // If both random components are zero, normalized returns a zero vector and the launch is
        // purely vertical.
        Vector3 horizDir = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)).normalized;
        float upForce = Random.Range(ejectUpForceMin, ejectUpForceMax);
        // With defaults the horizontal speed lies between 0.1 and 0.25.
        float horizSpeed = Random.Range(0.1f, ejectHorizForce);

        rb.linearVelocity = Vector3.up * upForce + horizDir * horizSpeed;
        rb.angularVelocity = Random.insideUnitSphere * ejectTorque;
    }

    private IEnumerator RestorePlayerCollisionRoutine(Collider objCol, CharacterController player, float delay)
    {
        if (objCol == null || player == null) yield break;
        Physics.IgnoreCollision(objCol, player, true);
        yield return new WaitForSeconds(delay);
        // Either object may have been destroyed during the wait, which Unity's null check catches.
        if (objCol != null && player != null)
        {
            Physics.IgnoreCollision(objCol, player, false);
        }
    }

    /// <summary>
    /// Drops the current key at the given world pose with no velocity, and puts the new key at the
    /// old key's current local position, not the snapped pose. isLocked and the press timer are
    /// left as they were.
    /// </summary>
    public void SwapPlacedKeycap(GameObject newKeycap, Vector3 oldKeyWorldPos, Quaternion oldKeyWorldRot)
    {
        if (currentPlacedKeycap == null || newKeycap == null) return;

        GameObject old = currentPlacedKeycap;
        Vector3 cachedLocalPos = old.transform.localPosition;

        old.transform.SetParent(null, true);
        old.transform.position = oldKeyWorldPos;
        old.transform.rotation = oldKeyWorldRot;

        Rigidbody oldRb = old.GetComponent<Rigidbody>();
        if (oldRb == null) oldRb = old.AddComponent<Rigidbody>();
        oldRb.isKinematic = false;
        oldRb.useGravity = true;
        oldRb.linearVelocity = Vector3.zero;
        oldRb.angularVelocity = Vector3.zero;

        BoxCollider oldCol = old.GetComponentInChildren<BoxCollider>(true);
        if (oldCol != null) oldCol.enabled = true;
        MeshCollider oldMeshCol = old.GetComponentInChildren<MeshCollider>(true);
        if (oldMeshCol != null) oldMeshCol.enabled = false;

        // Старая клавиша считается развинченной и подвижной
        KeycapItem oldItem = old.GetComponentInChildren<KeycapItem>(true);
        if (oldItem == null) oldItem = old.GetComponentInParent<KeycapItem>();
        if (oldItem != null) oldItem.isEjected = true;

        // The Rigidbody on the key or a parent marks the root that is moved; it is made kinematic
        // first because Destroy only takes effect at the end of the frame.
        Rigidbody newRb = newKeycap.GetComponentInParent<Rigidbody>();
        Transform newRoot = (newRb != null) ? newRb.transform : newKeycap.transform;

        if (newRb != null)
        {
            newRb.isKinematic = true;
            Destroy(newRb);
        }

        newRoot.SetParent(transform);
        newRoot.localEulerAngles = snappedLocalRotation;
        newRoot.localPosition = cachedLocalPos;

        BoxCollider[] newCols = newRoot.GetComponentsInChildren<BoxCollider>(true);
        // Box colliders stay off while seated; FinalizePlacementRoutine turns the mesh colliders
        // on.
        foreach (var c in newCols) c.enabled = false;

        if (playerController != null)
        {
            Collider[] allColliders = newRoot.GetComponentsInChildren<Collider>();
            // Clears any ignore still pending from RestorePlayerCollisionRoutine; only active
            // colliders are included.
            foreach (Collider c in allColliders)
                Physics.IgnoreCollision(c, playerController, false);
        }

        StartCoroutine(FinalizePlacementRoutine(newRoot));

        // НОВАЯ, ФИКСИРОВАННАЯ КЛАВИША СТАНОВИТСЯ СТАТИЧНОЙ
        KeycapItem newItem = newRoot.GetComponentInChildren<KeycapItem>(true);
        if (newItem == null) newItem = newRoot.GetComponentInParent<KeycapItem>();
        if (newItem != null) newItem.isEjected = false;

        currentPlacedKeycap = newRoot.gameObject;
        isOccupied = true;
        Physics.SyncTransforms();
    }

    /// <summary>
    /// Returns silently when occupied; callers can test CanAccept first.
    /// </summary>
    public void PlaceKeycap(GameObject keycap)
    {
        if (isOccupied) return;
        isOccupied = true;
        isLocked = false;
        shiftHoldTimer = 0f;
        currentDepressRatio = 0f;
        currentPlacedKeycap = keycap;

        // ВОЗВРАТ В ПОЛ: при ручной установке из инвентаря — объект снова статический и вкручен
        KeycapItem[] allItems = keycap.GetComponentsInChildren<KeycapItem>(true);
        foreach (KeycapItem ki in allItems) ki.isEjected = false;
        KeycapItem parentItem = keycap.GetComponentInParent<KeycapItem>();
        if (parentItem != null) parentItem.isEjected = false;

        ForceHideHint();

        // If the keycap has no Rigidbody in itself or a parent, the object passed in is used as
        // the root.
        Rigidbody rb = keycap.GetComponentInParent<Rigidbody>();
        Transform root = (rb != null) ? rb.transform : keycap.transform;

        if (rb != null)
        {
            rb.isKinematic = true;
            Destroy(rb);
        }

        root.SetParent(transform);
        root.localPosition = snappedLocalPosition;
        root.localEulerAngles = snappedLocalRotation;

        BoxCollider[] bxCols = root.GetComponentsInChildren<BoxCollider>(true);
        foreach (var c in bxCols) c.enabled = false;

        if (playerController != null)
        {
            Collider[] allColliders = root.GetComponentsInChildren<Collider>();
            foreach (Collider c in allColliders)
                Physics.IgnoreCollision(c, playerController, false);
        }

        StartCoroutine(FinalizePlacementRoutine(root));
    }

    /// <summary>
    /// After WaitForEndOfFrame the Rigidbody destroyed during placement is gone, so non-convex mesh
    /// colliders can be enabled for the seated key.
    /// </summary>
    private IEnumerator FinalizePlacementRoutine(Transform rootKey)
    {
        yield return new WaitForEndOfFrame();
        if (rootKey != null)
        {
            MeshCollider[] mCols = rootKey.GetComponentsInChildren<MeshCollider>(true);
            foreach (var mc in mCols)
            {
                mc.enabled = true;
                mc.convex = false;
            }
            Physics.SyncTransforms();
        }
    }

    /// <summary>
    /// Returns null while locked or ejecting. Otherwise it clears the socket, unparents the key,
    /// marks it ejected and hands its transform to the caller. With no tracked key, the first child
    /// that is not the hint is taken. isOccupied is cleared even when nothing is found.
    /// </summary>
    public Transform ReleaseKeycap()
    {
        if (isLocked || isEjectingSequence) return null;
        isOccupied = false;
        shiftHoldTimer = 0f;
        currentDepressRatio = 0f;

        Transform keycapRoot = (currentPlacedKeycap != null) ? currentPlacedKeycap.transform : null;
        currentPlacedKeycap = null;

        if (keycapRoot == null)
        {
            foreach (Transform t in transform)
            {
                // Skips the hint object so it stays under the socket.
                if (hintRenderer != null && t == hintRenderer.transform) continue;
                keycapRoot = t;
                break;
            }
        }

        if (keycapRoot != null)
        {
            KeycapItem keyItem = keycapRoot.GetComponentInChildren<KeycapItem>(true);
            if (keyItem != null) keyItem.isEjected = true;

            keycapRoot.SetParent(null);
        }

        return keycapRoot;
    }

    public void ShowHint(bool show)
    {
        // Showing is refused while occupied; hiding is always allowed.
        if (isOccupied && show) return;
        if (hintRenderer != null)
        {
            hintRenderer.enabled = show;
            // When the hint renderer is on the socket itself, only the renderer is toggled, so the
            // socket object stays active.
            if (hintRenderer.gameObject != gameObject) hintRenderer.gameObject.SetActive(show);
        }
    }

    public void ForceHideHint()
    {
        if (hintRenderer != null)
        {
            hintRenderer.enabled = false;
            if (hintRenderer.gameObject != gameObject) hintRenderer.gameObject.SetActive(false);
        }
    }

    public bool CanAccept(GameObject keycap)
    {
        if (isOccupied || keycap == null) return false;
        return true;
    }

    /// <summary>
    /// Reads both the legacy Input manager and the Input System; Keyboard.current is null when no
    /// keyboard is present.
    /// </summary>
    private bool CheckShiftInput()
    {
        if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) return true;
        if (Keyboard.current != null)
        {
            if (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed) return true;
        }
        return false;
    }

    /// <summary>
    /// Requires a grounded player. The player's position must lie within any enabled key collider's
    /// X/Z bounds padded by 0.025, and between 0.02 below the collider's centre and 0.2 above its
    /// top. E.g. a top at y = 0.01 accepts player heights up to 0.21.
    /// </summary>
    public bool IsPlayerStandingOnKeycap()
    {
        if (currentPlacedKeycap == null || playerController == null) return false;
        if (!playerController.isGrounded) return false;

        Vector3 playerPos = playerController.transform.position;

        Collider[] cols = currentPlacedKeycap.GetComponentsInChildren<Collider>();
        foreach (Collider c in cols)
        {
            // Box colliders are turned off while seated, so mostly the mesh colliders enabled by
            // FinalizePlacementRoutine are tested.
            if (c == null || !c.enabled) continue;
            Bounds b = c.bounds;
            float pad = 0.025f;

            bool inX = (playerPos.x >= b.min.x - pad && playerPos.x <= b.max.x + pad);
            bool inZ = (playerPos.z >= b.min.z - pad && playerPos.z <= b.max.z + pad);
            bool inY = (playerPos.y >= b.center.y - 0.02f && playerPos.y <= b.max.y + 0.2f);

            if (inX && inZ && inY) return true;
        }

        RaycastHit hit;
        // Fallback ray from 0.03 above the position downward for 0.1, counting a hit on the key or
        // any of its children.
        if (Physics.Raycast(new Ray(playerPos + Vector3.up * 0.03f, Vector3.down), out hit, 0.1f))
        {
            if (hit.transform.IsChildOf(currentPlacedKeycap.transform) || hit.transform == currentPlacedKeycap.transform)
                return true;
        }

        return false;
    }

    private void OnDrawGizmos()
    {
        // Red marks a locked socket, green an occupied one, cyan an empty one.
        Gizmos.color = isLocked ? Color.red : (isOccupied ? Color.green : Color.cyan);
        Gizmos.DrawWireSphere(transform.position, 0.08f);
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.yellow;
        Gizmos.DrawWireSphere(transform.position, activationDistance);
    }
}
