/*
 * Moves a maze enemy on each physics step. By default it wanders along the four axis directions,
 * choosing a new heading when it stalls, bumps a wall or another enemy, or heads into the goal's
 * avoidance radius. In hard mode, when rays and a body-width sphere cast to the player meet
 * nothing tagged ob_wall, it steers straight at the player; on the extra stage it adds a sideways
 * sine sway and turns toward the maze centre at floor edges. The velocity is built from the
 * heading, the current fall speed and a push away from an overlapping player, and then upward
 * drift is clamped. MazeAppScript supplies the pause and end state, the mode flags and the player;
 * Defeat freezes the body and plays a squash before destroying the object.
 */
using UnityEngine;
using System.Collections.Generic;

public class EnemyMoveScript : MonoBehaviour {
    /// <summary>
    /// Horizontal speed in units per second, applied to the normalized heading each step; SetSpeed
    /// replaces it and Defeat sets it to 0.
    /// </summary>
    [SerializeField] private float speed = 2f;
    [SerializeField] private float rotationSpeed = 10f;
    
    /// <summary>
    /// wobbleSpeed and wobbleWidth are read only while directly chasing on the extra stage, and
    /// SetWobbleInfo replaces both.
    /// </summary>
    private float wobbleSpeed = 3f;
    private float wobbleWidth = 2.5f;
    /// <summary>
    /// With the default of 999, almost any visible player starts a chase unless SetTriggerDistance
    /// lowers it.
    /// </summary>
    private float triggerDistance = 999f; // 追跡開始距離

    private Rigidbody rb;
    private Vector3 moveDirection;
    /// <summary>
    /// Snapshot of the heading taken when FindNewDirection starts, so its first pass can avoid
    /// repeating that direction.
    /// </summary>
    private Vector3 lastDirection;
    private Transform goalTransform;
    /// <summary>
    /// Radius around the goal that the enemy keeps out of; it stays 0 until SetGoalInfo runs, so
    /// the re-roll check in FixedUpdate cannot fire before then.
    /// </summary>
    private float avoidanceDist;

    /// <summary>
    /// Accumulates physics time while horizontal speed stays under 0.5; when it reaches
    /// StuckThreshold, a new direction is chosen.
    /// </summary>
    private float stuckTimer;
    private const float StuckThreshold = 0.5f;

    /// <summary>
    /// True while the player is seen; when sight is lost, the flag causes exactly one
    /// FindNewDirection call.
    /// </summary>
    private bool isTracking;
    private GameObject playerRef;
    private MazeAppScript mazeApp;
    
    // 復活直後の追跡スルー時間
    private float ignoreSightTimer;
    // 不規則な動きのオフセット
    private float randomWobbleOffset;
    
    /// <summary>
    /// Set once by Defeat; after that FixedUpdate exits before moving the enemy.
    /// </summary>
    private bool isDead;

    void Start() {
        // Rotation is frozen so contacts cannot tip the body; facing is set only by the Slerp at
        // the end of FixedUpdate.
        rb = GetComponent<Rigidbody>();
        if (rb != null) {
            rb.constraints = RigidbodyConstraints.FreezeRotation;
        }
        // 重要：Start() の最初で MazeAppScript をキャッシュしないと、開始時フラグを正しく読めません
        mazeApp = FindObjectOfType<MazeAppScript>();
        if (mazeApp != null) {
            playerRef = mazeApp.player;
        }
        
        // 不規則な動きのためのランダムオフセットを決定
        randomWobbleOffset = Random.Range(0f, 100f);
        
        // Picks a starting heading so moveDirection is not zero on the first physics step.
        FindNewDirection();
    }

    void FixedUpdate() {
        // Retries the lookup in case no MazeAppScript existed when Start ran.
        if (mazeApp == null) {
            mazeApp = FindObjectOfType<MazeAppScript>();
        }

        if (mazeApp != null) {
            if (mazeApp.IsSettingOpen() || mazeApp.IsEnd()) {
                if (rb != null) {
                    // Only the horizontal velocity is zeroed, so gravity still acts while settings
                    // are open or the game has ended.
                    rb.linearVelocity = new Vector3(0f, rb.linearVelocity.y, 0f);
                }
                return;
            }
        }

        if (rb == null || isDead) {
            return;
        }

        // --- スタック防止ロジック ---
        Vector3 horizontalVelocity = new Vector3(rb.linearVelocity.x, 0, rb.linearVelocity.z);
        // A slowdown counts as stuck only if it lasts 0.5 s; with a 0.02 s step that is 25 slow
        // steps in a row, and any faster step resets the count.
        if (horizontalVelocity.magnitude < 0.5f) {
            stuckTimer += Time.fixedDeltaTime;
            if (stuckTimer >= StuckThreshold) {
                FindNewDirection();
                stuckTimer = 0f;
            }
        } else {
            stuckTimer = 0f;
        }

        // --- 追跡ロジック (ハードモードのみ) ---
        if (ignoreSightTimer > 0f) {
            ignoreSightTimer -= Time.fixedDeltaTime;
        }

        bool inSight = false;
        bool pathClear = false;
        float playerDist = 0f;

        // A chase check runs only in hard mode, with a known player, after ignoreSightTimer has
        // run out.
        if (mazeApp != null && mazeApp.isHardMode && playerRef != null && ignoreSightTimer <= 0f) {
            Vector3 enemyPos = transform.position;
            SphereCollider sc = GetComponent<SphereCollider>();
            // Fixed 0.35 radius for the body sweep below, independent of the collider's own
            // radius.
            float eRad = 0.35f;
            // Rays start from the collider centre, or 0.5 above the pivot when there is no
            // SphereCollider.
            if (sc != null) {
                enemyPos = sc.bounds.center;
            } else {
                enemyPos += Vector3.up * 0.5f;
            }

            Vector3 playerPos = playerRef.transform.position + Vector3.up * 0.5f;
            Vector3 toPlayer = playerPos - enemyPos;
            playerDist = toPlayer.magnitude;

            if (playerDist <= triggerDistance) {
                // 進路から左右に「0.4f」オフセットした位置でもRaycastを飛ばし、
                // 壁の角に体の中心がかすめて目線だけが壁からはみ出しているケースを確実に捉えます
                Vector3 toPlayerNorm = toPlayer.normalized;
                // The side offset is built from the flattened direction, so it stays horizontal
                // even when the player is higher or lower.
                Vector3 flatSightDir = new Vector3(toPlayer.x, 0, toPlayer.z).normalized;
                // Makes three ray origins: the centre and 0.4 to either side. Sight counts if any
                // one ray reaches the player without hitting ob_wall.
                Vector3 rightVec = Vector3.Cross(Vector3.up, flatSightDir).normalized * 0.4f;
                Vector3[] rayOffsets = { Vector3.zero, rightVec, -rightVec };

                foreach (Vector3 offset in rayOffsets) {
                    // RaycastAll returns every hit up to the player, so colliders without the
                    // ob_wall tag (items, enemies, the player) do not block sight.
                    RaycastHit[] seeHits = Physics.RaycastAll(enemyPos + offset, toPlayerNorm, playerDist);
                    bool hitWall = false;
                    foreach (var h in seeHits) {
                        if (h.collider.CompareTag("ob_wall")) {
                            hitWall = true;
                            break;
                        }
                    }
                    if (!hitWall) {
                        inSight = true;
                        break;
                    }
                }

                // 視線を検知した場合、必ず「体そのもの」が壁や柱にめり込んでいないかを
                // SphereCastAll（球体キャスト）で精査し、めり込んでいれば確実にブロックします。
                if (inSight) {
                    // A sphere of radius 0.35 is swept along the same line; sight alone only sets
                    // isTracking, and only a wall-free sweep sets pathClear for a direct chase.
                    RaycastHit[] pathHits = Physics.SphereCastAll(enemyPos, eRad, toPlayerNorm, playerDist);
                    bool pathBlocked = false;
                    foreach (var h in pathHits) {
                        if (h.collider.CompareTag("ob_wall")) {
                            pathBlocked = true;
                            break;
                        }
                    }
                    if (!pathBlocked) {
                        pathClear = true;
                    }
                }
            }
        }

        // When the player is seen but the sweep is blocked, the heading is left unchanged and the
        // goal-avoidance check in the else branch is skipped.
        if (inSight) {
            isTracking = true;
            // 体の中心までカバーした「pathClear」状態の時のみ、直接追跡を実施
            // そうでない場合は従来のデッドロック回避パトロールへ
            if (pathClear) {
                // The goal is the player's pivot, not the raised eye point used for sight.
                Vector3 trackGoal = playerRef.transform.position;

                // ExtraStageの場合は、斜め・直線移動を徹底するためのランダム不規則動きを1フレームごとに行う
                if (mazeApp.isExtraStage) {
                    // The sway axis is the horizontal perpendicular to the line toward the player.
                    Vector3 toPlayer = playerRef.transform.position - transform.position;
                    Vector3 toPlayerFlat = toPlayer.normalized;
                    toPlayerFlat.y = 0;
                    
                    // The y component is zeroed after normalizing, so this vector is not unit
                    // length; the cross product is normalized again.
                    Vector3 perpVec = Vector3.Cross(Vector3.up, toPlayerFlat).normalized;
                    // The amplitude is capped at half the distance: at 2 units away it is 1, and
                    // at 10 away it is the full wobbleWidth (2.5 by default).
                    float wobbleAmount = Mathf.Min(playerDist * 0.5f, wobbleWidth);
                    // The per-enemy phase offset from Start keeps enemies from swaying in step.
                    float dynamicWobble = Mathf.Sin(Time.time * wobbleSpeed + randomWobbleOffset) * wobbleAmount;
                    trackGoal += perpVec * dynamicWobble;
                }

                Vector3 dirToPlayer = trackGoal - transform.position;
                dirToPlayer.y = 0f;
                // When the enemy is directly on the goal point, the flattened vector is zero and
                // the previous heading is kept.
                if (dirToPlayer != Vector3.zero) {
                    moveDirection = dirToPlayer.normalized;
                }
            }
        } else {
            // On the first step without sight, a new patrol heading is chosen once instead of
            // keeping the old chase direction.
            if (isTracking) {
                isTracking = false;
                FindNewDirection();
            }

            if (goalTransform != null) {
                float distToGoal = Vector3.Distance(transform.position, goalTransform.position);
                // Inside avoidanceDist of the goal a heading toward the goal is re-rolled.
                // FindNewDirection then rejects headings that move closer.
                if (distToGoal < avoidanceDist && Vector3.Dot(moveDirection, goalTransform.position - transform.position) > 0f) {
                    FindNewDirection();
                }
            }
        }

        // --- 移動ベクトル ---
        // ExtraStageの場合、進行方向の目前（1.5m）に「床」が存在するか事前確認し、床の有効スペースを逸脱する場合は迷子折り返しリダイレクトを行う
        if (mazeApp != null && mazeApp.isExtraStage && moveDirection != Vector3.zero) {
            // Casts 3 units down from a point 1.5 ahead and 1 up; no hit means no floor ahead, so
            // the enemy turns toward (W/2, W/2). For W = 20 that is (10, y, 10). Clearing
            // isTracking stops a lost-sight re-roll from overriding this heading.
            bool falling = !Physics.Raycast(transform.position + moveDirection.normalized * 1.5f + Vector3.up * 1f, Vector3.down, 3.0f);
            if (falling) {
                float center = mazeApp.currentMazeW / 2f;
                Vector3 toCenter = new Vector3(center, transform.position.y, center) - transform.position;
                toCenter.y = 0;
                moveDirection = toCenter.normalized;
                isTracking = false;
            }
        }

        // Keeps the body's current vertical velocity so gravity still works.
        Vector3 targetVelocity = moveDirection.normalized * speed
                               + new Vector3(0, rb.linearVelocity.y, 0);

        // --- キャラ間衝突修正 ---
        bool yCorrect = false;
        // Pushes the enemy out of the player in the XZ plane using unscaled collider radii, with
        // 0.5 for a missing collider.
        if (playerRef != null) {
            SphereCollider ec = GetComponent<SphereCollider>();
            SphereCollider pc = playerRef.GetComponent<SphereCollider>();
            float eRad = (ec != null) ? ec.radius : 0.5f;
            float pRad = (pc != null) ? pc.radius : 0.5f;
            float minDist = eRad + pRad;

            Vector3 eVec = transform.position;
            Vector3 pVec = playerRef.transform.position;

            Vector2 eXZ = new Vector2(eVec.x, eVec.z);
            Vector2 pXZ = new Vector2(pVec.x, pVec.z);
            float dist = Vector2.Distance(eXZ, pXZ);

            if (dist < minDist) {
                // An enemy whose body is more than 0.3 above the player's gets a fixed upward
                // velocity of 2 and skips the height clamp below. The bodies' centres are compared,
                // since the two objects rest at different heights.
                if ((ec != null ? ec.bounds.center.y : eVec.y) > (pc != null ? pc.bounds.center.y : pVec.y) + 0.3f) {
                    yCorrect = true;
                }

                Vector3 pushDir = new Vector3(eVec.x - pVec.x, 0f, eVec.z - pVec.z);
                // When the centres coincide, a random horizontal direction is used, because a zero
                // vector cannot be normalized into a push.
                if (pushDir.sqrMagnitude < 0.0001f) {
                    pushDir = new Vector3(Random.Range(-1f, 1f), 0f,
                                          Random.Range(-1f, 1f));
                }

                pushDir.Normalize();
                // The push grows with the overlap: with minDist 1 and dist 0.6, 0.4 × 5 = 2 is
                // added to the velocity.
                float pushStrength = (minDist - dist) * 5f;
                targetVelocity += pushDir * pushStrength;
                if (yCorrect) targetVelocity.y = 2.0f;
            }
        }

        rb.linearVelocity = targetVelocity;

        // Without the lift, upward velocity is cancelled. An enemy above 1.5 that is not falling
        // faster than 0.1 and is below 9 is snapped back to 1.5; above 9 it is left to fall.
        if (!yCorrect) {
            if (rb.linearVelocity.y > 0) {
                rb.linearVelocity = new Vector3(rb.linearVelocity.x, 0, rb.linearVelocity.z);
            }
            if (transform.position.y > 1.5f) {
                if (rb.linearVelocity.y >= -0.1f && transform.position.y <= 9.0f) {
                    transform.position = new Vector3(transform.position.x, 1.5f, transform.position.z);
                }
            }
        }

        if (moveDirection != Vector3.zero) {
            // Turns a fraction fixedDeltaTime × rotationSpeed toward the heading each step, for
            // example 0.02 × 10 = 0.2.
            Quaternion lookRotation = Quaternion.LookRotation(moveDirection);
            transform.rotation = Quaternion.Slerp(transform.rotation, lookRotation,
                                                  Time.fixedDeltaTime * rotationSpeed);
        }
    }

    /// <summary>
    /// Touching a wall or another enemy chooses a new heading right away.
    /// </summary>
    void OnCollisionEnter(Collision collision) {
        if (collision.gameObject.CompareTag("ob_wall") ||
            collision.gameObject.CompareTag("enemy")) {
            FindNewDirection();
        }
    }

    /// <summary>
    /// Picks an axis heading in up to three passes. The first pass needs a clear 1.5 sweep that is
    /// not the previous heading and does not approach a nearby goal. The second pass needs only a
    /// clear sweep. The third takes any heading other than the previous one, even if blocked.
    /// </summary>
    private void FindNewDirection() {
        List<Vector3> directions = new List<Vector3> {
            Vector3.forward, Vector3.back, Vector3.left, Vector3.right
        };

        // Fisher–Yates shuffle; the integer Random.Range excludes its upper bound, so each index
        // swaps with itself or a later one.
        for (int i = 0; i < directions.Count; i++) {
            Vector3 temp = directions[i];
            int randomIndex = Random.Range(i, directions.Count);
            directions[i] = directions[randomIndex];
            directions[randomIndex] = temp;
        }

        // Without a goal the distance is MaxValue, so the approach filter below never applies.
        float currentGoalDist = (goalTransform != null)
            ? Vector3.Distance(transform.position, goalTransform.position)
            : float.MaxValue;

        bool found = false;
        Vector3 sensePos = transform.position;
        SphereCollider sc = GetComponent<SphereCollider>();
        float eRad = 0.35f;
        if (sc != null) {
            sensePos = sc.bounds.center;
        } else {
            sensePos += Vector3.up * 0.5f;
        }

        lastDirection = moveDirection;
        foreach (Vector3 dir in directions) {
            if (dir == lastDirection && directions.Count > 1) continue;

            // Sweeps a sphere of radius 0.35 for 1.5 units and ignores trigger colliders.
            RaycastHit[] hits = Physics.SphereCastAll(sensePos, eRad, dir, 1.5f,
                                                      Physics.DefaultRaycastLayers,
                                                      QueryTriggerInteraction.Ignore);

            bool isBlocked = false;
            foreach (var hit in hits) {
                // The enemy's own collider never blocks its sweep.
                if (hit.collider.gameObject == gameObject) continue;
                
                // 方向転換時でも、プレイヤー・アイテム・ゴールを障害物から除外し、目線バグと方向転換エラーを防ぐ
                if (hit.collider.CompareTag("item") || hit.collider.CompareTag("goal") || hit.collider.CompareTag("Player")) continue;
                
                isBlocked = true;
                break;
            }

            if (!isBlocked) {
                // Within avoidanceDist + 0.1 of the goal, a heading is rejected if the point one
                // unit along it is closer. With the goal 3 away and avoidanceDist 4, the heading
                // straight at the goal gives about 2 and is skipped.
                if (goalTransform != null && currentGoalDist < avoidanceDist + 0.1f) {
                    float newDistToGoal = Vector3.Distance(sensePos + dir, goalTransform.position);
                    if (newDistToGoal < currentGoalDist) continue;
                }

                moveDirection = dir;
                found = true;
                break;
            }
        }

        // The second pass accepts the previous heading and drops the goal filter, so a dead end
        // can reverse onto the prior direction.
        if (!found) {
            foreach (Vector3 dir in directions) {
                RaycastHit[] hits = Physics.SphereCastAll(sensePos, eRad, dir, 1.5f,
                                                          Physics.DefaultRaycastLayers,
                                                          QueryTriggerInteraction.Ignore);

                bool isBlocked = false;
                foreach (var hit in hits) {
                    if (hit.collider.gameObject == gameObject) continue;
                    if (hit.collider.CompareTag("item") || hit.collider.CompareTag("goal") || hit.collider.CompareTag("Player")) continue;
                    
                    isBlocked = true;
                    break;
                }

                if (!isBlocked) {
                    moveDirection = dir;
                    found = true;
                    break;
                }
            }
        }

        // The last resort takes the first shuffled direction that differs from the previous
        // heading, even if it is blocked.
        if (!found) {
            foreach (Vector3 dir in directions) {
                if (dir != lastDirection) {
                    moveDirection = dir;
                    break;
                }
            }
        }
    }

    public void SetSpeed(float newSpeed) {
        speed = newSpeed;
    }

    /// <summary>
    /// dist is the radius used by both the FixedUpdate re-roll and the approach filter in
    /// FindNewDirection.
    /// </summary>
    public void SetGoalInfo(Transform goal, float dist) {
        goalTransform = goal;
        avoidanceDist = dist;
    }

    /// <summary>
    /// Repeated calls do nothing after the first.
    /// </summary>
    public void Defeat() {
        if (isDead) return;
        isDead = true;

        speed = 0f;
        if (rb != null) {
            rb.linearVelocity = Vector3.zero;
            // A kinematic body no longer responds to forces, so the squash animation alone moves
            // it.
            rb.isKinematic = true;
        }

        StartCoroutine(DefeatAnimationRoutine());
    }

    /// <summary>
    /// Over 0.5 s, scales to 1.5 × 0.1 × 1.2 of the start size and sinks 0.25. The last frame's t
    /// can pass 1, and Vector3.Lerp clamps it; the exact end values are set before the object is
    /// destroyed.
    /// </summary>
    private System.Collections.IEnumerator DefeatAnimationRoutine() {
        float duration = 0.5f;
        float elapsed = 0f;

        Vector3 startScale = transform.localScale;
        Vector3 targetScale = new Vector3(startScale.x * 1.5f, startScale.y * 0.1f, startScale.z * 1.2f);

        Vector3 startPosition = transform.position;
        Vector3 targetPosition = startPosition - new Vector3(0, 0.25f, 0);

        while (elapsed < duration) {
            elapsed += Time.deltaTime;
            float t = elapsed / duration;

            transform.localScale = Vector3.Lerp(startScale, targetScale, t);
            transform.position = Vector3.Lerp(startPosition, targetPosition, t);

            yield return null;
        }

        transform.localScale = targetScale;
        transform.position = targetPosition;

        Destroy(gameObject);
    }

    /// <summary>
    /// Depth-first: sets this object's layer, then recurses into each child transform.
    /// </summary>
    private void SetLayerRecursively(GameObject obj, int newLayer) {
        if (obj == null) return;

        obj.layer = newLayer;

        foreach (Transform child in obj.transform) {
            if (child == null) {
                continue;
            }
            SetLayerRecursively(child.gameObject, newLayer);
        }
    }

    public void SetRotationSpeed(float newRotationSpeed) {
        rotationSpeed = newRotationSpeed;
    }

    /// <summary>
    /// Takes effect on the next extra-stage chase step, because the sway is recomputed every step.
    /// </summary>
    public void SetWobbleInfo(float newWobbleSpeed, float newWobbleWidth) {
        wobbleSpeed = newWobbleSpeed;
        wobbleWidth = newWobbleWidth;
    }

    /// <summary>
    /// Compared with the distance from the eye point to the raised player position.
    /// </summary>
    public void SetTriggerDistance(float dist) {
        triggerDistance = dist;
    }
}
