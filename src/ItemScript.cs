/*
 * Holds an item's recovery, score and type values passed in through Setup, which also lifts the
 * item by heightOffset and tints untextured renderers; Update spins the item about its y axis.
 */
using UnityEngine;

public class ItemScript : MonoBehaviour {
    public int recoveryAmount;
    public int scorePoints;

    [Header("Individual Appearance Settings")]
    public float heightOffset;    // 個別の高さ（初期値 ItemSpear=0.5、ItemSand=0.25）
    public float rotationSpeed;   // 個別の回転速度（初期値 ItemSpear=100、ItemSand=30）
    public int itemType; // 0:Spear, 1:Dessert, 2:BigSandGlass
    /// <summary>
    /// スポナー側から個別の状態パラメータを流し込むためのメソッド
    /// </summary>
    public void Setup(int recovery, int score, Color color, int type) {
        // heightOffset is added to the current position, so each extra Setup call raises the item
        // again.
        recoveryAmount = recovery;
        scorePoints = score;
        itemType = type;
        // 指定された高さを上のめり込みと落下のズレなく反映
        transform.position += new Vector3(0, heightOffset, 0);

        // 外から渡された色を自分の見た目（Renderer）に反映させる
        foreach (var r in GetComponentsInChildren<Renderer>()) {
            // アイテム自身が持つテクスチャ（画像）がある場合は上書きしない
            if (r.material.mainTexture == null) {
                // Reading Renderer.material gives this renderer its own material instance, so the
                // tint does not spread to other items sharing the material.
                r.material.color = color;
            }
        }
    }

    /// <summary>
    /// A rotationSpeed of 0 leaves the item still; the value is in degrees per second.
    /// </summary>
    void Update() {
        if (rotationSpeed != 0) {
            // 個別に指定された回転速度でくるくる回す
            transform.Rotate(0, rotationSpeed * Time.deltaTime, 0);
        }
    }
}
