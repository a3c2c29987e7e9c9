using UnityEngine;

/// <summary>
/// The player. Rolls on the Horizontal and Vertical axes relative to the camera's view, jumps when it
/// stands on something, picks up items, stomps enemies from above and is hurt by any other enemy touch,
/// and clears the stage at the goal once every item is taken.
/// </summary>
public class PiyoKoroScript1 : MonoBehaviour {
    public AudioSource seSource;
    public AudioClip seJump;

    [SerializeField] private float moveSpeed = 5f;
    [SerializeField] private float jumpSpeed = 6f;
    [SerializeField] private float stompBounceSpeed = 5f;
    [SerializeField] private float turnSpeed = 10f;

    private Rigidbody rb;
    private MazeAppScript mazeApp;

    void Start() {
        rb = GetComponent<Rigidbody>();
        if (rb != null) {
            rb.constraints = RigidbodyConstraints.FreezeRotation;
        }
        mazeApp = FindObjectOfType<MazeAppScript>();
    }

    // Intros, the goal cutscene, game over, endings and the menus all lock the controls.
    private bool IsLocked() {
        // Stage select pauses time without counting as a setting.
        return (mazeApp != null && (mazeApp.IsEnd() || mazeApp.IsSettingOpen())) || Time.timeScale == 0f;
    }

    void Update() {
        if (rb == null || rb.isKinematic || IsLocked()) return;

        if ((Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.JoystickButton0)) && IsGrounded()) {
            rb.linearVelocity = new Vector3(rb.linearVelocity.x, jumpSpeed, rb.linearVelocity.z);
            if (seSource != null && seJump != null) {
                seSource.PlayOneShot(seJump, mazeApp != null ? mazeApp.volJumpMultiplier : 1f);
            }
        }
    }

    void FixedUpdate() {
        if (rb == null || rb.isKinematic) return;
        if (IsLocked()) {
            // Vertical velocity is kept so gravity still settles the body.
            rb.linearVelocity = new Vector3(0f, rb.linearVelocity.y, 0f);
            return;
        }

        // "Up" on the stick is away from the camera, flattened to the floor.
        Vector3 forward = Camera.main != null ? Camera.main.transform.forward : Vector3.forward;
        forward.y = 0f;
        forward.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        Vector3 move = forward * Input.GetAxis("Vertical") + right * Input.GetAxis("Horizontal");
        if (move.magnitude > 1f) move.Normalize();

        rb.linearVelocity = new Vector3(move.x * moveSpeed, rb.linearVelocity.y, move.z * moveSpeed);
        if (move != Vector3.zero) {
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(move),
                                                  Time.fixedDeltaTime * turnSpeed);
        }
    }

    private bool IsGrounded() {
        // The ray starts inside the player's own collider, which it does not hit.
        Bounds b = GetComponent<Collider>().bounds;
        return Physics.Raycast(b.center, Vector3.down, b.extents.y + 0.1f);
    }

    void OnTriggerEnter(Collider other) {
        if (mazeApp == null || mazeApp.IsEnd()) return;

        if (other.CompareTag("item")) {
            ItemScript item = other.GetComponent<ItemScript>();
            if (item != null) {
                mazeApp.AddItemEffect(item.recoveryAmount, item.scorePoints);
            }
            Destroy(other.gameObject);
        } else if (other.CompareTag("goal") && mazeApp.itemsRemaining == 0) {
            mazeApp.GoodEnd();
        }
    }

    void OnCollisionEnter(Collision collision) {
        if (mazeApp == null || mazeApp.IsEnd() || !collision.gameObject.CompareTag("enemy")) return;

        // A defeated enemy turns kinematic while it squashes; touching it again does nothing.
        Rigidbody enemyRb = collision.gameObject.GetComponent<Rigidbody>();
        if (enemyRb != null && enemyRb.isKinematic) return;

        // Landing from above: coming down with the player's middle over the enemy's middle. The tenth of a
        // unit keeps two bodies that stand side by side on the floor from counting.
        if (rb.linearVelocity.y <= 0f && GetComponent<Collider>().bounds.center.y > collision.collider.bounds.center.y + 0.1f) {
            EnemyMoveScript enemy = collision.gameObject.GetComponent<EnemyMoveScript>();
            if (enemy != null) {
                enemy.Defeat();
            }
            mazeApp.AddEnemyDefeatScore(collision.transform.position);
            rb.linearVelocity = new Vector3(rb.linearVelocity.x, stompBounceSpeed, rb.linearVelocity.z);
        } else {
            mazeApp.LossPower(mazeApp.damagePerHit);
        }
    }
}
