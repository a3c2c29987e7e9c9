/*
 * Orbits the camera around the target on a sphere. The polar angle is measured from straight up,
 * the azimuth comes from the right stick or follows behind a moving target, and the distance comes
 * from the stick, the mouse wheel and a two-finger pinch, clamped to its range. The look point
 * keeps the target's starting height. Unscaled time is used, and LateUpdate stops while settings
 * are open or time is frozen.
 */
using UnityEngine;

public class FollowingCamera : MonoBehaviour {
    public GameObject target;
    public Vector3 offset;

    [SerializeField] private float distance = 6f;
    /// <summary>
    /// Angle from vertical in degrees: 0 is straight overhead and 90 is level with the look point.
    /// </summary>
    [SerializeField] private float polarAngle = 30f;
    [SerializeField] private float azimuthalAngle;
    [SerializeField] private float minDistance = 2f;
    [SerializeField] private float maxDistance = 15f;

    [Header("Sensitivity")]
    [SerializeField] private float rotateSensitivity = 40f;
    [SerializeField] private float zoomSensitivity = 4f;
    [SerializeField] private float scrollSensitivity = 5f;
    [SerializeField] private float pinchSensitivity = 0.05f;

    [Header("Input Settings")]
    [SerializeField] private string stickXAxis = "RightStickX";
    [SerializeField] private string stickYAxis = "RightStickY";
    [SerializeField] private float deadZone = 0.1f;

    [Header("Auto Focus Settings")]
    [SerializeField] private float autoRotationSpeed = 1.5f;
    [SerializeField] private float moveThreshold = 1f;

    /// <summary>
    /// Captured once in Start, so the target's jumps or drops do not move the camera vertically.
    /// </summary>
    private float fixedTargetY;

    void Start() {
        if (target != null) {
            fixedTargetY = target.transform.position.y;
        }
    }

    void LateUpdate() {
        if (target == null) return;

        MazeAppScript mazeApp = FindObjectOfType<MazeAppScript>();
        if (mazeApp != null) {
            // 設定画面（Pause）表示中はカメラの追従とズームを完全にロック（ドリフトを防ぐ）
            if (mazeApp.IsSettingOpen() || Time.timeScale == 0f) {
                return;
            }
        }

        float stickX = Input.GetAxis(stickXAxis);
        float stickY = Input.GetAxis(stickYAxis);

        if (Mathf.Abs(stickX) < deadZone) stickX = 0f;
        if (Mathf.Abs(stickY) < deadZone) stickY = 0f;

        // Auto-follow runs only when the horizontal stick is idle and the target's horizontal
        // speed exceeds moveThreshold.
        if (stickX == 0f) {
            Rigidbody playerRb = target.GetComponent<Rigidbody>();
            if (playerRb != null) {
                Vector3 horizontalVel = new Vector3(playerRb.linearVelocity.x, 0, playerRb.linearVelocity.z);
                if (horizontalVel.magnitude > moveThreshold) {
                    float currentPlayerYaw = target.transform.eulerAngles.y;
                    // Converts the target's yaw into the azimuth behind it: yaw 0 gives 270
                    // (camera at −z), and yaw 90 gives 180 (camera at −x).
                    float desiredAzimuth = 270f - currentPlayerYaw;
                    desiredAzimuth = Mathf.Repeat(desiredAzimuth, 360f);
                    // LerpAngle takes the shortest way around across 0/360.
                    azimuthalAngle = Mathf.LerpAngle(azimuthalAngle, desiredAzimuth,
                                                     Time.unscaledDeltaTime * autoRotationSpeed);
                }
            }
        }

        // Full stick deflection turns rotateSensitivity degrees per real second.
        float xAngle = stickX * rotateSensitivity * Time.unscaledDeltaTime;
        float distChange = stickY * zoomSensitivity * Time.unscaledDeltaTime;

        // Negated so that scrolling forward shortens the distance.
        float scroll = -Input.GetAxis("Mouse ScrollWheel") * scrollSensitivity;
        float pinch = 0f;
        if (Input.touchCount == 2) {
            Touch touchA = Input.GetTouch(0);
            Touch touchB = Input.GetTouch(1);

            Vector2 prevPosA = touchA.position - touchA.deltaPosition;
            Vector2 prevPosB = touchB.position - touchB.deltaPosition;
            float prevMagnitude = (prevPosA - prevPosB).magnitude;
            float currentMagnitude = (touchA.position - touchB.position).magnitude;

            // Spreading the fingers gives a negative change, which moves the camera closer: from
            // 200 px to 250 px apart, −50 × 0.05 = −2.5.
            pinch = (prevMagnitude - currentMagnitude) * pinchSensitivity;
        }

        azimuthalAngle -= xAngle;
        azimuthalAngle = Mathf.Repeat(azimuthalAngle, 360f);

        // All three zoom inputs are summed before one clamp to the range minDistance to
        // maxDistance.
        distance += (distChange + scroll + pinch);
        distance = Mathf.Clamp(distance, minDistance, maxDistance);

        Vector3 lookAtPos = new Vector3(target.transform.position.x, fixedTargetY, target.transform.position.z) + offset;
        updatePosition(lookAtPos);
        transform.LookAt(lookAtPos);
    }

    private void updatePosition(Vector3 lookAtPos) {
        float polar = polarAngle * Mathf.Deg2Rad;
        float azimuth = azimuthalAngle * Mathf.Deg2Rad;

        // Spherical to Cartesian: with polar 30° and distance 6, the camera sits about 5.2 above
        // the look point and 3 away horizontally.
        transform.position = new Vector3(
            lookAtPos.x + distance * Mathf.Sin(polar) * Mathf.Cos(azimuth),
            lookAtPos.y + distance * Mathf.Cos(polar),
            lookAtPos.z + distance * Mathf.Sin(polar) * Mathf.Sin(azimuth)
        );
    }
}
