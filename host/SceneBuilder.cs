// The start's part of what a Unity scene file holds: the objects the scripts expect, with their fields set as
// the Inspector would. Art and sound are blank placeholders. No game logic lives here.
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Build is the Action that Program registers under SceneName, so it runs whenever that scene is
/// loaded. Every reference between objects is set in Build, and the helpers below only create
/// objects and components.
/// </summary>
public static class SceneBuilder {
    /// <summary>
    /// Key under which Build is registered and the scene the console starts with, so both calls in
    /// Program must pass this same string.
    /// </summary>
    public const string SceneName = "Main";

    /// <summary>
    /// Objects are made under their parents first and wired to the scripts afterwards; the panels
    /// are switched off only at the very end, once everything beneath them exists and every
    /// reference is in place.
    /// </summary>
    public static void Build() {
        var player = Make("Player");
        player.tag = "Player";
        // With the sphere's centre 0.4 below the object, the body's centre starts at y 0.5.
        player.transform.position = new Vector3(14f, 0.9f, 14f);
        player.AddComponent<Rigidbody>();
        var playerBody = player.AddComponent<SphereCollider>();
        playerBody.center = new Vector3(0f, -0.4f, 0f);
        var playerScript = player.AddComponent<PiyoKoroScript1>();
        // The jump sound gets its own source on the player; the player script checks both for null
        // before playing and scales the volume by the maze's jump multiplier.
        playerScript.seSource = player.AddComponent<AudioSource>();
        playerScript.seJump = Clip("seJump", 0.4f);

        var cameraObj = Make("Main Camera");
        // Camera.main looks for this tag, and the player turns its stick input by that camera's
        // forward, so without the tag movement falls back to world forward.
        cameraObj.tag = "MainCamera";
        // Starts 6 units behind the player along z and 5.1 above it (6 − 0.9).
        cameraObj.transform.position = new Vector3(14f, 6f, 8f);
        var camera = cameraObj.AddComponent<Camera>();
        cameraObj.AddComponent<FollowingCamera>().target = player;

        var lightObj = Make("Directional Light");
        var light = lightObj.AddComponent<Light>();

        var ground = Make("Ground");
        var groundRenderer = ground.AddComponent<MeshRenderer>();
        groundRenderer.sharedMaterial = Mat("Ground", new Color(0.4f, 0.7f, 0.3f));
        var groundCollider = ground.AddComponent<BoxCollider>();
        // Size 10 by 1 by 10 with the centre half a unit down puts the top face at y 0, over x and
        // z from −5 to 5.
        groundCollider.size = new Vector3(10f, 1f, 10f);
        groundCollider.center = new Vector3(0f, -0.5f, 0f);

        // Inactive parent for every template the maze copies: its children count as inactive in
        // the hierarchy, so searches by name, tag or type skip them, and adding components to them
        // does not wake them.
        var prefabs = Make("Prefabs");
        prefabs.SetActive(false);

        var goal = Make("Goal", prefabs.transform);
        // Lower-case tag; the player compares against "goal" and ends the stage there only once no
        // items remain.
        goal.tag = "goal";
        goal.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
        // In the goal's turned frame local y points out of the maze and local z up.
        var goalTrigger = goal.AddComponent<BoxCollider>();
        goalTrigger.isTrigger = true;
        // 3 wide and 1 deep; with the centre at half of the 2.5 height, the box runs from the
        // goal's base to 2.5 above it instead of straddling it.
        goalTrigger.size = new Vector3(3f, 1f, 2.5f);
        goalTrigger.center = new Vector3(0f, 0f, 1.25f);
        goal.AddComponent<MeshRenderer>().sharedMaterial = Mat("Goal", Color.yellow);
        // SetParent keeps the world pose, so Door and AppearingArea, made after the goal was
        // turned, stay unrotated in the world and their local rotation undoes the goal's.
        var door = Make("Door", goal.transform);
        var exitArea = Make("AppearingArea", goal.transform);
        Set(door.AddComponent<GoalDoorScript>(), "exitObject", exitArea);

        var enemies = new GameObject[3];
        for (int i = 0; i < enemies.Length; i++) {
            enemies[i] = Make("Enemy" + (i + 1), prefabs.transform);
            // The player's collision handler reacts only to this tag, and it tells a stomped enemy
            // from a live one by whether this Rigidbody has turned kinematic.
            enemies[i].tag = "enemy";
            enemies[i].AddComponent<Rigidbody>();
            // Centred a unit below the object, so the body rests on the floor at y 1.5.
            enemies[i].AddComponent<SphereCollider>().center = new Vector3(0f, -1f, 0f);
            enemies[i].AddComponent<MeshRenderer>().sharedMaterial = Mat("Enemy" + (i + 1), Color.gray);
            enemies[i].AddComponent<EnemyMoveScript>();
        }

        var floatingText = Make("FloatingText", prefabs.transform);
        // A world-space TextMeshPro, not the UI text that the Text helper makes, goes into the
        // private textMesh field.
        Set(floatingText.AddComponent<FloatingText>(), "textMesh", floatingText.AddComponent<TextMeshPro>());

        var canvas = Make("Canvas").transform;
        var message = Text("MessageText", canvas);
        var hud = Make("HUD", canvas);
        var hearts = new Image[5];
        // Five heart images under the HUD, handed to the maze in this order.
        for (int i = 0; i < hearts.Length; i++) hearts[i] = Make("Heart" + (i + 1), hud.transform).AddComponent<Image>();
        var menuButton = ButtonObject("MenuButton", canvas);
        menuButton.SetActive(false);

        var volumePanel = Make("VolumePanel", canvas);
        var volumePanelBg = ButtonObject("VolumePanelBg", volumePanel.transform);
        // Half-transparent black backdrop that is also a button.
        volumePanelBg.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        var bgmSlider = SliderObject("BgmSlider", volumePanel.transform, 0.8f);
        var seSlider = SliderObject("SeSlider", volumePanel.transform, 0.8f);
        var stageSelectPanel = Make("StageSelectPanel", canvas);
        // The value 1 is set before the minimum is raised to 1, so the slider starts on stage 1.
        var stageSlider = SliderObject("StageSlider", stageSelectPanel.transform, 1f);
        stageSlider.minValue = 1f;
        var gameOverPanel = Make("GameOverPanel", canvas);
        var endingPanel = Make("EndingPanel", canvas);
        var endingSelectionPanel = Make("EndingSelectionPanel", canvas);
        var passwordPanel = Make("PasswordPanel", canvas);
        var passwordInput = Make("PasswordInput", passwordPanel.transform).AddComponent<TMP_InputField>();
        var fadeOverlay = Make("FadeOverlay", canvas).AddComponent<Image>();
        // Alpha 0: the overlay starts fully see-through, and it is also switched off at the end.
        fadeOverlay.color = new Color(0f, 0f, 0f, 0f);
        var titlePanel = Make("TitlePanel", canvas);

        var mazeObj = Make("MazeApp");
        var maze = mazeObj.AddComponent<MazeAppScript>();
        maze.bgmSource = mazeObj.AddComponent<AudioSource>();
        maze.seSource = mazeObj.AddComponent<AudioSource>();
        maze.messageText = message;
        maze.player = player;
        maze.mainCamera = camera;
        maze.goalPrefab = goal;
        maze.enemyPrefabs = enemies;
        // Common and rare items float 0.5 up and spin at 100; the super-rare one sits lower at
        // 0.25 and turns at 30.
        maze.itemPrefab = Item("Item", prefabs.transform, 0.5f, 100f);
        maze.rareItemPrefab = Item("RareItem", prefabs.transform, 0.5f, 100f);
        maze.superRareItemPrefab = Item("SuperRareItem", prefabs.transform, 0.25f, 30f);
        maze.floatingTextPrefab = floatingText;
        maze.fireworksPrefab = Make("Fireworks", prefabs.transform);

        maze.hudPanelTMP = hud;
        maze.stageTextTMP = Text("StageText", hud.transform);
        maze.scoreTextTMP = Text("ScoreText", hud.transform);
        maze.powerTextTMP = Text("PowerText", hud.transform);
        maze.itemsTextTMP = Text("ItemsText", hud.transform);
        maze.powerSlider = SliderObject("PowerSlider", hud.transform, 0f);
        maze.heartImages = hearts;
        maze.heart10 = new Sprite { name = "heart10" };
        maze.heart05 = new Sprite { name = "heart05" };
        maze.heart00 = new Sprite { name = "heart00" };

        // Fields without public access go through Set by name; a misspelt name makes GetField
        // return null, and Build then fails with a NullReferenceException.
        Set(maze, "menuButtonObj", menuButton);
        maze.volumePanel = volumePanel;
        Set(maze, "volumePanelBgClickObj", volumePanelBg);
        maze.bgmSlider = bgmSlider;
        maze.seSlider = seSlider;
        maze.fullscreenButton = ButtonObject("FullscreenButton", volumePanel.transform);
        maze.exitFullscreenButton = ButtonObject("ExitFullscreenButton", volumePanel.transform);
        maze.stageSelectButton = ButtonObject("StageSelectButton", volumePanel.transform);
        maze.saveButton = ButtonObject("SaveButton", volumePanel.transform);
        maze.loadButton = ButtonObject("LoadButton", volumePanel.transform);
        maze.quitButton = ButtonObject("QuitButton", volumePanel.transform);
        maze.stageSelectPanel = stageSelectPanel;
        maze.stageSlider = stageSlider;
        maze.stageValueTextTMP = Text("StageValueText", stageSelectPanel.transform);
        Set(maze, "stageSelectStartButtonObj", ButtonObject("StageStartButton", stageSelectPanel.transform));
        Set(maze, "gameOverPanel", gameOverPanel);
        Set(maze, "retryButtonObj", ButtonObject("RetryButton", gameOverPanel.transform));
        Set(maze, "titleReturnButtonObj", ButtonObject("TitleReturnButton", gameOverPanel.transform));
        maze.endingPanel = endingPanel;
        maze.endingImage = Make("EndingImage", endingPanel.transform).AddComponent<Image>();
        maze.endingRightText = Text("EndingRightText", endingPanel.transform);
        maze.endingSlides = new[] { new Sprite { name = "EndingSlide1" }, new Sprite { name = "EndingSlide2" }, new Sprite { name = "EndingSlide3" } };
        maze.endingTexts = new[] { "Every maze has fallen into place.", "Thank you, little runner, for the long way home." };
        Set(maze, "endingSelectionPanel", endingSelectionPanel);
        Set(maze, "endingNextStageButtonObj", ButtonObject("EndingNextStageButton", endingSelectionPanel.transform));
        Set(maze, "endingTitleButtonObj", ButtonObject("EndingTitleButton", endingSelectionPanel.transform));
        maze.passwordPanel = passwordPanel;
        maze.passwordInputField = passwordInput;
        maze.fadeOverlay = fadeOverlay;

        Set(maze, "groundRenderer", groundRenderer);
        // Four skybox materials, all plain white; only their names tell them apart.
        Set(maze, "stageSkyboxes", new[] { Mat("SkyDay", Color.white), Mat("SkyEvening", Color.white), Mat("SkyNight", Color.white), Mat("SkyMorning", Color.white) });
        Set(maze, "directionalLight", light);

        // Each clip is silent and only its length counts: 60 s gives 2,646,000 samples at 44100
        // Hz, which is read back as a length of 60.
        maze.bgmOpening = Clip("bgmOpening", 60f);
        maze.bgmPlaying = Clip("bgmPlaying", 60f);
        maze.bgmGameOver = Clip("bgmGameOver", 30f);
        maze.bgmExtraStage = Clip("bgmExtraStage", 60f);
        maze.bgmCelebration = Clip("bgmCelebration", 30f);
        maze.bgmEnding = Clip("bgmEnding", 60f);
        maze.seStageClear = Clip("seStageClear", 2f);
        maze.seHop = Clip("seHop", 0.2f);
        maze.seJumpForPreview = Clip("seJumpForPreview", 0.4f);
        maze.seEnemyDefeat = Clip("seEnemyDefeat", 0.5f);
        maze.seMenuSelect = Clip("seMenuSelect", 0.1f);
        maze.seMazeDrop = Clip("seMazeDrop", 0.3f);

        // TitleScript shares the maze's object and receives the maze and the Button components
        // rather than the buttons' objects.
        var title = mazeObj.AddComponent<TitleScript>();
        Set(title, "mazeApp", maze);
        Set(title, "titlePanel", titlePanel);
        Set(title, "easyButton", ButtonObject("EasyButton", titlePanel.transform).GetComponent<Button>());
        Set(title, "hardButton", ButtonObject("HardButton", titlePanel.transform).GetComponent<Button>());

        // Switched off only after all their children exist and are wired. The canvas, HUD, title
        // panel and message text stay active, and the menu button was already turned off when it
        // was made.
        foreach (var panel in new[] { volumePanel, stageSelectPanel, gameOverPanel, endingPanel, endingSelectionPanel, fadeOverlay.gameObject }) {
            panel.SetActive(false);
        }
    }

    /// <summary>
    /// A null parent leaves the object at the root.
    /// </summary>
    private static GameObject Make(string name, Transform parent = null) {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent);
        return go;
    }

    /// <summary>
    /// UI text, for objects under the canvas.
    /// </summary>
    private static TMP_Text Text(string name, Transform parent) => Make(name, parent).AddComponent<TextMeshProUGUI>();

    /// <summary>
    /// Returns the object, not the Button; callers that need the Button itself look it up with
    /// GetComponent.
    /// </summary>
    private static GameObject ButtonObject(string name, Transform parent) {
        var go = Make(name, parent);
        go.AddComponent<Image>();
        go.AddComponent<Button>();
        return go;
    }

    /// <summary>
    /// Sets only the value; callers change the range afterwards.
    /// </summary>
    private static Slider SliderObject(string name, Transform parent, float value) {
        var go = Make(name, parent);
        go.AddComponent<Image>();
        var slider = go.AddComponent<Slider>();
        slider.value = value;
        return slider;
    }

    /// <summary>
    /// A trigger sphere, so the player gets OnTriggerEnter rather than a collision; the material
    /// takes the item's name.
    /// </summary>
    private static GameObject Item(string name, Transform parent, float heightOffset, float rotationSpeed) {
        var item = Make(name, parent);
        var script = item.AddComponent<ItemScript>();
        script.heightOffset = heightOffset;
        script.rotationSpeed = rotationSpeed;
        item.AddComponent<SphereCollider>().isTrigger = true;
        item.AddComponent<MeshRenderer>().sharedMaterial = Mat(name, Color.white);
        return item;
    }

    /// <summary>
    /// A new material on every call, so two materials with the same name are still separate
    /// objects.
    /// </summary>
    private static Material Mat(string name, Color color) => new Material(Shader.Find("Standard")) { name = name, color = color };

    /// <summary>
    /// Mono, 44100 Hz, not streamed; the sample count is truncated, so 0.1 s gives 4410 and 0.2 s
    /// gives 8820.
    /// </summary>
    private static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

    /// <summary>
    /// Looks the field up on the object's own runtime type, public or not; a private field declared
    /// in a base class is not found.
    /// </summary>
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
}
