/*
 * Shows a world-space label that rises, fades to transparent over its duration and then destroys
 * itself, facing the same way as the main camera every frame.
 */
using UnityEngine;
using TMPro;

public class FloatingText : MonoBehaviour {
    private float moveSpeed = 2f;   // 上昇速度
    private float duration = 1f;    // 表示時間
    /// <summary>
    /// Counts down from duration after Setup; alpha is timer / duration, so 0.25 s left gives alpha
    /// 0.25.
    /// </summary>
    private float timer;

    // 違うテキストに貼られているエラーを防ぐため、あえて Text ではなく TextMeshPro で定義します
    [SerializeField] private TextMeshPro textMesh; 

    void Awake() {
        if (textMesh == null) {
            textMesh = GetComponent<TextMeshPro>();
        }
    }

    /// <summary>
    /// 外部から表示内容と色をセットする
    /// </summary>
    public void Setup(string text, Color color) {
        // Setup works even if the serialized reference was empty and Awake has not filled it.
        if (textMesh == null) {
            textMesh = GetComponent<TextMeshPro>();
        }
        textMesh.text = text;
        textMesh.color = color; // TextMeshPro なのでマテリアルごと確実に色が変わります
        timer = duration;
    }

    void Update() {
        // ふわふわ上昇
        transform.position += Vector3.up * moveSpeed * Time.deltaTime;

        // 時間経過で削除
        timer -= Time.deltaTime;
        
        // 徐々に透明にする演出
        if (textMesh != null) {
            Color c = textMesh.color;
            c.a = timer / duration;
            textMesh.color = c;
        }

        // If Setup was never called, the timer starts at 0 and the label is removed on its first
        // Update.
        if (timer <= 0f) {
            Destroy(gameObject);
        }

        // カメラの方向に合わせて常に正面を向く（消えかけ・裏表対策）
        // Update() 内で毎フレーム見ることで、生成直後の角度ズレや一瞬消えるバグを防ぎます。
        if (Camera.main != null) {
            transform.forward = Camera.main.transform.forward;
        }
    }
}
