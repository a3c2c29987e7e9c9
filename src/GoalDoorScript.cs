/*
 * Swings a door about its local z axis by openAngle once Open is called, and shows exitObject,
 * which stays inactive until then.
 */
using UnityEngine;

public class GoalDoorScript : MonoBehaviour {
    [SerializeField] private float openSpeed = 0.5f; 
    [SerializeField] private float openAngle = -90f;
    
    // エディタで「AppearingArea（出現エリア）」を割り当てるための変数
    [Header("Settings")]
    [SerializeField] private GameObject exitObject;

    /// <summary>
    /// isOpen makes Open run only once; timer is the 0-to-1 Slerp fraction.
    /// </summary>
    private bool isOpen;
    private Quaternion closedRotation;
    private Quaternion openRotation;
    private float timer;

    void Start() {
        closedRotation = transform.localRotation;
        // Multiplying on the right turns the door in its own local frame relative to the starting
        // pose.
        openRotation = closedRotation * Quaternion.Euler(0, 0, openAngle);

        if (exitObject != null) {
            exitObject.SetActive(false);
        }
    }

    public void Open() {
        if (!isOpen) {
            isOpen = true;

            if (exitObject != null) {
                exitObject.SetActive(true);
            }

            Debug.Log("The portal has appeared!");
        }
    }

    void Update() {
        // The fraction grows by openSpeed per second, so 0.5 opens the door in 2 s; Slerp clamps
        // any overshoot past 1 to the fully open pose.
        if (isOpen && timer < 1.0f) {
            timer += Time.deltaTime * openSpeed;
            transform.localRotation = Quaternion.Slerp(closedRotation, openRotation, timer);
        }
    }
}
