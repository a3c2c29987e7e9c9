using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The title's choice of mode: EASY or HARD sets the mode, hides the title panel, shows the HUD and
/// starts stage 1.
/// </summary>
public class TitleScript : MonoBehaviour {
    [SerializeField] private MazeAppScript mazeApp;
    [SerializeField] private GameObject titlePanel;
    [SerializeField] private Button easyButton;
    [SerializeField] private Button hardButton;

    void Start() {
        if (easyButton != null) easyButton.onClick.AddListener(() => StartGame(false));
        if (hardButton != null) hardButton.onClick.AddListener(() => StartGame(true));
    }

    private void StartGame(bool hardMode) {
        mazeApp.isHardMode = hardMode;
        if (titlePanel != null) titlePanel.SetActive(false);
        if (mazeApp.hudPanelTMP != null) mazeApp.hudPanelTMP.SetActive(true);
        mazeApp.StartStage(1);
    }
}
