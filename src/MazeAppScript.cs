/*
 * Runs a maze game from one component: it generates a random grid maze for each stage, places
 * walls, the goal, enemies and items, tracks power and score, and drives menus, saves, transitions
 * and endings. StartStage clears the old objects, builds the new grid through CreateMazeData and
 * auto-saves it. NormalStageStartSequence or CelebrationRoutine then drops the walls and goal into
 * place and calls ReSet, which clears endFlg so that IsEnd reports play as running. Reaching the
 * goal calls GoodEnd, which later calls NextStage to choose the next stage, an extra stage or an
 * ending; running out of power calls BadEnd. Update sends input to whichever modal state is
 * active, and saves are JSON files kept per mode, plus one shared progress file.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class MazeAppScript : MonoBehaviour
{
    public TMP_Text messageText;
    public GameObject panel;

    /// <summary>
    /// initialPower is the starting power of every stage and the cap that AddItemEffect clamps to,
    /// and StartStage also makes it the power slider's maximum. The heart display reads power on a
    /// 0 to 100 scale, with five hearts of 20 points each.
    /// </summary>
    [Header("Basic Game Settings")]
    public int initialPower = 100;
    public int damagePerHit = 10;

    [Header("Player & Object Settings")]
    public GameObject player;
    public GameObject goalPrefab;
    public GameObject[] enemyPrefabs;
    public GameObject wallPrefab;
    public GameObject itemPrefab;      // ノーマルアイテム
    public GameObject rareItemPrefab;  // レアアイテム
    public GameObject superRareItemPrefab; // スーパーレアアイテム

    /// <summary>
    /// Stage size grows linearly: size = baseSize + (stage - 1) * sizeIncrement, and the square
    /// grid is size * 4 + 1 cells wide. With the defaults, stage 1 gives size 7 and a 29-cell grid,
    /// and stage 12 gives size 18 and a 73-cell grid. The same size limits which cells enemies and
    /// items may use.
    /// </summary>
    [Header("Stage Progression Settings")]
    public int baseSize = 7;
    public int sizeIncrement = 1;
    /// <summary>
    /// Enemy and item targets follow the same linear rule, so with the defaults stage 5 aims for 2
    /// + 4 * 1 = 6 enemies and 3 + 4 * 1 = 7 items. These are only targets, because placement gives
    /// up after 500 random tries.
    /// </summary>
    public int baseEnemyCount = 2;
    public int enemyCountIncrement = 1;
    public int baseItemCount = 3;
    public int itemCountIncrement = 1;

    /// <summary>
    /// EASY enemy speed is baseEnemySpeed + (stage - 1) * enemySpeedIncrement, so stage 3 gives 2.0
    /// + 2 * 0.5 = 3.0. The rotation speed below is passed to enemies in every mode, extra stages
    /// included.
    /// </summary>
    [Header("EASYモード用の設定")]
    public float baseEnemySpeed = 2.0f;
    public float enemySpeedIncrement = 0.5f;
    public float enemyRotationSpeed = 10.0f;

    /// <summary>
    /// HARD enemy speed uses the same linear rule with these values, so stage 3 gives 3.5 + 2 * 0.5
    /// = 4.5. isHardMode picks which pair SetupEnemies and both load methods use.
    /// </summary>
    [Header("HARDモード用の設定")]
    public float hardEnemySpeed = 3.5f;
    public float hardSpeedIncrement = 0.5f;
    /// <summary>
    /// Despite the HARD header, the wobble values reach only enemies created by
    /// SpawnSingleExtraEnemy, which means extra-stage enemies.
    /// </summary>
    public float hardEnemyWobbleSpeed = 3.0f;
    public float hardEnemyWobbleWidth = 2.5f;

    /// <summary>
    /// Extra-stage enemies all move at this fixed speed, whatever the stage number, instead of
    /// using the per-stage formulas above.
    /// </summary>
    [Header("Extra Stage Settings")]
    public float extraEnemySpeed = 2.5f;
    /// <summary>
    /// This is passed to each extra-stage enemy through SetTriggerDistance; normal-stage enemies
    /// never receive it.
    /// </summary>
    public float enemyTriggerDistance = 8.0f;
    /// <summary>
    /// This is the number of seconds, in scaled time, that SpawnExtraEnemyRoutine waits before each
    /// added enemy once the intro is over.
    /// </summary>
    public float extraEnemySpawnInterval = 5.0f;
    
    /// <summary>
    /// This is the minimum flat XZ distance of a spawn cell from the player and from the goal for
    /// enemies, and from the goal for items; items have no separate setting. A candidate cell
    /// closer than this is skipped, but it still uses up one of the 500 tries.
    /// </summary>
    [Header("Enemy Safety Settings")]
    public float enemySpawnMinDistance = 10.0f;
    /// <summary>
    /// This is passed, together with the goal transform, to each normal-stage and extra-stage enemy
    /// through SetGoalInfo.
    /// </summary>
    public float enemyGoalAvoidanceDistance = 4.0f;

    /// <summary>
    /// currentStage is the 1-based stage number and stays 0 until the first StartStage. Every
    /// per-stage formula uses stage - 1, and an extra stage takes the number after the stage that
    /// unlocked it.
    /// </summary>
    [Header("Runtime Status (View Only)")]
    public int currentStage = 0;
    /// <summary>
    /// Item pickups raise power up to initialPower, and LossPower lowers it with no floor, so it
    /// can go below zero.
    /// </summary>
    public int power = 100;
    public int totalScore = 0;
    public int itemsRemaining = 0;
    public bool isHardMode = false; // EASYかHARDかのフラグ
    public bool isExtraStage = false;
    /// <summary>
    /// These are the sector counters for the HARD extra-stage test. SetupEnemies counts spawns and
    /// AddEnemyDefeatScore counts defeats, both only on HARD normal stages. NextStage grants an
    /// extra stage when defeats reach spawns at a checkpoint, and the counters are cleared when a
    /// checkpoint fails or after the extra stage.
    /// </summary>
    public int totalEnemiesSpawnedInSector = 0;
    public int totalEnemiesDefeatedInSector = 0;

    /// <summary>
    /// This is the highest stage the stage-select slider allows in each mode, unless the 7777 entry
    /// overrides it. NextStage raises it to one past any newly cleared stage and writes it to the
    /// shared progress file.
    /// </summary>
    private int maxStageEasy = 1; // EASYモードのステージ開放管理
    private int maxStageHard = 1; // HARDモードのステージ開放管理
    /// <summary>
    /// These are the best scores per mode, loaded from the progress file in Start. UpdateHUD shows
    /// the larger of the record and the running score, and CheckAndSaveHighScore writes a new best.
    /// </summary>
    private int highScoreEasy = 0;
    private int highScoreHard = 0;
    /// <summary>
    /// rnd is seeded from the tick count in Start and used for the maze layout, the goal side,
    /// spawn cells and item rarity. Visual randomness, such as drop delays and ending placement,
    /// uses UnityEngine.Random instead.
    /// </summary>
    private System.Random rnd;
    /// <summary>
    /// endFlg is true whenever play must be held: before a stage intro finishes, after game over
    /// and during endings. IsEnd combines it with isGoalSequence, and only ReSet clears it.
    /// </summary>
    private bool endFlg = true;
    /// <summary>
    /// This holds the score at the start of the current stage. StartStage reverts totalScore to it
    /// when the same stage number starts again, so a restart drops the points earned in the failed
    /// attempt.
    /// </summary>
    private int scoreAtStageStart = 0;
    /// <summary>
    /// CreateMazeObjects creates this lazily when no wall prefab is assigned, and every generated
    /// wall piece then shares it.
    /// </summary>
    private Material wallMat;

    [Header("Sound Settings")]
    public AudioSource bgmSource; // BGM再生用
    public AudioSource seSource;  // SE再生用
    
    /// <summary>
    /// Each BGM entry is a per-clip factor. PlayBGM computes the final volume as BGM slider value
    /// times this factor times bgmCategoryFactor, for example 0.8 * 0.5 * 1.0 = 0.4.
    /// </summary>
    [Range(0f, 1f)]
    public float volBgmOpening = 0.5f;    // タイトル画面 BGM
    [Range(0f, 1f)]
    public float volBgmPlaying = 0.5f;    // プレイ中 BGM（共通）
    [Range(0f, 1f)]
    public float volBgmGameOver = 0.5f;   // ゲームオーバー BGM
    [Range(0f, 1f)]
    public float volBgmExtraStage = 0.5f; // エクストラステージ BGM

    /// <summary>
    /// This is the one-shot volume scale for the stage-clear sound; the actual loudness also
    /// depends on seSource.volume, which the SE slider sets.
    /// </summary>
    [Range(0f, 1f)]
    public float volSeStageClear = 0.8f;   // ステージクリア SE
    /// <summary>
    /// These scale the hop sound during the goal walk and the jump sound played as a preview while
    /// the SE slider moves.
    /// </summary>
    public float volHopMultiplier = 0.3f;
    public float volJumpMultiplier = 0.8f;

    public AudioClip bgmOpening;
    public AudioClip bgmPlaying;
    public AudioClip bgmGameOver;
    public AudioClip bgmExtraStage;
    public AudioClip seStageClear;
    public AudioClip seHop;
    public AudioClip seJumpForPreview;
    
    private bool isOpening = true;

    [Header("UI & Effect Prefabs")]
    public GameObject floatingTextPrefab;
    /// <summary>
    /// enemyDefeatScore is the number of points AddEnemyDefeatScore adds per defeated enemy; the
    /// defeat sound below plays at the same time.
    /// </summary>
    [Header("Enemy Defeat Settings")]
    public int enemyDefeatScore = 50;
    [Range(0f, 1f)]
    public float volSeEnemyDefeat = 0.8f;
    public AudioClip seEnemyDefeat;

    [Header("Setting Panel UI")]
    public GameObject volumePanel;
    public Slider bgmSlider;
    public Slider seSlider;
    public GameObject stageSelectButton;
    public GameObject saveButton;
    public GameObject loadButton;

    /// <summary>
    /// Update toggles the password panel with the P key and pauses time while it is open. Submitted
    /// entries go to OnPasswordEntered.
    /// </summary>
    [Header("Debug & Extra Settings")]
    public GameObject passwordPanel;
    public TMP_InputField passwordInputField;
    /// <summary>
    /// Only the 7777 entry sets this; it raises the stage-select cap to 99 for the rest of the
    /// scene.
    /// </summary>
    private bool isCheatStageUnlock = false;
    public GameObject fullscreenButton;
    public GameObject exitFullscreenButton;
    public GameObject quitButton;
    
    [Header("UI Visual Settings")]
    [SerializeField] private Color normalColor = Color.white;
    [SerializeField] private Color selectedColor = Color.yellow;
    
    public AudioClip seMenuSelect; // カーソル移動音
    /// <summary>
    /// This is the settings cursor, 0 to 7 in the order BGM slider, SE slider, fullscreen,
    /// windowed, stage select, save, load and quit. Keyboard, pad and mouse hover all write it, and
    /// UpdateSliderScale draws it.
    /// </summary>
    private int selectedSliderIndex = 0;
    private bool isSettingOpen = false;
    /// <summary>
    /// Every menu handler shares this debounce timer. It counts down in unscaled time because the
    /// menus run while Time.timeScale is 0.
    /// </summary>
    private float inputTimer = 0f;

    [SerializeField] private GameObject menuButtonObj;
    [SerializeField] private GameObject volumePanelBgClickObj;
    
    /// <summary>
    /// Start captures these original scales. Highlighting always multiplies them by 1.1 rather than
    /// the current scale, so repeated selection never makes a control grow further.
    /// </summary>
    private Vector3 menuBtnInitScale = Vector3.one;
    private Vector3 bgmSliderInitScale = Vector3.one;
    private Vector3 seSliderInitScale = Vector3.one;
    private Vector3 stageSelectBtnInitScale = Vector3.one;
    private Vector3 saveBtnInitScale = Vector3.one;
    private Vector3 loadBtnInitScale = Vector3.one;
    private Vector3 fullscreenBtnInitScale = Vector3.one;
    private Vector3 exitFullscreenBtnInitScale = Vector3.one;
    private Vector3 quitBtnInitScale = Vector3.one;
    private Vector3 stageSliderInitScale = Vector3.one;
    private Vector3 stageStartBtnInitScale = Vector3.one;
    private Vector3 gameOverRetryBtnInitScale = Vector3.one;
    private Vector3 gameOverTitleBtnInitScale = Vector3.one;
    private Vector3 endingNextStageBtnInitScale = Vector3.one;
    private Vector3 endingTitleBtnInitScale = Vector3.one;
    
    // ステージ選択用
    [Header("Stage Select Panel UI Extension")]
    [SerializeField] private GameObject stageSelectStartButtonObj;
    /// <summary>
    /// This is the stage chosen in the stage-select panel. The pad handler and the slider's range
    /// keep it between 1 and the unlocked maximum.
    /// </summary>
    private int tempSelectedStage = 1;

    /// <summary>
    /// These are modal flags: while either selection is active, Update gives all input to its
    /// handler and skips everything else, including the P and Start keys.
    /// </summary>
    private bool isGameOverSelection = false;
    private int gameOverSelectIndex = 0;
    private bool isEndingSelection = false;
    private int endingSelectIndex = 0;

    [Header("Game Over Panel UI Extension")]
    [SerializeField] private GameObject gameOverPanel;
    [SerializeField] private GameObject retryButtonObj;
    [SerializeField] private GameObject titleReturnButtonObj;

    [Header("Ending Panel UI Extension")]
    [SerializeField] private GameObject endingSelectionPanel;
    [SerializeField] private GameObject endingNextStageButtonObj;
    [SerializeField] private GameObject endingTitleButtonObj;
    
    /// <summary>
    /// The category factors multiply every BGM or SE volume on top of the sliders and per-clip
    /// factors; the SE factor also reaches the player's own audio source.
    /// </summary>
    [Header("Master Volume Balance")]
    [Range(0f, 2f)] public float bgmCategoryFactor = 1.0f; // BGM全体の音量補正
    [Range(0f, 2f)] public float seCategoryFactor = 1.0f;  // SE全体の音量補正

    /// <summary>
    /// PlayBGM stores the per-clip factor of the BGM now playing here, so later BGM slider changes
    /// keep that clip's balance.
    /// </summary>
    private float currentBgmMultiplier = 1.0f; // 現在再生中BGMの倍率（Volumeスライダー反映用）

    /// <summary>
    /// Item rarity is rolled as follows: a rnd.Next(100) result below superRareRate gives super
    /// rare, below superRareRate + rareRate gives rare, and anything else gives normal. With 5 and
    /// 20, rolls 0 to 4 are super rare, 5 to 24 rare and 25 to 99 normal.
    /// </summary>
    [Header("Item Balancing Settings")]
    [Range(0, 100)] public int superRareRate = 5; // スーパーレア出現率 (5%)
    [Range(0, 100)] public int rareRate = 20;      // レア出現率 (20%)

    [Header("Normal Item Stats")]
    public int normalRecovery = 20; // ノーマル回復量
    public int normalScore = 10;     // ノーマルスコア

    [Header("Rare Item Stats")]
    public int rareRecovery = 40;   // レア回復量
    public int rareScore = 50;       // レアスコア

    [Header("Super Rare Item Stats")]
    public int superRareRecovery = 100; // スーパーレア回復量
    public int superRareScore = 200;     // スーパーレアスコア

    /// <summary>
    /// This is the length in seconds of each fade of the black overlay in transitions, endings and
    /// slides.
    /// </summary>
    public float fadeDuration = 0.8f;

    /// <summary>
    /// This is the wall grid of the current stage, indexed [x, z], with true meaning wall. It is
    /// cloned before items mark their cells, so saves hold walls only. Save, auto-save and load
    /// flatten it with x as the outer loop and z as the inner loop.
    /// </summary>
    private bool[,] currentMazeData;
    /// <summary>
    /// This is the side length of currentMazeData. Loads restore it from the save and use it for
    /// the floor size, and the endings use it for placement.
    /// </summary>
    public int currentMazeW;

    [Header("Stage Select Panel UI")]
    public GameObject stageSelectPanel;
    public Slider stageSlider;
    public TMP_Text stageValueTextTMP;
    /// <summary>
    /// While this is true, Update sends input to HandleStageSelectControl; time stays paused from
    /// the settings panel that opened it.
    /// </summary>
    private bool isStageSelectOpen = false;
    private int stageSelectIndex = 0; // 0: Slider, 1: Start

    [Header("New HUD UI (TextMeshPro)")]
    public GameObject hudPanelTMP;
    public TMP_Text scoreTextTMP;
    public TMP_Text powerTextTMP;
    public TMP_Text itemsTextTMP;
    public TMP_Text stageTextTMP;
    public Slider powerSlider;

    /// <summary>
    /// UpdateHUD updates the hearts only when exactly five images are assigned.
    /// </summary>
    [Header("Heart HUD Settings")]
    public Image[] heartImages; // 5個のハートImage
    public Sprite heart10;
    public Sprite heart05;
    public Sprite heart00;

    /// <summary>
    /// This is the item total of the current stage, used in the HUD's collected-over-total figure.
    /// It comes from the number of items SetupItems actually spawned, not the target.
    /// </summary>
    private int totalItemsInStage = 0;

    [Header("Goal Sequence Settings")]
    public Camera mainCamera;
    /// <summary>
    /// This is true from GoodEnd until the next StartStage or ending. While it is set, Update
    /// drives the automatic exit walk and IsEnd reports the stage as over.
    /// </summary>
    private bool isGoalSequence = false;
    /// <summary>
    /// CreateMazeData or a load sets this goal transform. Its up axis, flattened onto the ground,
    /// gives the exit direction for the goal walk and the debug jumps.
    /// </summary>
    private Transform activeGoalT;
    /// <summary>
    /// This counts the seconds since GoodEnd in scaled time; the phases of the goal walk and the
    /// door opening are timed against it.
    /// </summary>
    private float autoHopTimer = 0f;

    /// <summary>
    /// fadeOverlay is a black full-screen image whose alpha the transitions animate;
    /// NormalStageStartSequence waits for it to clear before showing the intro text.
    /// </summary>
    [Header("Transition Settings")]
    public Image fadeOverlay;
    
    /// <summary>
    /// CreateMazeData and both loads scale and centre this floor renderer under the grid.
    /// </summary>
    [Header("Ground Settings")]
    [SerializeField] private Renderer groundRenderer;

    /// <summary>
    /// Skyboxes rotate with the stage using index (stage - 1) % length, so with three materials
    /// stage 5 uses index 1.
    /// </summary>
    [Header("Skybox Settings")]
    [SerializeField] private Material[] stageSkyboxes; // 各ステージ用のスカイボックス（ローテーション）
    
    /// <summary>
    /// The light settings cycle every four stages: stage 1 is day, 2 evening, 3 night, 4 morning,
    /// and stage 5 is day again. The same switch appears in StartStage and in both loads.
    /// </summary>
    [Header("Dynamic Lighting Settings")]
    [SerializeField] private Light directionalLight;
    [SerializeField] private float intensityDay = 1.0f;
    [SerializeField] private float intensityEvening = 0.7f;
    [SerializeField] private float intensityNight = 0.2f;
    [SerializeField] private float intensityMorning = 0.6f;
    
    [Header("Dynamic Lighting Color Settings")]
    [SerializeField] private Color colorDay = Color.white;
    [SerializeField] private Color colorEvening = new Color(1.0f, 0.4f, 0.1f); // 夕暮れの橙色
    [SerializeField] private Color colorNight = new Color(0.2f, 0.3f, 0.6f);   // 夜の青色
    [SerializeField] private Color colorMorning = new Color(1.0f, 0.6f, 0.5f); // 朝のピンク色

    /// <summary>
    /// Every stageCelebrationInterval-th stage clear shows the fireworks celebration before the
    /// next stage, and a value of 0 or less turns it off. With 4, clearing stages 4, 8, 16 and so
    /// on celebrates, unless NextStage first branches to an ending or an extra stage.
    /// </summary>
    [Header("Celebration Settings")]
    public int stageCelebrationInterval = 4;
    public GameObject fireworksPrefab;
    public AudioClip bgmCelebration;
    [Range(0f, 1f)]
    public float volBgmCelebration = 0.5f;

    /// <summary>
    /// The ending music plays once, without looping, during the slideshow; the slides and the texts
    /// run as two parallel sequences.
    /// </summary>
    [Header("Ending & Slideshow Settings")]
    public AudioClip bgmEnding;
    [Range(0f, 1f)]
    public float volBgmEnding = 0.5f;
    public float slideDuration = 3.0f;
    public GameObject endingPanel;
    public Image endingImage;
    public Sprite[] endingSlides;
    public TMP_Text endingRightText;
    public float endingFireworksInterval = 0.8f;
    [TextArea(2, 5)]
    public string[] endingTexts;
    public float textDisplayDuration = 4.0f;
    public float textFadeDuration = 1.0f;
    /// <summary>
    /// SlideshowTextRoutine sets this when its last text fades out, and SlideshowEndingRoutine
    /// polls it before showing the closing menu.
    /// </summary>
    private bool isTextSlideshowFinished = false;

    public AudioClip seMazeDrop;
    /// <summary>
    /// Walls and the goal are created dropHeight above their final height, and AnimateMazeInRoutine
    /// lowers them by exactly this amount, so the two must stay equal. Items and enemies are placed
    /// at their final heights.
    /// </summary>
    [Header("Maze Spawn Animation Settings")]
    public float dropHeight = 20f;
    public float dropDuration = 0.5f;
    /// <summary>
    /// Each falling object starts after a random delay of up to this value, so the whole drop lasts
    /// maxRandomDelay + dropDuration, 1.5 seconds with the defaults.
    /// </summary>
    public float maxRandomDelay = 1.0f;
    
    /// <summary>
    /// This list holds the objects waiting for the drop animation: always the goal, and the wall
    /// pieces only on normal stages, so extra-stage walls keep their raised position.
    /// CreateMazeData and the loads clear it before filling it again.
    /// </summary>
    private List<Transform> fallingObjects = new List<Transform>();

    /// <summary>
    /// Returns true while either the settings panel or the password panel is open.
    /// </summary>
    public bool IsSettingOpen()
    {
        bool isPasswordOpen = passwordPanel != null && passwordPanel.activeSelf;
        return isSettingOpen || isPasswordOpen;
    }

    /// <summary>
    /// Start sets up runtime state once: it seeds the generator, hides the panels, loads unlocks
    /// and high scores, records button scales and wires the click and hover handlers, then starts
    /// the opening BGM. It builds no stage, and endFlg stays true until a stage intro calls ReSet.
    /// </summary>
    void Start()
    {
        rnd = new System.Random(System.Environment.TickCount);
        if (panel != null) panel.SetActive(false);
        if (gameOverPanel != null) gameOverPanel.SetActive(false);
        if (hudPanelTMP != null) hudPanelTMP.SetActive(false);
        
        // This runs before any stage so that unlocks and records are ready for stage select and
        // the HUD.
        LoadSystemData();

        totalScore = 0;
        scoreAtStageStart = 0;
        isOpening = false;
        endFlg = true;

        if (messageText != null) 
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        // --- スケールの初期状態記憶 ---
        if (menuButtonObj != null) menuBtnInitScale = menuButtonObj.transform.localScale;
        if (bgmSlider != null) bgmSliderInitScale = bgmSlider.transform.localScale;
        if (seSlider != null) seSliderInitScale = seSlider.transform.localScale;
        if (stageSelectButton != null) stageSelectBtnInitScale = stageSelectButton.transform.localScale;
        if (saveButton != null) saveBtnInitScale = saveButton.transform.localScale;
        if (loadButton != null) loadBtnInitScale = loadButton.transform.localScale;
        if (fullscreenButton != null) fullscreenBtnInitScale = fullscreenButton.transform.localScale;
        if (exitFullscreenButton != null) exitFullscreenBtnInitScale = exitFullscreenButton.transform.localScale;
        if (quitButton != null) quitBtnInitScale = quitButton.transform.localScale;
        if (stageSlider != null) stageSliderInitScale = stageSlider.transform.localScale;
        if (stageSelectStartButtonObj != null) stageStartBtnInitScale = stageSelectStartButtonObj.transform.localScale;
        if (retryButtonObj != null) gameOverRetryBtnInitScale = retryButtonObj.transform.localScale;
        if (titleReturnButtonObj != null) gameOverTitleBtnInitScale = titleReturnButtonObj.transform.localScale;
        if (endingNextStageButtonObj != null) endingNextStageBtnInitScale = endingNextStageButtonObj.transform.localScale;
        if (endingTitleButtonObj != null) endingTitleBtnInitScale = endingTitleButtonObj.transform.localScale;

        // --- ホバーイベントの登録 ---
        if (menuButtonObj != null)
        {
            // Hover index -1 marks the menu button, whose enter and exit handlers only scale and
            // tint it. Indices 0 to 7 are the settings entries, 0 and 1 are reused for the
            // stage-select slider and start button, 10 and 11 are the game-over buttons, and 20
            // and 21 are the ending buttons. The hover handler tells the reused indices apart by
            // which panel is open.
            AddHoverEvent(menuButtonObj, -1);
            Button btn = menuButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(ToggleMenuPanel);
        }

        if (bgmSlider != null)
        {
            AddHoverEvent(bgmSlider.gameObject, 0);
            bgmSlider.onValueChanged.AddListener(OnBgmSliderDragged);
        }
        if (seSlider != null)
        {
            AddHoverEvent(seSlider.gameObject, 1);
            seSlider.onValueChanged.AddListener(OnSeSliderDragged);
        }
        
        if (fullscreenButton != null)
        {
            AddHoverEvent(fullscreenButton, 2);
            Button btn = fullscreenButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnFullscreenButtonClicked);
        }
        if (exitFullscreenButton != null)
        {
            AddHoverEvent(exitFullscreenButton, 3);
            Button btn = exitFullscreenButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnExitFullscreenButtonClicked);
        }
        if (stageSelectButton != null)
        {
            AddHoverEvent(stageSelectButton, 4);
            Button btn = stageSelectButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnStageSelectButtonClicked);
        }
        if (saveButton != null)
        {
            AddHoverEvent(saveButton, 5);
            Button btn = saveButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnSaveButtonClicked);
        }
        if (loadButton != null)
        {
            AddHoverEvent(loadButton, 6);
            Button btn = loadButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnLoadButtonClicked);
        }
        if (quitButton != null)
        {
            AddHoverEvent(quitButton, 7);
            Button btn = quitButton.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnQuitButtonClicked);
        }
        if (stageSlider != null)
        {
            // This uses the same index 0 as the BGM slider. The hover handler checks the
            // stage-select flag first, so while stage select is open index 0 selects its slider.
            AddHoverEvent(stageSlider.gameObject, 0);
            stageSlider.onValueChanged.AddListener(OnStageSliderDragged);
        }
        if (stageSelectStartButtonObj != null)
        {
            AddHoverEvent(stageSelectStartButtonObj, 1);
            Button btn = stageSelectStartButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnStageStartButtonClicked);
        }
        if (retryButtonObj != null)
        {
            AddHoverEvent(retryButtonObj, 10);
            Button btn = retryButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnGameOverRetryButtonClicked);
        }
        if (titleReturnButtonObj != null)
        {
            AddHoverEvent(titleReturnButtonObj, 11);
            Button btn = titleReturnButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnGameOverTitleButtonClicked);
        }
        if (endingNextStageButtonObj != null)
        {
            AddHoverEvent(endingNextStageButtonObj, 20);
            Button btn = endingNextStageButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnEndingNextStageButtonClicked);
        }
        if (endingTitleButtonObj != null)
        {
            AddHoverEvent(endingTitleButtonObj, 21);
            Button btn = endingTitleButtonObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnEndingTitleButtonClicked);
        }

        if (volumePanelBgClickObj != null)
        {
            Button btn = volumePanelBgClickObj.GetComponent<Button>();
            if (btn != null) btn.onClick.AddListener(OnVolumePanelBgClicked);
        }

        if (passwordInputField != null)
        {
            passwordInputField.onSubmit.AddListener(OnPasswordEntered);
        }
        if (passwordPanel != null) passwordPanel.SetActive(false);

        // These set the initial volumes from the sliders' starting values. The BGM value here
        // leaves out the per-clip factor; PlayBGM at the end of Start sets the volume again with
        // the opening clip's factor.
        if (bgmSlider != null)
        {
            bgmSource.volume = bgmSlider.value * bgmCategoryFactor;
        }
        if (seSlider != null)
        {
            float initialSeVol = seSlider.value * seCategoryFactor;
            seSource.volume = initialSeVol;
            if (player != null)
            {
                // The player's component has its own SE source, which is kept at the same volume
                // as seSource here and whenever the SE slider changes.
                PiyoKoroScript1 hop = player.GetComponent<PiyoKoroScript1>();
                if (hop != null && hop.seSource != null) hop.seSource.volume = initialSeVol;
            }
        }
        
        // --- 起動時のBGM再生 ---
        PlayBGM(bgmOpening, volBgmOpening);
    }

    /// <summary>
    /// Update runs every frame. The game-over and ending selections take all input and return
    /// first. Otherwise P toggles the password panel and Start toggles the menu, and then at most
    /// one of settings input, stage-select input or the goal walk runs.
    /// </summary>
    void Update()
    {
        if (isGameOverSelection)
        {
            HandleGameOverControl();
            return;
        }

        if (isEndingSelection)
        {
            HandleEndingControl();
            return;
        }

        // P opens the password panel with an empty, focused field and pauses time. Closing it
        // resumes time only when neither menu panel still needs the pause.
        if (Input.GetKeyDown(KeyCode.P) && passwordPanel != null)
        {
            bool isCurrentlyActive = passwordPanel.activeSelf;
            passwordPanel.SetActive(!isCurrentlyActive);
            
            if (!isCurrentlyActive && passwordInputField != null)
            {
                passwordInputField.text = "";
                passwordInputField.ActivateInputField();
            }

            if (!isCurrentlyActive) Time.timeScale = 0f;
            else if (!isSettingOpen && !isStageSelectOpen) Time.timeScale = 1f;
        }

        // Startボタン（JoystickButton7）でポーズメニューのON/OFF
        if (Input.GetKeyDown(KeyCode.JoystickButton7))
        {
            ToggleMenuPanel();
        }

        // --- 各パネルの開閉状態に応じた操作のハンドリング ---
        if (isSettingOpen)
        {
            HandleVolumeControl();
        }
        else if (isStageSelectOpen)
        {
            HandleStageSelectControl();
        }
        else if (isGoalSequence && activeGoalT != null && player != null)
        {
            // The goal walk runs in scaled time. For the first 1.2 seconds the target is 1.5 units
            // in front of the goal along the exit direction, and each frame the player closes 5 *
            // deltaTime of the remaining gap. After that the target moves outward at 2 units per
            // second, so at autoHopTimer 2.2 it lies 0.5 units past the goal's position.
            autoHopTimer += Time.deltaTime;
            
            float alignTime = 1.2f;

            // The exit direction is the goal's local up axis with its height removed. If that axis
            // is vertical, the vector becomes zero and the rotation step below is skipped.
            Vector3 forward = activeGoalT.up;
            forward.y = 0;        
            forward.Normalize();

            float moveOutTime = Mathf.Max(0f, autoHopTimer - alignTime);
            float extraDist = moveOutTime * 2.0f; 
            Vector3 targetPos = activeGoalT.position - (forward * 1.5f) + (forward * extraDist);

            Vector3 currentPos = player.transform.position;
            currentPos.y = 0f;
            
            targetPos.y = 0f; 
            // Only X and Z are eased; the height is set separately so that the hops do not
            // interfere with the interpolation.
            Vector3 newFlatPos = Vector3.Lerp(currentPos, targetPos, Time.deltaTime * 5f);

            float jumpHeight = 0f;
            if (autoHopTimer > alignTime)
            {
                float timeSinceJump = autoHopTimer - alignTime;
                float jumpDuration = 0.3f;
                // The hop curve is |sin(t * PI / 0.3)| * 0.6, one bounce every 0.3 seconds peaking
                // at 0.6 units; at t = 0.075 the height is sin(PI / 4) * 0.6, about 0.42. The hop
                // sound plays near the ground only when seSource is idle, so the sounds do not
                // stack.
                jumpHeight = Mathf.Abs(Mathf.Sin(timeSinceJump * (Mathf.PI / jumpDuration))) * 0.6f;

                if (jumpHeight < 0.05f && !seSource.isPlaying && seHop != null)
                {
                    seSource.PlayOneShot(seHop, volHopMultiplier);
                }
            }

            // 0.9 is the standing height that spawns and restores also use.
            player.transform.position = new Vector3(newFlatPos.x, 0.9f + jumpHeight, newFlatPos.z);
            
            if (forward != Vector3.zero)
            {
                Quaternion targetRotation = Quaternion.LookRotation(forward);
                player.transform.rotation = Quaternion.Slerp(player.transform.rotation, targetRotation, Time.deltaTime * 5f);
            }

            Vector3 focusPoint = player.transform.position;
            focusPoint.y = 0.9f;

            // The camera target is 4 units behind the player along the exit direction and 2.5
            // units up. Each frame the camera moves 3 * deltaTime of the way toward it, and it
            // looks at a point 0.5 above the player's standing height.
            Vector3 viewOffset = (focusPoint - (forward * 4.0f)) + (Vector3.up * 2.5f);
            
            mainCamera.transform.position = Vector3.Lerp(
                mainCamera.transform.position,
                viewOffset,
                Time.deltaTime * 3f
            );
            
            mainCamera.transform.LookAt(focusPoint + (Vector3.up * 0.5f));

            // From 1 second on, Open is called on the goal's door every frame. NextStage, called
            // through GoodEnd's five-second Invoke, ends the walk.
            if (autoHopTimer >= 1.0f)
            {
                GoalDoorScript doorScript = activeGoalT.GetComponentInChildren<GoalDoorScript>();
                if (doorScript != null)
                {
                    doorScript.Open(); 
                }
            }
            return;
        }
    }

    /// <summary>
    /// StartStage builds and starts a stage, and the order of its steps matters: state reset, score
    /// bookkeeping, sky and light, maze rebuild, power and HUD, auto-save, and finally the intro.
    /// With isCelebration true, the intro is left to CelebrationRoutine, which
    /// TransitionToNextStageRoutine starts after its fade.
    /// </summary>
    public void StartStage(int stage, bool isCelebration = false)
    {
        isGoalSequence = false; 
        // This clears any pause left by menus or game over, because the intro's waits use scaled
        // time.
        Time.timeScale = 1f;
        if (menuButtonObj != null) menuButtonObj.SetActive(false);

        if (mainCamera != null)
        {
            // This re-enables every script on the camera, undoing GoodEnd and the endings, which
            // disable the camera's scripts so they can control its position.
            MonoBehaviour[] cameraScripts = mainCamera.GetComponents<MonoBehaviour>();
            foreach (var script in cameraScripts) script.enabled = true;
        }
        RenderSettings.fog = false; 
        if (bgmSource != null) bgmSource.Stop();
        
        if (messageText != null) 
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
        
        // The same stage number means a restart, so the score returns to its value at the stage
        // start. A new number records the current score as the new base; for example, clearing
        // stage 3 with 500 points makes 500 the base for stage 4.
        if (stage == currentStage) totalScore = scoreAtStageStart;
        else scoreAtStageStart = totalScore;

        currentStage = stage; 
        // Play stays held until the intro sequence calls ReSet.
        endFlg = true;

        // ステージ番号に応じてスカイボックスを順番に切り替える
        if (stageSkyboxes != null && stageSkyboxes.Length > 0)
        {
            int skyboxIndex = (stage - 1) % stageSkyboxes.Length;
            if (stageSkyboxes[skyboxIndex] != null)
                RenderSettings.skybox = stageSkyboxes[skyboxIndex];
        }

        // 4ステージ周期で平行光の方向・色・強さ・影設定を切り替える
        if (directionalLight != null)
        {
            int lightIDIndex = (stage - 1) % 4;

            if (lightIDIndex == 0)
            {
                // 昼
                directionalLight.transform.rotation = Quaternion.Euler(70f, 0f, 0f);
                directionalLight.color = colorDay;
                directionalLight.intensity = intensityDay;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightIDIndex == 1)
            {
                // 夕方
                directionalLight.transform.rotation = Quaternion.Euler(20f, 90f, 0f);
                directionalLight.color = colorEvening;
                directionalLight.intensity = intensityEvening;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightIDIndex == 2)
            {
                // 夜
                directionalLight.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
                directionalLight.color = colorNight;
                directionalLight.intensity = intensityNight;
                directionalLight.shadows = LightShadows.None; // 夜間は影オフ
            }
            else if (lightIDIndex == 3)
            {
                // 朝
                directionalLight.transform.rotation = Quaternion.Euler(20f, 270f, 0f);
                directionalLight.color = colorMorning;
                directionalLight.intensity = intensityMorning;
                directionalLight.shadows = LightShadows.Soft;
            }
        }

        // Old objects are cleared before the new maze is generated. ClearExistingMaze untags
        // enemies and items, so the auto-save below does not see them even though Destroy has not
        // run yet.
        ClearExistingMaze();
        CreateMazeData();

        // CreateMazeData leaves itemsRemaining at the number of items actually spawned, which
        // becomes the stage total.
        totalItemsInStage = itemsRemaining;

        power = initialPower; 
        if (powerSlider != null) 
        {
            powerSlider.maxValue = initialPower;
            powerSlider.value = power;
        }
        
        // The HUD refresh and the auto-save below run only after power is reset. The auto-save
        // therefore holds the stage's start state: the new maze, the spawned enemies and items,
        // the player at the spawn cell and full power. Retrying after game over reloads this
        // snapshot.
        UpdateHUD();

        // 現在ステージのデータをオートセーブ
        AutoSaveGame();

        if (!isCelebration)
        {
            // 通常のステージ開始時は、フェード完了を待ってから開始演出を表示
            StartCoroutine(NormalStageStartSequence());
        }
    }

    /// <summary>
    /// This is the stage intro. It waits for the fade overlay to clear, shows the stage label and
    /// drops the walls and goal into place, then starts the stage BGM and calls ReSet to release
    /// play. Every wait here is in scaled time, which StartStage and the loads set to 1 beforehand.
    /// </summary>
    private IEnumerator NormalStageStartSequence()
    {
        // フェードが明けるのを待つ (1.0 -> 0.0)
        if (fadeOverlay != null)
        {
            // The wait ends when the overlay is inactive or its alpha is at most 0.01, so a
            // missing fade does not hold up the intro.
            while (fadeOverlay.gameObject.activeSelf && fadeOverlay.color.a > 0.01f)
            {
                yield return null;
            }
        }

        // 少し待機
        yield return new WaitForSeconds(0.1f);

        // 文字表示＆マップ降下アニメーション
        if (messageText != null) 
        {
            messageText.gameObject.SetActive(true);
            if (isExtraStage) messageText.text = "EXTRA STAGE";
            else messageText.text = "STAGE " + currentStage;
        }

        yield return new WaitForSeconds(0.5f);

        // The coroutine waits for the whole drop animation, so the label stays up until every wall
        // has landed.
        yield return StartCoroutine(AnimateMazeInRoutine());

        // 文字を消してゲーム開始
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        if (bgmSource != null) 
        {
            if (isExtraStage && bgmExtraStage != null) PlayBGM(bgmExtraStage, volBgmExtraStage); 
            else if (bgmPlaying != null) PlayBGM(bgmPlaying, volBgmPlaying);
        }

        // This clears endFlg; SpawnExtraEnemyRoutine, which waits on IsEnd, starts its timed
        // spawns from here.
        ReSet();
    }
    
    /// <summary>
    /// ReSet releases play after an intro: it hides the message, clears endFlg and shows the menu
    /// button. CelebrationRoutine also calls it by name through Invoke, so renaming it breaks that
    /// path.
    /// </summary>
    public void ReSet()
    {
        if (messageText != null) 
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
        
        endFlg = false; 
        
        if (menuButtonObj != null) menuButtonObj.SetActive(true);
    }

    /// <summary>
    /// CreateMazeData generates the stage grid and places everything on it. The grid is w x w with
    /// w = size * 4 + 1, with walls on the border and along lines every 4 cells, so the corridors
    /// between wall lines are 3 cells wide. The grid is cloned into currentMazeData before items
    /// claim cells, and the player is placed before the enemies so their distance check sees the
    /// new spawn point.
    /// </summary>
    private void CreateMazeData()
    {
        // The drop list is rebuilt for this maze; the intro animates the goal and walls added
        // below.
        fallingObjects.Clear();

        int size = baseSize + (currentStage - 1) * sizeIncrement;
        int w = size * 4 + 1;
        int targetEnemyCount = baseEnemyCount + (currentStage - 1) * enemyCountIncrement;
        int targetItemCount = baseItemCount + (currentStage - 1) * itemCountIncrement;

        var data = new bool[w, w];
        for (int i = 0; i < w; i++)
            for (int j = 0; j < w; j++)
                data[i, j] = (i == 0 || i == w - 1 || j == 0 || j == w - 1);

        var dir = new int[,] { { 0, -1 }, { 0, 1 }, { -1, 0 }, { 1, 0 } };
        // Walls are grown by extension: (w / 4)^2 attempts each pick a random pillar position
        // whose coordinates are both multiples of 4 strictly inside the border. With w = 29 that
        // makes 49 attempts over x and z values of 4, 8, ..., 24. An attempt that lands on a
        // pillar already marked adds nothing.
        for (int i = 0; i < w / 4 * (w / 4); i++)
        {
            int x = rnd.Next(1, w / 4) * 4;
            int y = rnd.Next(1, w / 4) * 4;
            if (!data[x, y])
            {
                // The direction cycles with the attempt number (i % 4 gives -z, +z, -x, +x) rather
                // than being random. The new wall is marked cell by cell until it meets an
                // existing wall, at the latest the border, so every wall cell has x or z on a
                // multiple of 4.
                int d = i % 4; data[x, y] = true;
                while (true)
                {
                    x += dir[d, 0]; y += dir[d, 1];
                    if (x < 0 || x >= w || y < 0 || y >= w || data[x, y]) break;
                    data[x, y] = true;
                }
            }
        }

        // One side is chosen at random for the goal and opened as a 3-cell-wide gap near a corner,
        // at offset g1 = 2 or g2 = w - 3. With w = 29, g2 is 26, so side 1 opens x = 25 to 27 on
        // the far z border. SetupGoal places the goal at the matching position.
        int goal_n = rnd.Next(4);
        int g1 = 2, g2 = w - 3;
        if (goal_n == 0) { for (int k = g1 - 1; k <= g1 + 1; k++) { data[k, 0] = false; data[k, 1] = false; data[k, 2] = false; } }
        else if (goal_n == 1) { for (int k = g2 - 1; k <= g2 + 1; k++) { data[k, w - 1] = false; data[k, w - 2] = false; data[g2, k] = false; } }
        else if (goal_n == 2) { for (int k = g2 - 1; k <= g2 + 1; k++) { data[0, k] = false; data[1, k] = false; data[2, k] = false; } }
        else if (goal_n == 3) { for (int k = g1 - 1; k <= g1 + 1; k++) { data[w - 1, k] = false; data[w - 2, k] = false; data[g2, k] = false; } }

        currentMazeW = w;
        // The grid is cloned so that the item cells SetupItems marks in data do not end up in the
        // saved wall grid.
        currentMazeData = (bool[,])data.Clone();

        // The spawn search scans squares of growing radius r around the centre and takes the first
        // open cell. With w = 29 the centre is 14, which is not on any wall line, so r = 0 finds
        // it. With w = 33 the centre is 16, which lies on a wall line, and a wall there pushes the
        // search out to r = 1.
        int centerPoint = w / 2;
        int spawnX = centerPoint;
        int spawnZ = centerPoint;
        bool foundSpawn = false;

        for (int r = 0; r < w; r++)
        {
            for (int x = centerPoint - r; x <= centerPoint + r; x++)
            {
                for (int y = centerPoint - r; y <= centerPoint + r; y++)
                {
                    if (x >= 0 && x < w && y >= 0 && y < w && !data[x, y])
                    {
                        // The grid index x maps to world X and y to world Z.
                        spawnX = x;
                        spawnZ = y;
                        foundSpawn = true;
                        break;
                    }
                }
                if (foundSpawn) break;
            }
            if (foundSpawn) break;
        }

        // 前ステージの物理運動が残らないようにリセットしてからプレイヤーを配置
        if (player != null)
        {
            Rigidbody playerRb = player.GetComponent<Rigidbody>();
            if (playerRb != null)
            {
                // The body is made dynamic again, because GoodEnd and the endings leave it
                // kinematic, and any leftover velocity is cleared before the teleport.
                playerRb.isKinematic = false;
                playerRb.linearVelocity = Vector3.zero;
            }
            player.transform.position = new Vector3(spawnX, 0.9f, spawnZ);
        }

        if (groundRenderer != null)
        {
            // The floor side is w - 0.5, and dividing by 10 sizes a 10-unit-wide mesh, such as
            // Unity's built-in plane, to it. With w = 29 the side is 28.5 and the scale 2.85, the
            // floor is centred at 14 on X and Z, and the texture tiles once per unit.
            float floorSide = w - 0.5f;
            float scaleFactor = floorSide / 10.0f;
            groundRenderer.transform.localScale = new Vector3(scaleFactor, 1f, scaleFactor);
            
            float centerShift = (w - 1f) / 2f;
            groundRenderer.transform.position = new Vector3(
                centerShift, 
                groundRenderer.transform.position.y, 
                centerShift
            );
            
            groundRenderer.material.mainTextureScale = new Vector2(floorSide, floorSide);
        }

        // The order matters: walls come first, then the goal, whose transform the enemy and item
        // distance checks use. Items claim their cells in data, but enemies do not, so an item can
        // still land on an enemy's cell.
        CreateMazeObjects(data, w);
        activeGoalT = SetupGoal(w, goal_n);
        SetupEnemies(data, w, targetEnemyCount, activeGoalT);
        // itemsRemaining becomes the number of items actually spawned, which can fall below the
        // target when the tries run out.
        itemsRemaining = SetupItems(data, w, size, targetItemCount, activeGoalT);
    }

    /// <summary>
    /// SetupItems places up to count items on block-centre cells, whose coordinates are k * 4 + 2
    /// for k below size (2, 6, ..., 26 when size is 7). A candidate is skipped when it is a wall,
    /// lies next to the grid centre or lies within enemySpawnMinDistance of the goal, and every
    /// candidate costs one of 500 tries. Each placed item is rolled for rarity and its cell is
    /// marked. The method returns the number placed, or 0 when no normal prefab is set.
    /// </summary>
    private int SetupItems(bool[,] data, int w, int size, int count, Transform goalT)
    {
        if (itemPrefab == null) return 0;

        int spawned = 0;
        int safetyCount = 0;

        while (spawned < count && safetyCount < 500)
        {
            safetyCount++;
            int x = rnd.Next(0, size) * 4 + 2;
            int y = rnd.Next(0, size) * 4 + 2;

            if (x < w && y < w && !data[x, y])
            {
                Vector3 spawnPos = new Vector3(x, 0.8f, y);

                int center = w / 2;
                
                // This skips cells within 2 of the centre on both axes, where the player usually
                // spawns; with w = 29, only the cell (14, 14) falls in that range.
                if (Mathf.Abs(x - center) < 3 && Mathf.Abs(y - center) < 3) continue;

                if (goalT != null)
                {
                    Vector3 flatSpawn = new Vector3(spawnPos.x, 0f, spawnPos.z);
                    Vector3 flatGoal = new Vector3(goalT.position.x, 0f, goalT.position.z);
                    if (Vector3.Distance(flatSpawn, flatGoal) < enemySpawnMinDistance)
                    {
                        continue;
                    }
                }

                // Marking the cell stops later tries from using it again; data is the working
                // grid, not the cloned currentMazeData.
                data[x, y] = true; 

                // --- アイテムのレアリティ抽選と設定 ---
                GameObject selectedPrefab = itemPrefab;
                int finalRecovery = normalRecovery;
                int finalScore = normalScore;
                Color finalColor = Color.green;
                int iType = 0; // 0: Normal, 1: Rare, 2: SuperRare

                // A missing rare or super-rare prefab falls back to the normal prefab, but the
                // item keeps the higher stats and the colour.
                int rareLot = rnd.Next(100);
                if (rareLot < superRareRate)
                {
                    if (superRareItemPrefab != null) selectedPrefab = superRareItemPrefab;
                    finalRecovery = superRareRecovery;
                    finalScore = superRareScore;
                    finalColor = new Color(1.0f, 0.84f, 0.0f); // 金色演出
                    iType = 2;
                }
                else if (rareLot < superRareRate + rareRate)
                {
                    if (rareItemPrefab != null) selectedPrefab = rareItemPrefab;
                    finalRecovery = rareRecovery;
                    finalScore = rareScore;
                    finalColor = Color.cyan; // シアン演出
                    iType = 1;
                }

                GameObject item = Instantiate(selectedPrefab, spawnPos, selectedPrefab.transform.rotation);
                // The tag lets ClearExistingMaze, the saves and the debug jumps find the item.
                item.tag = "item";
                
                ItemScript its = item.GetComponent<ItemScript>();
                if (its != null)
                {
                    // The stats, colour and type go to ItemScript; the saves later read the type
                    // back from it.
                    its.Setup(finalRecovery, finalScore, finalColor, iType);
                }

                SphereCollider col = item.GetComponent<SphereCollider>();
                // The sphere collider is made a trigger, so it reports contact without blocking
                // movement.
                if (col != null) col.isTrigger = true;

                spawned++;
            }
        }
        
        return spawned; 
    }

    /// <summary>
    /// AddItemEffect applies a collected item. Power rises by recovery but never past initialPower,
    /// the score rises, and the remaining count drops but not below 0. For example, power 90 plus a
    /// 20-point item gives 110, which is clamped to 100. When the remaining count reaches zero, a
    /// message shows for two seconds.
    /// </summary>
    public void AddItemEffect(int recovery, int scorePoints)
    {
        power += recovery;
        totalScore += scorePoints;
        
        if (power > initialPower) power = initialPower;

        itemsRemaining--;
        if (itemsRemaining < 0) itemsRemaining = 0;
        
        if (itemsRemaining == 0 && messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "All Items Complete!";
            // Invoke calls HideCompleteMessage by name after two seconds of scaled time.
            Invoke("HideCompleteMessage", 2.0f);
        }

        UpdateHUD();
    }

    private void HideCompleteMessage()
    {
        // The message is cleared only if it is still this text, so a STAGE CLEAR or other message
        // shown in the meantime is left alone.
        if (messageText != null && messageText.text == "All Items Complete!")
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// SetupEnemies spawns normal-stage enemies on block-centre cells at least
    /// enemySpawnMinDistance from the player and the goal, all using one prefab chosen by stage.
    /// Their speed comes from the mode formula. In HARD mode each spawn is added to the sector
    /// count that NextStage compares with defeats. The player must already be placed, as
    /// CreateMazeData does before calling this.
    /// </summary>
    private void SetupEnemies(bool[,] data, int w, int count, Transform goalT)
    {
        if (isExtraStage)
        {
            // エクストラステージでは通常の初期スポーンを行わず、時間経過でのスポーンに切り替える
            SetupExtraStageEnemies(data, w, goalT);
            return;
        }

        // The method returns early when no prefab applies, so a stage can end up with no enemies.
        GameObject currentEnemyPrefab = GetCurrentEnemyPrefab();
        if (currentEnemyPrefab == null) return;

        int size = baseSize + (currentStage - 1) * sizeIncrement;
        int spawnedCount = 0;
        int safetyCount = 0;
        float targetSpeed;

        if (isHardMode)
        {
            targetSpeed = hardEnemySpeed + (currentStage - 1) * hardSpeedIncrement;
        }
        else
        {
            targetSpeed = baseEnemySpeed + (currentStage - 1) * enemySpeedIncrement;
        }

        while (spawnedCount < count && safetyCount < 500)
        {
            safetyCount++;
            int x = rnd.Next(0, size) * 4 + 2;
            int y = rnd.Next(0, size) * 4 + 2;

            if (x < w && y < w && !data[x, y])
            {
                Vector3 spawnPos = new Vector3(x, 1.5f, y);
                Vector3 flatSpawn = new Vector3(spawnPos.x, 0f, spawnPos.z);
                Vector3 flatPlayer = new Vector3(player.transform.position.x, 0f, player.transform.position.z);

                if (Vector3.Distance(flatSpawn, flatPlayer) < enemySpawnMinDistance)
                {
                    continue;
                }

                if (goalT != null)
                {
                    Vector3 flatGoal = new Vector3(goalT.position.x, 0f, goalT.position.z);
                    if (Vector3.Distance(flatSpawn, flatGoal) < enemySpawnMinDistance)
                    {
                        continue;
                    }
                }

                // ClearExistingMaze and the saves look for the name and tag "enemy".
                GameObject enemy = Instantiate(currentEnemyPrefab, spawnPos, Quaternion.identity);
                enemy.name = "enemy";
                enemy.tag = "enemy";

                EnemyMoveScript eScript = enemy.GetComponent<EnemyMoveScript>();
                if (eScript != null)
                {
                    eScript.SetSpeed(targetSpeed);
                    eScript.SetRotationSpeed(enemyRotationSpeed);
                    if (goalT != null)
                    {
                        eScript.SetGoalInfo(goalT, enemyGoalAvoidanceDistance);
                    }
                }
                spawnedCount++;
                
                // Only HARD normal-stage spawns are counted, matching the defeats counted in
                // AddEnemyDefeatScore. The count builds up across stages until a checkpoint in
                // NextStage clears it.
                if (isHardMode)
                {
                    totalEnemiesSpawnedInSector++;
                }
            }
        }
    }

    /// <summary>
    /// This sets up an extra stage. It places one enemy per prefab slot at once, then a coroutine
    /// adds random types over time until the total reaches four times the slot count; with three
    /// prefabs that is 3 at the start and at most 12. Loads of an extra stage also call this, so
    /// they spawn new enemies instead of restoring the saved ones.
    /// </summary>
    private void SetupExtraStageEnemies(bool[,] data, int w, Transform goalT)
    {
        if (enemyPrefabs == null || enemyPrefabs.Length == 0) return;

        // 現在のステージに応じた迷路サイズ
        int size = baseSize + (currentStage - 1) * sizeIncrement;

        // 初期スポーンは敵の種類ごとに1体ずつ
        for (int i = 0; i < enemyPrefabs.Length; i++)
        {
            GameObject prefab = enemyPrefabs[i];
            if (prefab == null) continue;

            // With dropFromSky false, these enemies are placed at walking height during the stage
            // intro.
            SpawnSingleExtraEnemy(prefab, data, w, size, extraEnemySpeed, goalT, false);
        }

        // トータル最大数を種類数の 4 倍に設定
        int maxEnemies = enemyPrefabs.Length * 4;

        // 時間経過で追加スポーンするコルーチンを起動
        StartCoroutine(SpawnExtraEnemyRoutine(data, w, size, extraEnemySpeed, goalT, maxEnemies));
    }

    /// <summary>
    /// This places one enemy of the given prefab using the same cell and distance rules as
    /// SetupEnemies, and also passes the wobble and trigger settings. It gives up silently after
    /// 500 tries, so in a small or crowded grid the enemy may not appear.
    /// </summary>
    private void SpawnSingleExtraEnemy(GameObject prefab, bool[,] data, int w, int size, float speed, Transform goalT, bool dropFromSky)
    {
        bool spawned = false;
        int safetyCount = 0;

        while (!spawned && safetyCount < 500)
        {
            safetyCount++;
            int x = rnd.Next(0, size) * 4 + 2;
            int y = rnd.Next(0, size) * 4 + 2;

            if (x < w && y < w && !data[x, y])
            {
                float dropY = dropFromSky ? 10.0f : 1.5f; // 追加スポーン時は上空から落下、初期スポーン時は床の高さに配置
                Vector3 spawnPos = new Vector3(x, dropY, y);
                Vector3 flatSpawn = new Vector3(spawnPos.x, 0f, spawnPos.z);
                Vector3 flatPlayer = new Vector3(player.transform.position.x, 0f, player.transform.position.z);

                if (Vector3.Distance(flatSpawn, flatPlayer) < enemySpawnMinDistance)
                {
                    continue;
                }

                if (goalT != null)
                {
                    Vector3 flatGoal = new Vector3(goalT.position.x, 0f, goalT.position.z);
                    if (Vector3.Distance(flatSpawn, flatGoal) < enemySpawnMinDistance)
                    {
                        continue;
                    }
                }

                GameObject enemy = Instantiate(prefab, spawnPos, Quaternion.identity);
                enemy.name = "enemy";
                enemy.tag = "enemy";

                EnemyMoveScript eScript = enemy.GetComponent<EnemyMoveScript>();
                if (eScript != null)
                {
                    eScript.SetSpeed(speed);
                    eScript.SetRotationSpeed(enemyRotationSpeed);
                    eScript.SetWobbleInfo(hardEnemyWobbleSpeed, hardEnemyWobbleWidth);
                    eScript.SetTriggerDistance(enemyTriggerDistance);
                    if (goalT != null)
                    {
                        eScript.SetGoalInfo(goalT, enemyGoalAvoidanceDistance);
                    }
                }
                spawned = true;
            }
        }
    }

    /// <summary>
    /// This runs the timed extra-stage spawns. It first waits through the intro, then every
    /// extraEnemySpawnInterval seconds adds one randomly chosen type dropped from height 10. It
    /// stops when the stage ends, when isExtraStage is cleared or when the count reaches
    /// maxEnemies.
    /// </summary>
    private IEnumerator SpawnExtraEnemyRoutine(bool[,] data, int w, int size, float speed, Transform goalT, int maxEnemies)
    {
        // ステージ開始演出中は待機
        while (IsEnd())
        {
            yield return null;
        }

        // The count starts from the number of prefab slots, one for each initial spawn attempt,
        // whether or not that attempt placed an enemy.
        int currentSpawnedCount = enemyPrefabs.Length;

        while (isExtraStage && !IsEnd() && currentSpawnedCount < maxEnemies)
        {
            yield return new WaitForSeconds(extraEnemySpawnInterval);

            // The check is repeated after the wait, so no enemy appears once the goal walk or game
            // over has started.
            if (IsEnd()) yield break;

            int randomIndex = rnd.Next(0, enemyPrefabs.Length);
            GameObject prefab = enemyPrefabs[randomIndex];
            // A null slot adds nothing and is not counted, so the next interval tries again.
            if (prefab != null)
            {
                SpawnSingleExtraEnemy(prefab, data, w, size, speed, goalT, true);
                currentSpawnedCount++;
            }
        }
    }

    /// <summary>
    /// SetupGoal creates the goal at the opening CreateMazeData cleared for side goal_n, turned 0,
    /// 180, 90 or -90 degrees about the world Y axis on top of the prefab's own rotation. With w =
    /// 29, side 1 gives (26, 0, 28) turned 180 degrees. The goal is spawned dropHeight above that
    /// point and added to the drop list; the method returns null when no prefab is set.
    /// </summary>
    private Transform SetupGoal(int w, int goal_n)
    {
        float g1 = 2.0f;
        float g2 = w - 3.0f;
        float goalY = 0.0f;
        float farBorder = w - 1.0f;

        Vector3[] goalPositions = new Vector3[]
        {
            new Vector3(g1, goalY, 0f),
            new Vector3(g2, goalY, farBorder),
            new Vector3(0f, goalY, g2),
            new Vector3(farBorder, goalY, g1)
        };

        float yRotation = 0f;
        if (goal_n == 0) yRotation = 0f;
        else if (goal_n == 1) yRotation = 180f;
        else if (goal_n == 2) yRotation = 90f;
        else if (goal_n == 3) yRotation = -90f;

        if (goalPrefab != null)
        {
            Quaternion finalRotation = Quaternion.Euler(0f, yRotation, 0f) * goalPrefab.transform.rotation;
            Vector3 dropPos = goalPositions[goal_n] + new Vector3(0, dropHeight, 0);
            GameObject goalObj = Instantiate(goalPrefab, dropPos, finalRotation);
            // ClearExistingMaze and LoadAutoGame find and remove the goal by this name.
            goalObj.name = "goal";
            
            Rigidbody[] rbs = goalObj.GetComponentsInChildren<Rigidbody>();
            // Making the bodies kinematic keeps physics from moving the goal while the drop
            // animation positions it.
            foreach (var rb in rbs) rb.isKinematic = true;

            fallingObjects.Add(goalObj.transform);
            return goalObj.transform;
        }
        return null;
    }

    /// <summary>
    /// CreateMazeObjects turns the grid into wall objects. Each wall cell gets a 0.5 x 2 x 0.5
    /// post, and where the next cell in +x or +z is also a wall, a connector of the same size goes
    /// halfway between, covering x + 0.25 to x + 0.75, so the walls look continuous. Every piece is
    /// parented here, tagged ob_wall and raised by dropHeight for the intro drop.
    /// </summary>
    private void CreateMazeObjects(bool[,] data, int w)
    {
        float wallWidth = 0.5f;
        float wallHeight = 2.0f;
        
        // This material is used only when wallPrefab is missing and a primitive cube is created;
        // it is made once and shared by every stage.
        if (wallPrefab == null && wallMat == null)
        {
            wallMat = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            wallMat.color = Color.gray;
        }

        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < w; y++)
            {
                if (data[x, y])
                {
                    GameObject wall = wallPrefab != null ? Instantiate(wallPrefab, new Vector3(x, wallHeight / 2f, y), Quaternion.identity) : GameObject.CreatePrimitive(PrimitiveType.Cube);
                    wall.tag = "ob_wall";
                    wall.transform.SetParent(this.transform);
                    // This replaces the instantiate position, or gives a primitive cube its first
                    // position, with the raised height; the drop animation later subtracts
                    // dropHeight.
                    wall.transform.position = new Vector3(x, (wallHeight / 2f) + dropHeight, y);
                    wall.transform.localScale = new Vector3(wallWidth, wallHeight, wallWidth);
                    
                    if (wallPrefab == null) wall.GetComponent<Renderer>().material = wallMat;
                    
                    BoxCollider wallCol = wall.GetComponent<BoxCollider>();
                    if (wallCol != null)
                    {
                        // Collider values are local, so with the 0.5 x 2 x 0.5 scale the box is
                        // 0.5 x 20 x 0.5 in world units, with its centre 8 units above the piece's
                        // pivot, reaching far above the visible wall.
                        wallCol.size = new Vector3(1f, 10f, 1f);
                        wallCol.center = new Vector3(0f, 4f, 0f);
                    }
                    // Extra-stage walls are not added to the drop list, so they stay dropHeight
                    // above the floor.
                    if (!isExtraStage)
                    {
                        fallingObjects.Add(wall.transform);
                    }

                    if (x + 1 < w && data[x + 1, y])
                    {
                        GameObject midWallX = wallPrefab != null ? Instantiate(wallPrefab, new Vector3(x + 0.5f, wallHeight / 2f, y), Quaternion.identity) : GameObject.CreatePrimitive(PrimitiveType.Cube);
                        midWallX.tag = "ob_wall";
                        midWallX.transform.SetParent(this.transform);
                        midWallX.transform.position = new Vector3(x + 0.5f, (wallHeight / 2f) + dropHeight, y);
                        midWallX.transform.localScale = new Vector3(1f - wallWidth, wallHeight, wallWidth);
                        
                        if (wallPrefab == null) midWallX.GetComponent<Renderer>().material = wallMat;
                        
                        BoxCollider midColX = midWallX.GetComponent<BoxCollider>();
                        if (midColX != null)
                        {
                            midColX.size = new Vector3(1f, 10f, 1f);
                            midColX.center = new Vector3(0f, 4f, 0f);
                        }
                        if (!isExtraStage)
                        {
                            fallingObjects.Add(midWallX.transform);
                        }
                    }

                    if (y + 1 < w && data[x, y + 1])
                    {
                        GameObject midWallY = wallPrefab != null ? Instantiate(wallPrefab, new Vector3(x, wallHeight / 2f, y + 0.5f), Quaternion.identity) : GameObject.CreatePrimitive(PrimitiveType.Cube);
                        midWallY.tag = "ob_wall";
                        midWallY.transform.SetParent(this.transform);
                        midWallY.transform.position = new Vector3(x, (wallHeight / 2f) + dropHeight, y + 0.5f);
                        midWallY.transform.localScale = new Vector3(wallWidth, wallHeight, 1f - wallWidth);
                        
                        if (wallPrefab == null) midWallY.GetComponent<Renderer>().material = wallMat;
                        
                        BoxCollider midColY = midWallY.GetComponent<BoxCollider>();
                        if (midColY != null)
                        {
                            midColY.size = new Vector3(1f, 10f, 1f);
                            midColY.center = new Vector3(0f, 4f, 0f);
                        }
                        if (!isExtraStage)
                        {
                            fallingObjects.Add(midWallY.transform);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removes every object of the previous stage by tag and the goal by name; Destroy takes effect
    /// at end of frame, so same-frame searches can still find them. Enemies and items lose their tag
    /// first, so that the auto-save in the same frame records only the new stage's.
    /// </summary>
    private void ClearExistingMaze()
    {
        GameObject[] walls = GameObject.FindGameObjectsWithTag("ob_wall");
        foreach (GameObject wall in walls) Destroy(wall);

        GameObject[] spheres = GameObject.FindGameObjectsWithTag("sphere");
        foreach (GameObject s in spheres) Destroy(s);

        GameObject[] enemies = GameObject.FindGameObjectsWithTag("enemy");
        foreach (GameObject e in enemies) { e.tag = "Untagged"; Destroy(e); }

        GameObject[] items = GameObject.FindGameObjectsWithTag("item");
        foreach (GameObject i in items) { i.tag = "Untagged"; Destroy(i); }

        GameObject previousGoal = GameObject.Find("goal");
        if (previousGoal != null) Destroy(previousGoal);
    }

    /// <summary>
    /// GoodEnd starts the stage-clear sequence when the player reaches the goal, and is ignored
    /// while the sequence is already running. It disables the camera's other scripts so Update can
    /// steer the camera, freezes the player's body for the scripted walk, plays the clear sound and
    /// schedules NextStage five seconds later in scaled time.
    /// </summary>
    public void GoodEnd()
    {
        if (isGoalSequence) return;
        isGoalSequence = true;

        autoHopTimer = 0f; 

        MonoBehaviour[] cameraScripts = mainCamera.GetComponents<MonoBehaviour>();
        foreach (var script in cameraScripts)
        {
            // This component is excluded in case it sits on the camera object, because its Update
            // must keep running.
            if (script != this) script.enabled = false;
        }
        
        if (player != null)
        {
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.linearVelocity = Vector3.zero;       
                rb.isKinematic = true; 
            }
        }

        if (bgmSource != null) bgmSource.Stop(); 
        
        if (seSource != null && seStageClear != null)
        {
            seSource.PlayOneShot(seStageClear, volSeStageClear);
        }

        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "STAGE CLEAR!"; 
        }

        // NextStage is called by name, so renaming it breaks stage progression.
        Invoke("NextStage", 5.0f);
    }

    /// <summary>
    /// BadEnd starts game over: it holds play, hides the menu button and records a new high score
    /// at once, then leaves the message, music and menu to a coroutine. It does nothing once the
    /// game-over choice is showing.
    /// </summary>
    public void BadEnd()
    {
        if (isGameOverSelection) return;
        endFlg = true;
        if (menuButtonObj != null) menuButtonObj.SetActive(false);
        
        if (messageText != null) 
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
        
        CheckAndSaveHighScore();

        // メッセージ表示と音楽再生は遅延実行（コルーチン）で行う
        StartCoroutine(GameOverSequenceRoutine());
    }

    /// <summary>
    /// This waits 1.5 seconds in real time, then plays the game-over BGM, pauses time and opens the
    /// retry-or-title choice with retry selected.
    /// </summary>
    private IEnumerator GameOverSequenceRoutine()
    {
        // ゲームオーバー直後はBGMを鳴らさずに1.5秒待機
        yield return new WaitForSecondsRealtime(1.5f);
        
        PlayBGM(bgmGameOver, volBgmGameOver);
        // From here time is paused, so the game-over handlers count in unscaled time.
        Time.timeScale = 0f;

        isGameOverSelection = true;
        gameOverSelectIndex = 0;

        if (messageText != null) 
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "GAME OVER";
        }
        
        if (gameOverPanel != null) gameOverPanel.SetActive(true);
        UpdateGameOverScale();
    }

    /// <summary>
    /// This handles pad and keyboard input for the game-over choice. Vertical input past 0.5 moves
    /// the cursor, down to the next entry and up to the previous one, wrapping over the two
    /// entries, then waits 0.2 seconds of real time. A, Space or Enter confirms.
    /// </summary>
    private void HandleGameOverControl()
    {
        float vertical = Input.GetAxis("Vertical");
        if (inputTimer > 0) inputTimer -= Time.unscaledDeltaTime;

        if (inputTimer <= 0 && Mathf.Abs(vertical) > 0.5f)
        {
            if (vertical < -0.5f) gameOverSelectIndex = (gameOverSelectIndex + 1) % 2;
            else if (vertical > 0.5f) gameOverSelectIndex = (gameOverSelectIndex - 1 + 2) % 2;

            UpdateGameOverScale();
            if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
            inputTimer = 0.2f;
        }

        if (Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
        {
            if (gameOverSelectIndex == 0)
            {
                ExecuteGameOverRetry();
            }
            else if (gameOverSelectIndex == 1)
            {
                ExecuteGameOverTitle();
            }
        }
    }

    /// <summary>
    /// This enlarges the selected game-over button to 1.1 times its original scale and tints it,
    /// and restores the other button.
    /// </summary>
    private void UpdateGameOverScale()
    {
        float scaleFactor = 1.1f;
        if (retryButtonObj != null)
        {
            retryButtonObj.transform.localScale = (gameOverSelectIndex == 10 || gameOverSelectIndex == 0) ? gameOverRetryBtnInitScale * scaleFactor : gameOverRetryBtnInitScale;
            Image img = retryButtonObj.GetComponent<Image>();
            if (img != null) img.color = (gameOverSelectIndex == 10 || gameOverSelectIndex == 0) ? selectedColor : normalColor;
        }
        if (titleReturnButtonObj != null)
        {
            titleReturnButtonObj.transform.localScale = (gameOverSelectIndex == 11 || gameOverSelectIndex == 1) ? gameOverTitleBtnInitScale * scaleFactor : gameOverTitleBtnInitScale;
            Image img = titleReturnButtonObj.GetComponent<Image>();
            if (img != null) img.color = (gameOverSelectIndex == 11 || gameOverSelectIndex == 1) ? selectedColor : normalColor;
        }
    }

    /// <summary>
    /// Retry closes the game-over choice and rebuilds the stage from the auto-save written when the
    /// stage started.
    /// </summary>
    private void ExecuteGameOverRetry()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isGameOverSelection = false;
        if (gameOverPanel != null) gameOverPanel.SetActive(false);
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
        // オートセーブからステージ開始時の状態を即座にリロード
        LoadAutoGame();
    }

    private void ExecuteGameOverTitle()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isGameOverSelection = false;
        if (gameOverPanel != null) gameOverPanel.SetActive(false);
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
        ReturnToTitle();
    }

    /// <summary>
    /// This is the mouse path. It acts only while the game-over choice is showing, and selects and
    /// confirms in one step.
    /// </summary>
    private void OnGameOverRetryButtonClicked()
    {
        if (!isGameOverSelection) return;
        gameOverSelectIndex = 0;
        UpdateGameOverScale();
        ExecuteGameOverRetry();
    }

    private void OnGameOverTitleButtonClicked()
    {
        if (!isGameOverSelection) return;
        gameOverSelectIndex = 1;
        UpdateGameOverScale();
        ExecuteGameOverTitle();
    }

    /// <summary>
    /// LoadAutoGame restores the stage-start snapshot after game over. It rebuilds the walls from
    /// the saved grid rather than generating new ones, and recreates the goal, enemies and items at
    /// their saved positions with the current settings. It then restores the player, unpauses and
    /// replays the intro.
    /// </summary>
    private void LoadAutoGame()
    {
        if (bgmSource != null) bgmSource.Stop();

        // The goal is removed before the file check, so even when the auto-save is absent no old
        // goal remains; in that case the method returns with everything else as it was.
        GameObject oldGoal = GameObject.Find("goal");
        if (oldGoal != null) Destroy(oldGoal);

        string path = GetAutoSaveFilePath();
        if (!System.IO.File.Exists(path)) return;

        string json = System.IO.File.ReadAllText(path);
        SaveData data = JsonUtility.FromJson<SaveData>(json);

        ClearExistingMaze();
        fallingObjects.Clear();

        currentStage = data.currentStage;
        totalScore = data.totalScore;
        scoreAtStageStart = data.scoreAtStageStart;
        power = data.power;
        itemsRemaining = data.itemsRemaining;
        totalItemsInStage = data.totalItemsInStage;
        currentMazeW = data.mazeW;
        isExtraStage = data.isExtraStage;
        totalEnemiesSpawnedInSector = data.totalEnemiesSpawnedInSector;
        totalEnemiesDefeatedInSector = data.totalEnemiesDefeatedInSector;

        currentMazeData = new bool[currentMazeW, currentMazeW];
        int idx = 0;
        // The flat list is read with x as the outer loop and z as the inner loop, the same order
        // the saves use, so index = x * mazeW + z; with mazeW 29, cell (1, 0) is entry 29.
        for (int x = 0; x < currentMazeW; x++)
        {
            for (int y = 0; y < currentMazeW; y++)
            {
                currentMazeData[x, y] = data.mazeData[idx++];
            }
        }

        // The walls come back raised by dropHeight and are added to the drop list for the replayed
        // intro.
        CreateMazeObjects(currentMazeData, currentMazeW);

        if (groundRenderer != null)
        {
            float floorSide = currentMazeW - 0.5f;
            float scaleFactor = floorSide / 10.0f;
            groundRenderer.transform.localScale = new Vector3(scaleFactor, 1f, scaleFactor);
            
            float centerShift = (currentMazeW - 1f) / 2f;
            groundRenderer.transform.position = new Vector3(
                centerShift, 
                groundRenderer.transform.position.y, 
                centerShift
            );
            
            groundRenderer.material.mainTextureScale = new Vector2(floorSide, floorSide);
        }

        if (stageSkyboxes != null && stageSkyboxes.Length > 0)
        {
            int skyboxIndex = (currentStage - 1) % stageSkyboxes.Length;
            if (stageSkyboxes[skyboxIndex] != null)
                RenderSettings.skybox = stageSkyboxes[skyboxIndex];
        }

        if (directionalLight != null)
        {
            int lightIDIndex = (currentStage - 1) % 4;
            if (lightIDIndex == 0)
            {
                directionalLight.transform.rotation = Quaternion.Euler(70f, 0f, 0f);
                directionalLight.color = colorDay;
                directionalLight.intensity = intensityDay;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightIDIndex == 1)
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 90f, 0f);
                directionalLight.color = colorEvening;
                directionalLight.intensity = intensityEvening;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightIDIndex == 2)
            {
                directionalLight.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
                directionalLight.color = colorNight;
                directionalLight.intensity = intensityNight;
                directionalLight.shadows = LightShadows.None;
            }
            else if (lightIDIndex == 3)
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 270f, 0f);
                directionalLight.color = colorMorning;
                directionalLight.intensity = intensityMorning;
                directionalLight.shadows = LightShadows.Soft;
            }
        }

        if (goalPrefab != null)
        {
            Vector3 pfRot = goalPrefab.transform.eulerAngles;
            // The goal gets the saved Y angle and the prefab's own X and Z angles. It is created
            // dropHeight above the floor at the saved X and Z, and the saved height is not used,
            // because the auto-save is taken while the goal is still raised.
            Quaternion finalRotation = Quaternion.Euler(pfRot.x, data.goalRotY, pfRot.z);
            Vector3 dropPos = new Vector3(data.goalX, dropHeight, data.goalZ);
            GameObject goalObj = Instantiate(goalPrefab, dropPos, finalRotation);
            goalObj.name = "goal";

            Rigidbody[] rbs = goalObj.GetComponentsInChildren<Rigidbody>();
            foreach (var rb in rbs) rb.isKinematic = true;

            activeGoalT = goalObj.transform;
            fallingObjects.Add(goalObj.transform);
        }

        if (isExtraStage)
        {
            // Extra stages spawn their enemies from scratch; saved enemy positions are used only
            // on normal stages.
            SetupExtraStageEnemies(currentMazeData, currentMazeW, activeGoalT);
        }
        else
        {
            float targetSpeed;
            if (isHardMode)
            {
                targetSpeed = hardEnemySpeed + (currentStage - 1) * hardSpeedIncrement;
            }
            else
            {
                targetSpeed = baseEnemySpeed + (currentStage - 1) * enemySpeedIncrement;
            }

            GameObject currentEnemyPrefab = GetCurrentEnemyPrefab();
            // Each saved enemy is recreated at its saved position with the prefab and speed of the
            // current stage. Without a prefab, no enemies are restored.
            foreach (var e in data.enemies)
            {
                if (currentEnemyPrefab == null) break;
                Vector3 ePos = new Vector3(e.x, e.y, e.z);
                GameObject enemy = Instantiate(currentEnemyPrefab, ePos, Quaternion.identity);
                enemy.name = "enemy";
                enemy.tag = "enemy";

                EnemyMoveScript eScript = enemy.GetComponent<EnemyMoveScript>();
                if (eScript != null)
                {
                    eScript.SetSpeed(targetSpeed);
                    eScript.SetRotationSpeed(enemyRotationSpeed);
                    if (activeGoalT != null)
                    {
                        eScript.SetGoalInfo(activeGoalT, enemyGoalAvoidanceDistance);
                    }
                }
            }
        }

        foreach (var itm in data.items)
        {
            GameObject pfToUse = itemPrefab;
            int recToUse = normalRecovery;
            int scoToUse = normalScore;
            Color colToUse = Color.green;

            // Types 2 and 1 pick the rarer prefab and stats; any other value, including 0, keeps
            // the normal ones.
            if (itm.type == 2)
            {
                if (superRareItemPrefab != null) pfToUse = superRareItemPrefab;
                recToUse = superRareRecovery;
                scoToUse = superRareScore;
                colToUse = new Color(1.0f, 0.84f, 0.0f);
            }
            else if (itm.type == 1)
            {
                if (rareItemPrefab != null) pfToUse = rareItemPrefab;
                recToUse = rareRecovery;
                scoToUse = rareScore;
                colToUse = Color.cyan;
            }

            if (pfToUse == null) continue;

            Vector3 iPos = new Vector3(itm.x, itm.y, itm.z);
            GameObject item = Instantiate(pfToUse, iPos, pfToUse.transform.rotation);
            item.tag = "item";
            
            ItemScript its = item.GetComponent<ItemScript>();
            if (its != null)
            {
                its.Setup(recToUse, scoToUse, colToUse, itm.type);
                // The saved height already holds the item's heightOffset that Setup adds.
                item.transform.position = iPos;
            }

            BoxCollider col = item.GetComponent<BoxCollider>();
            if (col != null) col.isTrigger = true;
        }

        if (player != null)
        {
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.linearVelocity = Vector3.zero;
            }
            // This restores the auto-saved position, which is the spawn cell at standing height.
            player.transform.position = new Vector3(data.playerX, data.playerY, data.playerZ);
        }

        if (powerSlider != null) powerSlider.value = power;
        UpdateHUD();

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }

        isSettingOpen = false;
        if (volumePanel != null) volumePanel.SetActive(false);
        if (menuButtonObj != null) menuButtonObj.SetActive(true);

        // Game over paused time, and the intro's waits need it running again.
        Time.timeScale = 1f;
        // Replays the stage intro, which calls ReSet at the end; the auto-save holds the full power of
        // the stage start.
        StartCoroutine(NormalStageStartSequence());
    }

    /// <summary>
    /// This reloads the active scene, which recreates every object and resets this component to its
    /// serialized values. The high score is saved first, because it would otherwise be lost, and
    /// time is unpaused because Time.timeScale carries across scene loads.
    /// </summary>
    private void ReturnToTitle()
    {
        CheckAndSaveHighScore();
        Time.timeScale = 1f;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name); 
    }

    /// <summary>
    /// NextStage decides what follows a clear. After an extra stage, HARD mode goes to the ending
    /// when the extra stage's number is 13, 25, 37 and so on; otherwise play continues at the same
    /// number as a normal stage. On stages 12, 24 and so on, HARD goes to an extra stage if every
    /// counted enemy was defeated and to the HARD ending if not, and EASY goes to the EASY ending.
    /// Any other stage records the unlock, may trigger a HARD extra stage, may celebrate, and moves
    /// on to the next number.
    /// </summary>
    private void NextStage()
    {
        if (isExtraStage)
        {
            // エクストラステージクリア後
            if (isHardMode && (currentStage - 1) % 12 == 0)
            {
                // HARDモードならエンディングを表示
                StartCoroutine(HardEndingRoutine());
            }
            else
            {
                // それ以外はエクストラステージの番号から通常ステージとして進む
                isExtraStage = false;
                // The extra stage's number is reused for the following normal stage: the extra
                // stage 17 that follows stage 16 leads to normal stage 17, and the counters start
                // a new sector.
                totalEnemiesSpawnedInSector = 0;
                totalEnemiesDefeatedInSector = 0;
                // The same number would start as a restart; the extra stage's points are kept.
                scoreAtStageStart = totalScore;
                StartCoroutine(TransitionToNextStageRoutine(currentStage, false, false));
            }
            return;
        }

        // 12ステージごとのエンディング判定
        bool isEndingStage = (currentStage % 12 == 0);
        
        // Stages 12, 24 and so on return before the unlock update below.
        if (isEndingStage)
        {
            if (isHardMode)
            {
                // HARD モードの場合、エクストラステージの入場条件をチェック
                if (totalEnemiesSpawnedInSector > 0 && totalEnemiesDefeatedInSector >= totalEnemiesSpawnedInSector)
                {
                    // 全ての敵を撃破しているのでエクストラステージへ移行
                    isExtraStage = true;
                    // The extra stage takes the next number, so clearing HARD stage 12 with every
                    // enemy defeated leads to extra stage 13.
                    StartCoroutine(TransitionToNextStageRoutine(currentStage + 1, true, true));
                }
                else
                {
                    // 撃破しきれていないのでHARDエンディング
                    StartCoroutine(HardEndingRoutine());
                }
            }
            else
            {
                StartCoroutine(EasyEndingRoutine());
            }
            return;
        }

        bool doCelebration = false;
        
        // 開放された最高到達ステージの更新とセーブ保存
        if (isHardMode)
        {
            // The next stage is unlocked the first time this stage is cleared: clearing stage 5
            // with maxStageHard at 5 sets it to 6 and writes the progress file.
            if (currentStage >= maxStageHard)
            {
                maxStageHard = currentStage + 1; // 新しいステージ到達
                SaveSystemData();
            }
        }
        else
        {
            if (currentStage >= maxStageEasy)
            {
                maxStageEasy = currentStage + 1; // 新しいステージ到達
                SaveSystemData();
            }
        }

        bool triggerExtraStage = false;
        
        // ステージ12以降の4ステージごとのクリア時にエクストラステージのトリガー判定
        if (isHardMode && currentStage >= 12 && currentStage % 4 == 0)
        {
            // This is the checkpoint test, reached on HARD at stages 16, 20, 28, 32 and so on,
            // because multiples of 12 returned earlier. Spawns must be above zero and defeats at
            // least equal to them. On success the counters are kept; on failure they are cleared
            // for the next four stages.
            if (totalEnemiesSpawnedInSector > 0 && totalEnemiesDefeatedInSector >= totalEnemiesSpawnedInSector)
            {
                triggerExtraStage = true;
                isExtraStage = true;
            }
            else
            {
                // 未達成の場合は記録をリセットして次周期へ
                totalEnemiesSpawnedInSector = 0;
                totalEnemiesDefeatedInSector = 0;
            }
        }

        if (!triggerExtraStage)
        {
            // With an interval of 4, clearing stage 8 celebrates, and the celebration message then
            // reports stages 5 to 8.
            if (stageCelebrationInterval > 0 && (currentStage % stageCelebrationInterval) == 0)
            {
                doCelebration = true;
            }
        }

        if (triggerExtraStage)
        {
            // An extra-stage intro always goes through the celebration routine with the
            // extra-stage message.
            StartCoroutine(TransitionToNextStageRoutine(currentStage + 1, true, true));
        }
        else
        {
            StartCoroutine(TransitionToNextStageRoutine(currentStage + 1, doCelebration));
        }
    }
    
    /// <summary>
    /// This fades to black over fadeDuration in unscaled time, so it works from a paused menu, and
    /// builds the stage with StartStage while the screen is black. It then fades back in scaled
    /// time, which StartStage has set to 1. For a celebration, the celebration routine starts only
    /// after the fade-in; otherwise StartStage's own intro is already waiting on the overlay.
    /// </summary>
    private IEnumerator TransitionToNextStageRoutine(int targetStage, bool doCelebration = false, bool isExtraIntro = false)
    {
        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(true);
        }

        // --- フェードアウト ---
        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = elapsed / fadeDuration;
            if (fadeOverlay != null)
            {
                // t passes 1 on the last frame and Lerp clamps it, so the overlay ends fully
                // black.
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 1f, t));
            }
            yield return null;
        }

        StartStage(targetStage, doCelebration);

        // --- フェードイン ---
        elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            float t = elapsed / fadeDuration;
            if (fadeOverlay != null)
            {
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(1f, 0f, t));
            }
            yield return null;
        }

        // Hiding the overlay also ends NormalStageStartSequence's wait.
        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(false);
        }

        if (doCelebration)
        {
            StartCoroutine(CelebrationRoutine(isExtraIntro));
        }
    }

    /// <summary>
    /// This shows a celebration before a stage. It switches to the celebration music, spawns five
    /// fireworks around the player, shows a message and waits for a confirm input. It then drops
    /// the maze in, shows the stage label, starts the BGM and releases play two seconds later.
    /// StartStage has already built the stage with play held.
    /// </summary>
    private IEnumerator CelebrationRoutine(bool isExtraIntro)
    {
        // 花火演出の裏でBGMを切り替え
        if (bgmSource != null)
        {
            // The clip is started directly rather than through PlayBGM, so currentBgmMultiplier
            // keeps the previous clip's factor until the next PlayBGM call.
            bgmSource.Stop();
            bgmSource.clip = bgmCelebration;
            bgmSource.loop = true;
            
            float vol = (bgmSlider != null) ? bgmSlider.value : 1.0f;
            bgmSource.volume = vol * volBgmCelebration * bgmCategoryFactor;
            bgmSource.Play();
        }

        List<GameObject> fireworksList = new List<GameObject>();
        if (fireworksPrefab != null && player != null)
        {
            Vector3 pPos = player.transform.position;
            
            // 上空と四方に花火を配置してカメラが回り込んでも見えるようにする
            Vector3 pos1 = pPos + new Vector3(0f, 6.0f, 0f);           // 上空
            Vector3 pos2 = pPos + new Vector3(-2.5f, 5.0f, 0f);       // 西
            Vector3 pos3 = pPos + new Vector3(2.5f, 5.0f, 0f);        // 東
            Vector3 pos4 = pPos + new Vector3(0f, 5.0f, 2.5f);        // 北
            Vector3 pos5 = pPos + new Vector3(0f, 5.0f, -2.5f);       // 南

            fireworksList.Add(Instantiate(fireworksPrefab, pos1, Quaternion.identity));
            fireworksList.Add(Instantiate(fireworksPrefab, pos2, Quaternion.identity));
            fireworksList.Add(Instantiate(fireworksPrefab, pos3, Quaternion.identity));
            fireworksList.Add(Instantiate(fireworksPrefab, pos4, Quaternion.identity));
            fireworksList.Add(Instantiate(fireworksPrefab, pos5, Quaternion.identity));
        }

        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            if (isExtraIntro)
            {
                // currentStage is already the new stage, so the cleared range ends one below it.
                // For the extra intro, the range starts at 1 after stage 12 and covers four stages
                // otherwise, so extra stage 17 reports 13 to 16.
                int endStage = currentStage - 1;
                int startStage = (endStage == 12) ? 1 : (endStage - 3);
                messageText.text = "<line-height=80%><size=100%>Defeated all enemies\nfrom Stage " + startStage + " to " + endStage + "!</size>\n<size=70%>Push A button</size></line-height>";
            }
            else
            {
                int endStage = currentStage - 1;
                // This is the range of the last stageCelebrationInterval stages: arriving at stage
                // 9 with an interval of 4 reports 5 to 8.
                int startStage = endStage - stageCelebrationInterval + 1;
                messageText.text = "<size=120%>CONGRATULATIONS!</size>\n<size=80%>Cleared Stage " + startStage + " to " + endStage + "!</size>\n<size=70%>Push A button</size>";
            }
        }

        // This short guard keeps the input that closed the previous screen from also dismissing
        // this one.
        yield return new WaitForSeconds(0.5f);

        while (true)
        {
            // A, Space, Enter, a left click or a new touch continues; the check runs once per
            // frame.
            if (Input.GetKeyDown(KeyCode.JoystickButton0) || 
                Input.GetKeyDown(KeyCode.Space) ||
                Input.GetKeyDown(KeyCode.Return) || 
                Input.GetMouseButtonDown(0) || 
                (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))
            {
                if (seSource != null && seMenuSelect != null)
                    seSource.PlayOneShot(seMenuSelect, 1.0f);
                break;
            }
            yield return null;
        }

        foreach (var f in fireworksList)
        {
            if (f != null) Destroy(f);
        }

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
        
        if (bgmSource != null) bgmSource.Stop();

        // 全オブジェクトの降下アニメーションが終わるまで待つ
        yield return StartCoroutine(AnimateMazeInRoutine());

        if (messageText != null) 
        {
            messageText.gameObject.SetActive(true);
            if (isExtraStage) messageText.text = "EXTRA STAGE";
            else messageText.text = "STAGE " + currentStage;
        }
        
        if (bgmSource != null) 
        {
            if (isExtraStage && bgmExtraStage != null) PlayBGM(bgmExtraStage, volBgmExtraStage); 
            else if (bgmPlaying != null) PlayBGM(bgmPlaying, volBgmPlaying);
        }

        // ReSet runs by name two seconds later in scaled time and hides the stage label then.
        Invoke("ReSet", 2.0f);
    }

    /// <summary>
    /// Public test for whether play is held: true during intros, game over, endings and the goal
    /// walk. SpawnExtraEnemyRoutine polls it.
    /// </summary>
    public bool IsEnd ()
    {
        return endFlg || isGoalSequence;
    }

    /// <summary>
    /// This subtracts damage with no floor and starts game over at zero or below. For example,
    /// power 5 after a 10-point hit becomes -5, which the hearts show as empty.
    /// </summary>
    public void LossPower(int n)
    {
        power = power - n;
        UpdateHUD();

        if (power <= 0) BadEnd();
    }

    // --- BGM再生ヘルパー: 指定された個別ボリューム倍率と共通Volumeスライダーを合成して再生 ---
    private void PlayBGM(AudioClip clip, float individualVolume)
    {
        // Without a source or a clip this returns at once, leaving the current music and
        // multiplier as they are.
        if (bgmSource == null || clip == null) return;

        // The factor is stored so that slider changes during this clip keep its balance.
        currentBgmMultiplier = individualVolume; 
        bgmSource.Stop();
        bgmSource.clip = clip;
        bgmSource.loop = true;
        
        float vol = (bgmSlider != null) ? bgmSlider.value : 1.0f;
        // Final volume = slider value (1 when there is no slider) * clip factor * category factor.
        bgmSource.volume = vol * currentBgmMultiplier * bgmCategoryFactor;
        bgmSource.Play();
    }

    /// <summary>
    /// This spawns the floating text prefab two units above pos and passes it the text and colour;
    /// without a prefab nothing is shown.
    /// </summary>
    public void ShowFloatingText(Vector3 pos, string text, Color color)
    {
        if (floatingTextPrefab == null) return;
        
        Vector3 spawnPos = pos + Vector3.up * 2.0f; 
        GameObject obj = Instantiate(floatingTextPrefab, spawnPos, Quaternion.identity);
        FloatingText ft = obj.GetComponent<FloatingText>();
        if (ft != null)
        {
            ft.Setup(text, color);
        }
    }

    /// <summary>
    /// This credits a defeated enemy: it adds enemyDefeatScore, counts the defeat for the HARD
    /// sector test, shows a rich-text label at the position and plays the defeat sound.
    /// </summary>
    public void AddEnemyDefeatScore(Vector3 position)
    {
        totalScore += enemyDefeatScore;
        UpdateHUD(); // スコアのリアルタイム UI 反映

        // 通常ステージ中の撃破のみカウント
        if (isHardMode && !isExtraStage)
        {
            // Defeats are counted only where SetupEnemies counts spawns, so the two sector numbers
            // stay comparable.
            totalEnemiesDefeatedInSector++;
        }
        
        string s = "<color=#00FFFF>+" + enemyDefeatScore.ToString() + "point</color>"; // シアンフォント
        ShowFloatingText(position, s, Color.white);

        // 敵撃破時の効果音を再生
        if (seSource != null && seEnemyDefeat != null)
        {
            seSource.PlayOneShot(seEnemyDefeat, volSeEnemyDefeat);
        }
    }

    // --- スライダーの横移動による音量調整処理、および各種カーソル操作 ---
    private void HandleVolumeControl()
    {
        // This handles settings-panel input. Vertical input moves among the eight entries with
        // wrap and a 0.2-second real-time delay. Horizontal input changes the selected slider by
        // 0.05 every 0.05 seconds while held, so going from 0 to 1 takes 20 steps, about one
        // second. A activates entries 2 to 7.
        float vertical = Input.GetAxis("Vertical");
        float horizontal = Input.GetAxis("Horizontal");

        if (inputTimer > 0) inputTimer -= Time.unscaledDeltaTime;

        // 1. 上下方向：全8項目間のカーソルの移動 (BGM, SE, フルスクリーン, ウインドウモード, ステージ選択, セーブ, ロード, 終了する)
        if (inputTimer <= 0 && Mathf.Abs(vertical) > 0.5f)
        {
            if (vertical < -0.5f) selectedSliderIndex = (selectedSliderIndex + 1) % 8;
            else if (vertical > 0.5f) selectedSliderIndex = (selectedSliderIndex - 1 + 8) % 8;
            
            UpdateSliderScale();
            
            if (seSource != null && seMenuSelect != null)
                seSource.PlayOneShot(seMenuSelect, 1.0f);
                
            inputTimer = 0.2f; // カーソル移動の誤作動防止ディレイ
        }

        // 2. 左右方向：BGM / SE スライダーの連続変更
        if (inputTimer <= 0 && Mathf.Abs(horizontal) > 0.5f)
        {
            float step = horizontal > 0 ? 0.05f : -0.05f;

            if (selectedSliderIndex == 0)
            {
                if (bgmSlider != null)
                {
                    // Assigning the value fires the slider's onValueChanged, whose handler repeats
                    // this volume update; the slider also clamps the value to its range.
                    bgmSlider.value += step;
                    bgmSource.volume = bgmSlider.value * currentBgmMultiplier * bgmCategoryFactor;
                }
            }
            else if (selectedSliderIndex == 1)
            {
                if (seSlider != null)
                {
                    seSlider.value += step;
                    float currentSeVol = seSlider.value * seCategoryFactor;
                    seSource.volume = currentSeVol; 
                    
                    if (player != null)
                    {
                        PiyoKoroScript1 hop = player.GetComponent<PiyoKoroScript1>();
                        if (hop != null && hop.seSource != null) 
                        {
                            hop.seSource.volume = currentSeVol;
                        }
                    }

                    // A preview plays only when nothing else is sounding, so holding the stick
                    // does not stack previews.
                    if (!seSource.isPlaying && seJumpForPreview != null)
                    {
                        seSource.PlayOneShot(seJumpForPreview, volJumpMultiplier);
                    }
                }
            }

            inputTimer = 0.05f;
        }

        // 3. 決定ボタン (Aボタン) によるメニュー項目の実行
        if (Input.GetKeyDown(KeyCode.JoystickButton0))
        {
            // Only A confirms here, unlike the game-over and ending menus, which also accept Space
            // and Enter; entries 0 and 1 have no confirm action.
            if (selectedSliderIndex == 2)
            {
                ExecuteFullscreenButton();
            }
            else if (selectedSliderIndex == 3)
            {
                ExecuteExitFullscreenButton();
            }
            else if (selectedSliderIndex == 4)
            {
                ExecuteStageSelectButton();
            }
            else if (selectedSliderIndex == 5)
            {
                if (seSource != null && seMenuSelect != null)
                    seSource.PlayOneShot(seMenuSelect, 1.0f);
                SaveGame();
            }
            else if (selectedSliderIndex == 6)
            {
                if (seSource != null && seMenuSelect != null)
                    seSource.PlayOneShot(seMenuSelect, 1.0f);
                LoadGame();
            }
            else if (selectedSliderIndex == 7)
            {
                ExecuteQuitButton();
            }
        }
    }

    /// <summary>
    /// This highlights the settings entry matching selectedSliderIndex at 1.1 times its original
    /// scale in selectedColor, and restores every other entry.
    /// </summary>
    private void UpdateSliderScale()
    {
        float scaleFactor = 1.1f;

        // 0番: BGMスライダー
        if (bgmSlider != null)
        {
            bgmSlider.transform.localScale = (selectedSliderIndex == 0) ? bgmSliderInitScale * scaleFactor : bgmSliderInitScale;
            // For sliders, the first Image found in the hierarchy, which may be the slider's own
            // or a child's, is the one tinted.
            Image img = bgmSlider.GetComponentInChildren<Image>();
            if (img != null) img.color = (selectedSliderIndex == 0) ? selectedColor : normalColor;
        }

        // 1番: SEスライダー
        if (seSlider != null)
        {
            seSlider.transform.localScale = (selectedSliderIndex == 1) ? seSliderInitScale * scaleFactor : seSliderInitScale;
            Image img = seSlider.GetComponentInChildren<Image>();
            if (img != null) img.color = (selectedSliderIndex == 1) ? selectedColor : normalColor;
        }

        // 2番: フルスクリーンボタン
        if (fullscreenButton != null)
        {
            fullscreenButton.transform.localScale = (selectedSliderIndex == 2) ? fullscreenBtnInitScale * scaleFactor : fullscreenBtnInitScale;
            Image img = fullscreenButton.GetComponent<Image>();
            if (img != null) img.color = (selectedSliderIndex == 2) ? selectedColor : normalColor;
        }

        // 3番: ウインドウモード（フルスクリーン解除）ボタン
        if (exitFullscreenButton != null)
        {
            exitFullscreenButton.transform.localScale = (selectedSliderIndex == 3) ? exitFullscreenBtnInitScale * scaleFactor : exitFullscreenBtnInitScale;
            Image img = exitFullscreenButton.GetComponent<Image>();
            if (img != null) img.color = (selectedSliderIndex == 3) ? selectedColor : normalColor;
        }

        // 4番: ステージ選択ボタン
        if (stageSelectButton != null)
        {
            stageSelectButton.transform.localScale = (selectedSliderIndex == 4) ? stageSelectBtnInitScale * scaleFactor : stageSelectBtnInitScale;
            Image img = stageSelectButton.GetComponent<Image>();
            if (img != null) img.color = (selectedSliderIndex == 4) ? selectedColor : normalColor;
        }

        // 5番: セーブボタン
        if (saveButton != null)
        {
            saveButton.transform.localScale = (selectedSliderIndex == 5) ? saveBtnInitScale * scaleFactor : saveBtnInitScale;
            Image img = saveButton.GetComponent<Image>();
            if (img != null) img.color = (selectedSliderIndex == 5) ? selectedColor : normalColor;
        }

        // 6番: ロードボタン
        if (loadButton != null)
        {
            loadButton.transform.localScale = (selectedSliderIndex == 6) ? loadBtnInitScale * scaleFactor : loadBtnInitScale;
            Image img = loadButton.GetComponent<Image>();
            if (img != null) img.color = (selectedSliderIndex == 6) ? selectedColor : normalColor;
        }

        // 7番: 終了ボタン
        if (quitButton != null)
        {
            quitButton.transform.localScale = (selectedSliderIndex == 7) ? quitBtnInitScale * scaleFactor : quitBtnInitScale;
            Image img = quitButton.GetComponent<Image>();
            if (img != null) img.color = (selectedSliderIndex == 7) ? selectedColor : normalColor;
        }
    }

    /// <summary>
    /// UpdateHUD refreshes every HUD element from the current state; callers run it after any
    /// change to score, power, items or stage.
    /// </summary>
    private void UpdateHUD()
    {
        if (stageTextTMP != null)
        {
            string modePrefix = isHardMode ? "[HARD] " : "[EASY] ";
            if (isExtraStage)
            {
                stageTextTMP.text = modePrefix + "EXTRA STAGE";
            }
            else
            {
                stageTextTMP.text = modePrefix + "Stage: " + currentStage;
            }
        }

        if (scoreTextTMP != null)
        {
            string modeLabel = isHardMode ? "(HARD)" : "(EASY)";
            // The displayed best is the larger of the stored record and the running score, so it
            // rises during play before CheckAndSaveHighScore stores it.
            int displayHighScore = isHardMode ? Mathf.Max(highScoreHard, totalScore) : Mathf.Max(highScoreEasy, totalScore);
            // The "#,0" format adds group separators, so 12345 shows as 12,345 in cultures that
            // use commas.
            scoreTextTMP.text = "Hi Score" + modeLabel + ": " + displayHighScore.ToString("#,0") + "\n" +
                                "Score" + modeLabel + ": " + totalScore.ToString("#,0");
        }

        if (powerTextTMP != null)
        {
            powerTextTMP.text = power.ToString() + "%";
        }

        if (itemsTextTMP != null)
        {
            if (itemsRemaining <= 0)
            {
                itemsTextTMP.text = "Items: " + totalItemsInStage + " / " + totalItemsInStage + " Complete!";
            }
            else
            {
                // The collected count is the stage total minus the remaining items: 7 in total
                // with 3 left shows 4 / 7.
                itemsTextTMP.text = "Items: " + (totalItemsInStage - itemsRemaining) + " / " + totalItemsInStage;
            }
        }

        if (powerSlider != null)
        {
            powerSlider.value = power;
        }
        // --- ハート演出（5グループ10段階制御） ---
        if (heartImages != null && heartImages.Length == 5)
        {
            // Heart i is full at 20 * i + 11 or more, half at 20 * i + 1 or more, and empty
            // otherwise. Power 45 gives two full hearts, one half heart and two empty ones, and
            // power 0 or below empties all five.
            for (int i = 0; i < 5; i++)
            {
                int threshold1 = (i * 20) + 11; // i=0で11, 1:31, 2:51, 3:71, 4:91
                int threshold2 = (i * 20) + 1;  // i=0で1, 1:21, 2:41, 3:61, 4:81
                
                if (power >= threshold1)
                {
                    heartImages[i].sprite = heart10;
                }
                else if (power >= threshold2)
                {
                    heartImages[i].sprite = heart05;
                }
                else
                {
                    heartImages[i].sprite = heart00;
                }
            }
        }
    }

    /// <summary>
    /// This handles stage-select input. Vertical input moves between the slider and the start
    /// button. Horizontal input on the slider steps tempSelectedStage by one every 0.15 seconds of
    /// real time, within 1 and the unlocked maximum. A on the start button begins the stage.
    /// </summary>
    private void HandleStageSelectControl()
    {
        float vertical = Input.GetAxis("Vertical");
        float horizontal = Input.GetAxis("Horizontal");

        if (inputTimer > 0) inputTimer -= Time.unscaledDeltaTime;

        // 1. 上下カーソル移動：スライダー (0)、スタートボタン (1)
        if (inputTimer <= 0 && Mathf.Abs(vertical) > 0.5f)
        {
            if (vertical < -0.5f) stageSelectIndex = (stageSelectIndex + 1) % 2;
            else if (vertical > 0.5f) stageSelectIndex = (stageSelectIndex - 1 + 2) % 2;
            
            UpdateStageSelectScale();
            if (seSource != null && seMenuSelect != null)
                seSource.PlayOneShot(seMenuSelect, 1.0f);
            inputTimer = 0.2f;
        }

        // 2. スライダー選択中の左右移動による値変更
        if (stageSelectIndex == 0 && inputTimer <= 0 && Mathf.Abs(horizontal) > 0.5f)
        {
            int maxAllowedStage = isHardMode ? maxStageHard : maxStageEasy;
            
            // 裏技適用中は 1 〜 99 まで全階の選択を許可
            if (isCheatStageUnlock)
            {
                maxAllowedStage = 99;
            }

            if (horizontal > 0.5f)
            {
                tempSelectedStage++;
                if (tempSelectedStage > maxAllowedStage) tempSelectedStage = maxAllowedStage; // 開放されていないステージは選択不可
            }
            else if (horizontal < -0.5f)
            {
                tempSelectedStage--;
                if (tempSelectedStage < 1) tempSelectedStage = 1;
            }

            // Setting the slider also fires OnStageSliderDragged, which rounds the same value back
            // into tempSelectedStage and the label.
            if (stageSlider != null) stageSlider.value = tempSelectedStage;
            if (stageValueTextTMP != null) stageValueTextTMP.text = tempSelectedStage.ToString();

            if (seSource != null && seMenuSelect != null)
                seSource.PlayOneShot(seMenuSelect, 1.0f);
            inputTimer = 0.15f;
        }

        // 3. 決定ボタン（スタートボタン選択中）
        if (Input.GetKeyDown(KeyCode.JoystickButton0) && stageSelectIndex == 1)
        {
            ExecuteStageStart();
        }
    }

    /// <summary>
    /// This enlarges and tints the selected stage-select control and restores the other one.
    /// </summary>
    private void UpdateStageSelectScale()
    {
        float scaleFactor = 1.1f;

        // 0番: スライダー
        if (stageSlider != null)
        {
            stageSlider.transform.localScale = (stageSelectIndex == 0) ? stageSliderInitScale * scaleFactor : stageSliderInitScale;
            Image img = stageSlider.GetComponentInChildren<Image>();
            if (img != null) img.color = (stageSelectIndex == 0) ? selectedColor : normalColor;
        }

        // 1番: スタートボタン
        if (stageSelectStartButtonObj != null)
        {
            stageSelectStartButtonObj.transform.localScale = (stageSelectIndex == 1) ? stageStartBtnInitScale * scaleFactor : stageStartBtnInitScale;
            Image img = stageSelectStartButtonObj.GetComponent<Image>();
            if (img != null) img.color = (stageSelectIndex == 1) ? selectedColor : normalColor;
        }
    }

    /// <summary>
    /// The manual save file is per mode and sits in the folder above Application.dataPath, so EASY
    /// and HARD saves never overwrite each other.
    /// </summary>
    private string GetSaveFilePath()
    {
        string modeSuffix = isHardMode ? "_hard" : "_easy";
        return Application.dataPath + "/../saveData" + modeSuffix + ".json";
    }

    /// <summary>
    /// This is the JSON shape for manual saves and auto-saves. JsonUtility cannot serialize a
    /// two-dimensional array, so the grid is stored as a flat bool list of mazeW * mazeW entries.
    /// Positions are world coordinates at the moment of saving.
    /// </summary>
    [System.Serializable]
    public class SaveData
    {
        public int currentStage;
        public int totalScore;
        public int scoreAtStageStart;
        public int power;
        public int itemsRemaining;
        public int totalItemsInStage;

        public int mazeW;
        public bool isExtraStage;
        public int totalEnemiesSpawnedInSector;
        public int totalEnemiesDefeatedInSector;
        public List<bool> mazeData;

        public float playerX;
        public float playerY;
        public float playerZ;

        public float goalX;
        public float goalY;
        public float goalZ;
        /// <summary>
        /// Only the goal's Y angle is restored; on load the other two angles come from the prefab.
        /// </summary>
        public float goalRotY;

        public List<EnemySaveData> enemies;
        public List<ItemSaveData> items;
    }

    /// <summary>
    /// This progress data is shared by both modes: the unlocked stages and best scores, kept in one
    /// file separate from the per-mode saves.
    /// </summary>
    [System.Serializable]
    public class SystemData
    {
        public int maxStageEasy = 1;
        public int maxStageHard = 1;
        public int highScoreEasy = 0;
        public int highScoreHard = 0;
    }

    [System.Serializable]
    public class EnemySaveData
    {
        public float x;
        public float y;
        public float z;
    }

    [System.Serializable]
    public class ItemSaveData
    {
        public float x;
        public float y;
        public float z;
        public int type; // 0:Normal, 1:Rare, 2:SuperRare
    }

    /// <summary>
    /// This writes the current state, including the live positions of enemies and items, to the
    /// mode's manual save file, replacing any earlier save. Nothing is written before the first
    /// stage has built a grid.
    /// </summary>
    private void SaveGame()
    {
        if (currentMazeData == null) return;

        SaveData data = new SaveData();
        data.currentStage = currentStage;
        data.totalScore = totalScore;
        data.scoreAtStageStart = scoreAtStageStart;
        data.power = power;
        data.itemsRemaining = itemsRemaining;
        data.totalItemsInStage = totalItemsInStage;

        data.mazeW = currentMazeW;
        data.isExtraStage = isExtraStage;
        data.totalEnemiesSpawnedInSector = totalEnemiesSpawnedInSector;
        data.totalEnemiesDefeatedInSector = totalEnemiesDefeatedInSector;

        data.mazeData = new List<bool>();
        for (int x = 0; x < currentMazeW; x++)
        {
            for (int y = 0; y < currentMazeW; y++)
            {
                data.mazeData.Add(currentMazeData[x, y]);
            }
        }

        if (player != null)
        {
            data.playerX = player.transform.position.x;
            data.playerY = player.transform.position.y;
            data.playerZ = player.transform.position.z;
        }

        if (activeGoalT != null)
        {
            data.goalX = activeGoalT.position.x;
            data.goalY = activeGoalT.position.y;
            data.goalZ = activeGoalT.position.z;
            data.goalRotY = activeGoalT.eulerAngles.y;
        }

        data.enemies = new List<EnemySaveData>();
        // Only objects still tagged enemy or item are saved; objects being cleared have already
        // lost their tag.
        GameObject[] currentEnemies = GameObject.FindGameObjectsWithTag("enemy");
        foreach (var e in currentEnemies)
        {
            EnemySaveData es = new EnemySaveData();
            es.x = e.transform.position.x;
            es.y = e.transform.position.y;
            es.z = e.transform.position.z;
            data.enemies.Add(es);
        }

        data.items = new List<ItemSaveData>();
        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (var i in currentItems)
        {
            ItemSaveData isd = new ItemSaveData();
            isd.x = i.transform.position.x;
            isd.y = i.transform.position.y;
            isd.z = i.transform.position.z;

            ItemScript its = i.GetComponent<ItemScript>();
            if (its != null)
            {
                // The type comes from ItemScript and defaults to normal (0) when the component is
                // missing.
                isd.type = its.itemType;
            }
            else
            {
                isd.type = 0;
            }

            data.items.Add(isd);
        }

        string json = JsonUtility.ToJson(data, true);
        string path = GetSaveFilePath();
        // WriteAllText replaces the whole file; if it throws, the success message below is
        // skipped.
        System.IO.File.WriteAllText(path, json);
        
        if (player != null)
        {
            ShowFloatingText(player.transform.position, "<color=#00FF00>SAVE SUCCESS!</color>", Color.white);
        }
    }

    /// <summary>
    /// This loads the mode's manual save in the middle of a stage, with the same rebuild as
    /// LoadAutoGame, but the player returns to wherever the save was made, with the saved power. A
    /// missing file only shows NO DATA. Afterwards it closes the settings panel, unpauses, holds
    /// play and replays the intro.
    /// </summary>
    private void LoadGame()
    {
        string path = GetSaveFilePath();
        if (!System.IO.File.Exists(path))
        {
            if (player != null)
            {
                ShowFloatingText(player.transform.position, "<color=#FF0000>NO DATA</color>", Color.white);
            }
            return;
        }

        string json = System.IO.File.ReadAllText(path);
        SaveData data = JsonUtility.FromJson<SaveData>(json);

        // Clearing untags and destroys the current objects before the saved ones are created, so
        // searches in the same frame see only the loaded objects.
        ClearExistingMaze();
        fallingObjects.Clear();

        currentStage = data.currentStage;
        totalScore = data.totalScore;
        scoreAtStageStart = data.scoreAtStageStart;
        power = data.power;
        itemsRemaining = data.itemsRemaining;
        totalItemsInStage = data.totalItemsInStage;
        
        currentMazeW = data.mazeW;
        isExtraStage = data.isExtraStage;
        totalEnemiesSpawnedInSector = data.totalEnemiesSpawnedInSector;
        totalEnemiesDefeatedInSector = data.totalEnemiesDefeatedInSector;

        currentMazeData = new bool[currentMazeW, currentMazeW];
        int idx = 0;
        for (int x = 0; x < currentMazeW; x++)
        {
            for (int y = 0; y < currentMazeW; y++)
            {
                currentMazeData[x, y] = data.mazeData[idx++];
            }
        }

        CreateMazeObjects(currentMazeData, currentMazeW);

        if (groundRenderer != null)
        {
            float floorSide = currentMazeW - 0.5f;
            float scaleFactor = floorSide / 10.0f;
            groundRenderer.transform.localScale = new Vector3(scaleFactor, 1f, scaleFactor);
            
            float centerShift = (currentMazeW - 1f) / 2f;
            groundRenderer.transform.position = new Vector3(
                centerShift, 
                groundRenderer.transform.position.y, 
                centerShift
            );
            
            groundRenderer.material.mainTextureScale = new Vector2(floorSide, floorSide);
        }

        // ロード時に該当ステージのスカイボックスをローテーションに沿って復元
        if (stageSkyboxes != null && stageSkyboxes.Length > 0)
        {
            int skyboxIndex = (currentStage - 1) % stageSkyboxes.Length;
            if (stageSkyboxes[skyboxIndex] != null)
                RenderSettings.skybox = stageSkyboxes[skyboxIndex];
        }

        // ロード時に該当ステージの環境光に沿ってライトを復元(4ステージ周期)
        if (directionalLight != null)
        {
            int lightIDIndex = (currentStage - 1) % 4;
            if (lightIDIndex == 0)
            {
                directionalLight.transform.rotation = Quaternion.Euler(70f, 0f, 0f);
                directionalLight.color = colorDay;
                directionalLight.intensity = intensityDay;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightIDIndex == 1)
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 90f, 0f);
                directionalLight.color = colorEvening;
                directionalLight.intensity = intensityEvening;
                directionalLight.shadows = LightShadows.Soft;
            }
            else if (lightIDIndex == 2)
            {
                directionalLight.transform.rotation = Quaternion.Euler(60f, 0f, 0f);
                directionalLight.color = colorNight;
                directionalLight.intensity = intensityNight;
                directionalLight.shadows = LightShadows.None;
            }
            else if (lightIDIndex == 3)
            {
                directionalLight.transform.rotation = Quaternion.Euler(20f, 270f, 0f);
                directionalLight.color = colorMorning;
                directionalLight.intensity = intensityMorning;
                directionalLight.shadows = LightShadows.Soft;
            }
        }

        if (goalPrefab != null)
        {
            Vector3 pfRot = goalPrefab.transform.eulerAngles;
            Quaternion finalRotation = Quaternion.Euler(pfRot.x, data.goalRotY, pfRot.z);
            Vector3 dropPos = new Vector3(data.goalX, dropHeight, data.goalZ);
            GameObject goalObj = Instantiate(goalPrefab, dropPos, finalRotation);
            goalObj.name = "goal";

            Rigidbody[] rbs = goalObj.GetComponentsInChildren<Rigidbody>();
            foreach (var rb in rbs) rb.isKinematic = true;

            activeGoalT = goalObj.transform;
            fallingObjects.Add(goalObj.transform);
        }

        if (isExtraStage)
        {
            SetupExtraStageEnemies(currentMazeData, currentMazeW, activeGoalT);
        }
        else
        {
            float targetSpeed;
            if (isHardMode)
            {
                targetSpeed = hardEnemySpeed + (currentStage - 1) * hardSpeedIncrement;
            }
            else
            {
                targetSpeed = baseEnemySpeed + (currentStage - 1) * enemySpeedIncrement;
            }

            GameObject currentEnemyPrefab = GetCurrentEnemyPrefab();
            foreach (var e in data.enemies)
            {
                if (currentEnemyPrefab == null) break;
                Vector3 ePos = new Vector3(e.x, e.y, e.z);
                GameObject enemy = Instantiate(currentEnemyPrefab, ePos, Quaternion.identity);
                enemy.name = "enemy";
                enemy.tag = "enemy";

                EnemyMoveScript eScript = enemy.GetComponent<EnemyMoveScript>();
                if (eScript != null)
                {
                    eScript.SetSpeed(targetSpeed);
                    eScript.SetRotationSpeed(enemyRotationSpeed);
                    if (activeGoalT != null)
                    {
                        eScript.SetGoalInfo(activeGoalT, enemyGoalAvoidanceDistance);
                    }
                }
            }
        }

        foreach (var itm in data.items)
        {
            GameObject pfToUse = itemPrefab;
            int recToUse = normalRecovery;
            int scoToUse = normalScore;
            Color colToUse = Color.green;

            if (itm.type == 2)
            {
                if (superRareItemPrefab != null) pfToUse = superRareItemPrefab;
                recToUse = superRareRecovery;
                scoToUse = superRareScore;
                colToUse = new Color(1.0f, 0.84f, 0.0f);
            }
            else if (itm.type == 1)
            {
                if (rareItemPrefab != null) pfToUse = rareItemPrefab;
                recToUse = rareRecovery;
                scoToUse = rareScore;
                colToUse = Color.cyan;
            }

            if (pfToUse == null) continue;

            Vector3 iPos = new Vector3(itm.x, itm.y, itm.z);
            GameObject item = Instantiate(pfToUse, iPos, pfToUse.transform.rotation);
            item.tag = "item";
            
            ItemScript its = item.GetComponent<ItemScript>();
            if (its != null)
            {
                its.Setup(recToUse, scoToUse, colToUse, itm.type);
                // The saved height already holds the item's heightOffset that Setup adds.
                item.transform.position = iPos;
            }

            BoxCollider col = item.GetComponent<BoxCollider>();
            if (col != null) col.isTrigger = true;
        }

        if (player != null)
        {
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.linearVelocity = Vector3.zero;
            }
            player.transform.position = new Vector3(data.playerX, data.playerY, data.playerZ);
        }

        UpdateHUD();

        isSettingOpen = false;
        if (volumePanel != null) volumePanel.SetActive(false);
        if (menuButtonObj != null) menuButtonObj.SetActive(true);
        // The settings panel paused time, and the intro's scaled waits need it running.
        Time.timeScale = 1f;

        // Holds play until the intro sequence calls ReSet; the saved power is kept.
        endFlg = true;
        // The intro drops the walls and goal into place, restarts the BGM and calls ReSet.
        StartCoroutine(NormalStageStartSequence());

        if (player != null)
        {
            ShowFloatingText(player.transform.position, "<color=#00FFFF>LOAD SUCCESS!</color>", Color.white);
        }
    }

    /// <summary>
    /// The auto-save file is per mode and sits beside the manual one; StartStage writes it and
    /// retry after game over reads it.
    /// </summary>
    private string GetAutoSaveFilePath()
    {
        string modeSuffix = isHardMode ? "_hard" : "_easy";
        return Application.dataPath + "/../autoSaveData" + modeSuffix + ".json";
    }

    /// <summary>
    /// This writes the same content as SaveGame, silently, to the auto-save file on each
    /// StartStage, right after the stage is built and before the intro moves anything. The goal's
    /// saved height is therefore still raised.
    /// </summary>
    private void AutoSaveGame()
    {
        if (currentMazeData == null) return;

        SaveData data = new SaveData();
        data.currentStage = currentStage;
        data.totalScore = totalScore;
        data.scoreAtStageStart = scoreAtStageStart;
        data.power = power;
        data.itemsRemaining = itemsRemaining;
        data.totalItemsInStage = totalItemsInStage;

        data.mazeW = currentMazeW;
        data.isExtraStage = isExtraStage;
        data.totalEnemiesSpawnedInSector = totalEnemiesSpawnedInSector;
        data.totalEnemiesDefeatedInSector = totalEnemiesDefeatedInSector;

        data.mazeData = new List<bool>();
        for (int x = 0; x < currentMazeW; x++)
        {
            for (int y = 0; y < currentMazeW; y++)
            {
                data.mazeData.Add(currentMazeData[x, y]);
            }
        }

        if (player != null)
        {
            data.playerX = player.transform.position.x;
            data.playerY = player.transform.position.y;
            data.playerZ = player.transform.position.z;
        }

        if (activeGoalT != null)
        {
            data.goalX = activeGoalT.position.x;
            data.goalY = activeGoalT.position.y;
            data.goalZ = activeGoalT.position.z;
            data.goalRotY = activeGoalT.eulerAngles.y;
        }

        data.enemies = new List<EnemySaveData>();
        GameObject[] currentEnemies = GameObject.FindGameObjectsWithTag("enemy");
        foreach (var e in currentEnemies)
        {
            EnemySaveData es = new EnemySaveData();
            es.x = e.transform.position.x;
            es.y = e.transform.position.y;
            es.z = e.transform.position.z;
            data.enemies.Add(es);
        }

        data.items = new List<ItemSaveData>();
        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (var i in currentItems)
        {
            ItemSaveData isd = new ItemSaveData();
            isd.x = i.transform.position.x;
            isd.y = i.transform.position.y;
            isd.z = i.transform.position.z;

            ItemScript its = i.GetComponent<ItemScript>();
            if (its != null)
            {
                isd.type = its.itemType;
            }
            else
            {
                isd.type = 0;
            }

            data.items.Add(isd);
        }

        string json = JsonUtility.ToJson(data, true);
        string path = GetAutoSaveFilePath();
        System.IO.File.WriteAllText(path, json);
    }

    /// <summary>
    /// This picks the enemy prefab by stage, cycling through the array: with three prefabs, stages
    /// 1, 4 and 7 use index 0 and stage 5 uses index 1. It returns null for an empty array, and a
    /// null slot yields null as well.
    /// </summary>
    private GameObject GetCurrentEnemyPrefab()
    {
        if (enemyPrefabs == null || enemyPrefabs.Length == 0) return null;
        int index = (currentStage - 1) % enemyPrefabs.Length;
        return enemyPrefabs[index];
    }

    /// <summary>
    /// One progress file serves both modes and sits beside the save files.
    /// </summary>
    private string GetSystemDataFilePath()
    {
        return Application.dataPath + "/../systemData.json";
    }

    /// <summary>
    /// This writes unlocks and best scores together; it is called when a stage is newly unlocked
    /// and when a record is beaten.
    /// </summary>
    private void SaveSystemData()
    {
        SystemData data = new SystemData();
        data.maxStageEasy = maxStageEasy;
        data.maxStageHard = maxStageHard;
        data.highScoreEasy = highScoreEasy;
        data.highScoreHard = highScoreHard;

        string json = JsonUtility.ToJson(data, true);
        string path = GetSystemDataFilePath();
        System.IO.File.WriteAllText(path, json);
    }

    /// <summary>
    /// This reads progress at startup; without the file the field defaults stay, with stage 1
    /// unlocked and no records.
    /// </summary>
    private void LoadSystemData()
    {
        string path = GetSystemDataFilePath();
        if (System.IO.File.Exists(path))
        {
            string json = System.IO.File.ReadAllText(path);
            SystemData data = JsonUtility.FromJson<SystemData>(json);
            maxStageEasy = data.maxStageEasy;
            maxStageHard = data.maxStageHard;
            highScoreEasy = data.highScoreEasy;
            highScoreHard = data.highScoreHard;
        }
    }

    /// <summary>
    /// This compares the running score with the current mode's record and writes the progress file
    /// only when the score is strictly higher.
    /// </summary>
    private void CheckAndSaveHighScore()
    {
        bool isNewRecord = false;
        if (isHardMode)
        {
            if (totalScore > highScoreHard)
            {
                highScoreHard = totalScore;
                isNewRecord = true;
            }
        }
        else
        {
            if (totalScore > highScoreEasy)
            {
                highScoreEasy = totalScore;
                isNewRecord = true;
            }
        }

        if (isNewRecord)
        {
            SaveSystemData();
        }
    }
    /// <summary>
    /// This animates everything in fallingObjects into place. Each object lands at its current
    /// position minus dropHeight, starts after a random delay of 0 to maxRandomDelay seconds and
    /// falls with t-squared easing over dropDuration, in scaled time. Objects must be raised by
    /// dropHeight before this runs, because running it twice would lower them twice.
    /// </summary>
    private IEnumerator AnimateMazeInRoutine()
    {
        // The count is fixed at this point: objects added later are not animated, and destroyed
        // ones are skipped.
        int count = fallingObjects.Count;
        // An empty list ends the routine at once, for example on an extra stage with no goal
        // prefab.
        if (count == 0) yield break;

        Vector3[] targetPositions = new Vector3[count];
        float[] delays = new float[count];
        bool[] hasLanded = new bool[count];

        for (int i = 0; i < count; i++)
        {
            if (fallingObjects[i] != null)
            {
                targetPositions[i] = fallingObjects[i].position - new Vector3(0, dropHeight, 0);
                delays[i] = Random.Range(0f, maxRandomDelay);
                hasLanded[i] = false;
            }
        }

        float elapsed = 0f;
        float totalTime = maxRandomDelay + dropDuration;
        
        // SE再生の間隔を制限
        float soundCooldownTimer = 0f;
        float soundInterval = 0.1f;

        while (elapsed < totalTime)
        {
            elapsed += Time.deltaTime;
            soundCooldownTimer -= Time.deltaTime;

            for (int i = 0; i < count; i++)
            {
                if (fallingObjects[i] == null) continue;

                float timeSinceStart = elapsed - delays[i];
                if (timeSinceStart < 0f) continue;

                // For example, with dropDuration 0.5 and dropHeight 20, an object delayed 0.3
                // seconds has t = 0.5 at elapsed 0.55, so the squared factor 0.25 puts it 5 units
                // below its start.
                float t = timeSinceStart / dropDuration;
                if (t >= 1.0f) 
                {
                    t = 1.0f;
                    // Each object reports landing once, and the sound is limited to one play every
                    // 0.1 seconds, so a whole maze landing together does not stack hundreds of
                    // sounds.
                    if (!hasLanded[i])
                    {
                        hasLanded[i] = true;
                        // 着地音の再生
                        if (soundCooldownTimer <= 0f)
                        {
                            if (seSource != null && seMazeDrop != null)
                            {
                                // The volume follows the SE slider and category factor at 0.8 of
                                // full.
                                float vol = (seSlider != null) ? seSlider.value * seCategoryFactor * 0.8f : 0.8f;
                                seSource.PlayOneShot(seMazeDrop, vol);
                            }
                            soundCooldownTimer = soundInterval;
                        }
                    }
                }

                float sqrT = t * t;
                Vector3 startPos = targetPositions[i] + new Vector3(0, dropHeight, 0);
                
                fallingObjects[i].position = Vector3.Lerp(startPos, targetPositions[i], sqrT);
            }

            yield return null;
        }

        // After the loop, every object that still exists is set exactly on its landing point.
        for (int i = 0; i < count; i++)
        {
            if (fallingObjects[i] != null)
            {
                fallingObjects[i].position = targetPositions[i];
            }
        }
    }

    /// <summary>
    /// This adds pointer-enter and pointer-exit entries to the object's EventTrigger, creating one
    /// if needed. Entering index -1 highlights the menu button. Other indices move the cursor of
    /// the active menu, mapping 10 and 11 to game-over entries 0 and 1 and 20 and 21 to ending
    /// entries 0 and 1, with a sound only when the selection changes. Exit is handled only for the
    /// menu button, so menu highlights stay on the last hovered entry.
    /// </summary>
    private void AddHoverEvent(GameObject obj, int index)
    {
        EventTrigger trigger = obj.GetComponent<EventTrigger>();
        if (trigger == null)
        {
            trigger = obj.AddComponent<EventTrigger>();
        }

        EventTrigger.Entry enterEntry = new EventTrigger.Entry();
        enterEntry.eventID = EventTriggerType.PointerEnter;
        enterEntry.callback.AddListener((data) => {
            if (index == -1)
            {
                if (menuButtonObj != null)
                {
                    menuButtonObj.transform.localScale = menuBtnInitScale * 1.1f;
                    Image img = menuButtonObj.GetComponent<Image>();
                    if (img != null) img.color = selectedColor;
                }
            }
            else
            {
                if (isGameOverSelection)
                {
                    int newSelect = (index == 10) ? 0 : 1;
                    if (gameOverSelectIndex != newSelect)
                    {
                        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
                    }
                    gameOverSelectIndex = newSelect;
                    UpdateGameOverScale();
                }
                else if (isEndingSelection)
                {
                    int newSelect = (index == 20) ? 0 : 1;
                    if (endingSelectIndex != newSelect)
                    {
                        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
                    }
                    endingSelectIndex = newSelect;
                    UpdateEndingScale();
                }
                else if (isSettingOpen || isStageSelectOpen)
                {
                    if (isStageSelectOpen)
                    {
                        if (stageSelectIndex != index)
                        {
                            if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1.0f);
                        }
                    }
                    else if (isSettingOpen)
                    {
                        if (selectedSliderIndex != index)
                        {
                            if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1.0f);
                        }
                    }

                    // Hover uses the index as given, so the indices wired in Start must match the
                    // menu order: 0 and 1 for stage select, 0 to 7 for settings.
                    if (isStageSelectOpen)
                    {
                        stageSelectIndex = index;
                        UpdateStageSelectScale();
                    }
                    else
                    {
                        selectedSliderIndex = index;
                        UpdateSliderScale();
                    }
                }
            }
        });

        EventTrigger.Entry exitEntry = new EventTrigger.Entry();
        exitEntry.eventID = EventTriggerType.PointerExit;
        exitEntry.callback.AddListener((data) => {
            if (index == -1)
            {
                if (menuButtonObj != null)
                {
                    menuButtonObj.transform.localScale = menuBtnInitScale;
                    Image img = menuButtonObj.GetComponent<Image>();
                    if (img != null) img.color = normalColor;
                }
            }
        });

        trigger.triggers.Add(enterEntry);
        trigger.triggers.Add(exitEntry);
    }

    /// <summary>
    /// This handles slider changes, whether from dragging or from code, and ignores them while the
    /// settings panel is closed. It marks the BGM entry as selected and applies slider * current
    /// clip factor * category factor.
    /// </summary>
    private void OnBgmSliderDragged(float value)
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 0;
        UpdateSliderScale();
        bgmSource.volume = value * currentBgmMultiplier * bgmCategoryFactor;
    }

    /// <summary>
    /// This handles SE slider changes in the same way, applying slider * category factor to
    /// seSource and to the player's own SE source.
    /// </summary>
    private void OnSeSliderDragged(float value)
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 1;
        UpdateSliderScale();
        
        float finalSeVol = value * seCategoryFactor;
        seSource.volume = finalSeVol;
        if (player != null)
        {
            PiyoKoroScript1 hop = player.GetComponent<PiyoKoroScript1>();
            if (hop != null && hop.seSource != null) hop.seSource.volume = finalSeVol;
        }
    }

    /// <summary>
    /// These are the mouse click handlers for the settings entries. Each works only while the panel
    /// is open, moves the cursor to its entry and runs the same action as pressing A on the pad.
    /// </summary>
    private void OnStageSelectButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 4;
        UpdateSliderScale();
        ExecuteStageSelectButton();
    }

    private void OnSaveButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 5;
        UpdateSliderScale();
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        SaveGame();
    }

    private void OnLoadButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 6;
        UpdateSliderScale();
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        LoadGame();
    }

    private void OnQuitButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 7;
        UpdateSliderScale();
        ExecuteQuitButton();
    }

    private void OnFullscreenButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 2;
        UpdateSliderScale();
        ExecuteFullscreenButton();
    }

    private void OnExitFullscreenButtonClicked()
    {
        if (!isSettingOpen) return;
        selectedSliderIndex = 3;
        UpdateSliderScale();
        ExecuteExitFullscreenButton();
    }

    /// <summary>
    /// This switches the window to fullscreen; the windowed entry below switches it back.
    /// </summary>
    private void ExecuteFullscreenButton()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        Screen.fullScreen = true;
    }

    private void ExecuteExitFullscreenButton()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        Screen.fullScreen = false;
    }

    /// <summary>
    /// This replaces the settings panel with the stage-select panel without unpausing, so time
    /// stays at 0 until a stage starts or the panel closes. The slider's range is set from 1 to the
    /// unlocked maximum, or 99 after the 7777 entry, so dragging cannot pick a locked stage.
    /// </summary>
    private void ExecuteStageSelectButton()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isSettingOpen = false;
        if (volumePanel != null) volumePanel.SetActive(false);

        isStageSelectOpen = true;
        if (stageSelectPanel != null) stageSelectPanel.SetActive(true); 

        int maxAllowed = isHardMode ? maxStageHard : maxStageEasy;
        
        // 裏技適用中の場合は上限99まで設定
        if (isCheatStageUnlock)
        {
            maxAllowed = 99;
        }

        // The selection starts at the current stage, or at 1 before any stage, clamped to the
        // maximum: with currentStage 7 and maxStageEasy 5 it starts at 5.
        tempSelectedStage = Mathf.Max(1, currentStage); 
        if (tempSelectedStage > maxAllowed) tempSelectedStage = maxAllowed; // 開放されていないステージは選択不可
        
        if (stageSlider != null)
        {
            stageSlider.minValue = 1;
            stageSlider.maxValue = maxAllowed;
            stageSlider.value = tempSelectedStage;
        }
        if (stageValueTextTMP != null) stageValueTextTMP.text = tempSelectedStage.ToString();

        // The cursor starts on the slider.
        stageSelectIndex = 0;
        UpdateStageSelectScale();
    }

    /// <summary>
    /// This closes the panel, unpauses and returns to the title by reloading the scene; the
    /// application keeps running.
    /// </summary>
    private void ExecuteQuitButton()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isSettingOpen = false;
        if (volumePanel != null) volumePanel.SetActive(false);
        Time.timeScale = 1f; 
        ReturnToTitle();
    }

    /// <summary>
    /// The menu button, the Start key and a background click all land here. With stage select open,
    /// this closes that panel and resumes play. Otherwise it toggles the settings panel, pausing
    /// time and hiding the menu button while the panel is open.
    /// </summary>
    private void ToggleMenuPanel()
    {
        if (seSource != null && seMenuSelect != null)
            seSource.PlayOneShot(seMenuSelect, 1.0f);

        if (isStageSelectOpen)
        {
            isStageSelectOpen = false;
            Time.timeScale = 1f;
            if (stageSelectPanel != null) stageSelectPanel.SetActive(false);
            if (menuButtonObj != null) menuButtonObj.SetActive(true);
        }
        else
        {
            isSettingOpen = !isSettingOpen;
            Time.timeScale = isSettingOpen ? 0f : 1f;
            
            if (volumePanel != null)
            {
                volumePanel.SetActive(isSettingOpen);
                if (isSettingOpen)
                {
                    UpdateSliderScale(); // 開いたとき、最後に選択していたカーソル位置をスケール・色に反映する
                }
            }
            
            if (menuButtonObj != null) menuButtonObj.SetActive(!isSettingOpen);
        }
    }

    /// <summary>
    /// Clicking outside the controls closes whichever menu is open; with no menu open it does
    /// nothing.
    /// </summary>
    private void OnVolumePanelBgClicked()
    {
        if (!isSettingOpen && !isStageSelectOpen) return;
        ToggleMenuPanel();
    }

    private void OnStageSliderDragged(float value)
    {
        if (!isStageSelectOpen) return;
        stageSelectIndex = 0;
        UpdateStageSelectScale();
        // Slider values may be fractional, so they are rounded to a whole stage number.
        tempSelectedStage = Mathf.RoundToInt(value);
        if (stageValueTextTMP != null) stageValueTextTMP.text = tempSelectedStage.ToString();
    }

    private void OnStageStartButtonClicked()
    {
        if (!isStageSelectOpen) return;
        stageSelectIndex = 1;
        UpdateStageSelectScale();
        ExecuteStageStart();
    }

    /// <summary>
    /// This starts the selected stage as a normal stage. Choosing the number already being played
    /// counts as a restart, so the score returns to its stage-start value; any other number keeps
    /// the current score as the new base.
    /// </summary>
    private void ExecuteStageStart()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isStageSelectOpen = false;
        if (stageSelectPanel != null) stageSelectPanel.SetActive(false);
        isExtraStage = false;
        // The transition's fade-out uses unscaled time, so it runs even though the menu has paused
        // the game; StartStage then unpauses.
        StartCoroutine(TransitionToNextStageRoutine(tempSelectedStage, false));
    }

    /// <summary>
    /// This runs when the password field is submitted. Each known code runs one debug action, and
    /// any other input does nothing. The panel then closes, and time resumes unless a menu is open,
    /// which is the case after 7777 opens stage select.
    /// </summary>
    public void OnPasswordEntered(string pwd)
    {
        if (pwd == "6666")
        {
            ExecuteCheat6666();
        }
        else if (pwd == "7777")
        {
            ExecuteCheat7777();
        }
        else if (pwd == "8888")
        {
            ExecuteCheat8888();
        }
        else if (pwd == "9999")
        {
            ExecuteCheat9999();
        }
        else if (pwd == "5555")
        {
            ExecuteCheat5555();
        }
        else if (pwd == "4444")
        {
            ExecuteCheat4444();
        }
        else if (pwd == "3333")
        {
            ExecuteCheat3333();
        }

        if (passwordPanel != null) passwordPanel.SetActive(false);
        if (!isSettingOpen && !isStageSelectOpen) Time.timeScale = 1f;
    }

    /// <summary>
    /// This debug jump starts HARD extra stage 25 directly, with no fade, removes the items and
    /// puts the player two units in front of the goal, facing the exit. Since (25 - 1) % 12 is 0,
    /// clearing the stage makes NextStage run the HARD ending. StartStage has already auto-saved
    /// the stage with its items before they are removed.
    /// </summary>
    private void ExecuteCheat4444()
    {
        // HARDのエクストラステージ（25ステージ）の進行確認
        isHardMode = true;
        isExtraStage = true;

        // 25ステージを即座に開始
        StartStage(25); 

        // キャラを即座にゴール手前まで移動
        itemsRemaining = 0;
        // Destroy takes effect at the end of the frame; itemsRemaining is already 0, so the HUD
        // shows the items as complete.
        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (var itm in currentItems) Destroy(itm);

        if (player != null && activeGoalT != null)
        {
            Vector3 forward = activeGoalT.up;
            forward.y = 0;
            forward.Normalize();
            // The intro has not dropped the goal yet, so it is still raised by dropHeight here,
            // and the height is forced to the standing height 0.9.
            Vector3 preGoalPos = activeGoalT.position - (forward * 2.0f);
            preGoalPos.y = 0.9f;

            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.zero;
            // Play stays held until StartStage's intro reaches ReSet.
            player.transform.position = preGoalPos;
            player.transform.rotation = Quaternion.LookRotation(forward);
        }

        UpdateHUD();

        if (seSource != null && seMenuSelect != null)
            seSource.PlayOneShot(seMenuSelect, 1.0f);

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This works like the 4444 entry but for extra stage 13; (13 - 1) % 12 is 0, so clearing it
    /// also leads to the HARD ending.
    /// </summary>
    private void ExecuteCheat3333()
    {
        // HARDのエクストラステージ（13ステージ）の進行確認
        isHardMode = true;
        isExtraStage = true;

        // 13ステージを即座に開始
        StartStage(13);

        // キャラを即座にゴール手前まで移動
        itemsRemaining = 0;
        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (var itm in currentItems) Destroy(itm);

        if (player != null && activeGoalT != null)
        {
            Vector3 forward = activeGoalT.up;
            forward.y = 0;
            forward.Normalize();
            Vector3 preGoalPos = activeGoalT.position - (forward * 2.0f);
            preGoalPos.y = 0.9f;

            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.zero;
            player.transform.position = preGoalPos;
            player.transform.rotation = Quaternion.LookRotation(forward);
        }

        UpdateHUD();

        if (seSource != null && seMenuSelect != null)
            seSource.PlayOneShot(seMenuSelect, 1.0f);

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This jumps to EASY stage 12 next to the goal; stage 12 is an ending stage, so its clear
    /// makes NextStage run the EASY ending.
    /// </summary>
    private void ExecuteCheat8888()
    {
        // EASY 12ステージへジャンプ
        isHardMode = false;
        isExtraStage = false;
        StartStage(12);

        // アイテムのカウントを即完了状態にする
        itemsRemaining = 0;

        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (var itm in currentItems) Destroy(itm);

        if (player != null && activeGoalT != null)
        {
            Vector3 forward = activeGoalT.up;
            forward.y = 0;        
            forward.Normalize();
            
            Vector3 preGoalPos = activeGoalT.position - (forward * 2.0f);
            preGoalPos.y = 0.9f;

            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.zero;
            player.transform.position = preGoalPos;
            player.transform.rotation = Quaternion.LookRotation(forward);
        }

        UpdateHUD();

        if (seSource != null && seMenuSelect != null) 
            seSource.PlayOneShot(seMenuSelect, 1.0f);
        
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This jumps to HARD stage 24 with 99 spawns and 0 defeats, so the sector test in NextStage
    /// fails and the HARD ending follows.
    /// </summary>
    private void ExecuteCheat9999()
    {
        // 撃破数不足の状態で HARD 24ステージへジャンプ（HARDエンディング確認用）
        isHardMode = true;
        isExtraStage = false;
        StartStage(24);

        // These assignments come after StartStage, which has already counted the stage's own
        // spawns, and replace that count.
        totalEnemiesSpawnedInSector = 99; // スポーン数
        totalEnemiesDefeatedInSector = 0; // 倒した数は 0 のまま

        itemsRemaining = 0; // アイテム取得完了状態

        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (var itm in currentItems) Destroy(itm);

        if (player != null && activeGoalT != null)
        {
            Vector3 forward = activeGoalT.up;
            forward.y = 0;        
            forward.Normalize();
            
            Vector3 preGoalPos = activeGoalT.position - (forward * 2.0f);
            preGoalPos.y = 0.9f;

            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.zero;
            player.transform.position = preGoalPos;
            player.transform.rotation = Quaternion.LookRotation(forward);
        }

        UpdateHUD();
        if (seSource != null && seMenuSelect != null) 
            seSource.PlayOneShot(seMenuSelect, 1.0f);
        
        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This jumps to HARD stage 24 with spawns and defeats both at 99, so the test passes and extra
    /// stage 25 follows.
    /// </summary>
    private void ExecuteCheat5555()
    {
        // 全撃破状態で HARD 24ステージへジャンプ（エクストラステージ確認用）
        isHardMode = true;
        isExtraStage = false;
        StartStage(24);

        totalEnemiesSpawnedInSector = 99; // スポーン数
        totalEnemiesDefeatedInSector = 99; // 倒した数を一致させる

        itemsRemaining = 0; // アイテム取得完了

        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (var itm in currentItems) Destroy(itm);

        if (player != null && activeGoalT != null)
        {
            Vector3 forward = activeGoalT.up;
            forward.y = 0;        
            forward.Normalize();
            
            Vector3 preGoalPos = activeGoalT.position - (forward * 2.0f);
            preGoalPos.y = 0.9f;

            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.zero;
            player.transform.position = preGoalPos;
            player.transform.rotation = Quaternion.LookRotation(forward);
        }

        UpdateHUD();
        if (seSource != null && seMenuSelect != null) 
            seSource.PlayOneShot(seMenuSelect, 1.0f);

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This works like the 5555 entry but at stage 12, so extra stage 13 follows.
    /// </summary>
    private void ExecuteCheat6666()
    {
        // 全撃破状態で HARD 12ステージへジャンプ（エクストラステージ確認用）
        isHardMode = true;
        isExtraStage = false;
        StartStage(12);

        totalEnemiesSpawnedInSector = 99; // カウントを一致させ EXTRA 入場を強制
        totalEnemiesDefeatedInSector = 99; // 撃破済演出

        itemsRemaining = 0; // アイテム取得完了

        GameObject[] currentItems = GameObject.FindGameObjectsWithTag("item");
        foreach (var itm in currentItems) Destroy(itm);

        if (player != null && activeGoalT != null)
        {
            Vector3 forward = activeGoalT.up;
            forward.y = 0;        
            forward.Normalize();
            
            Vector3 preGoalPos = activeGoalT.position - (forward * 2.0f);
            preGoalPos.y = 0.9f;

            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null) rb.linearVelocity = Vector3.zero;
            player.transform.position = preGoalPos;
            player.transform.rotation = Quaternion.LookRotation(forward);
        }

        UpdateHUD();
        if (seSource != null && seMenuSelect != null) 
            seSource.PlayOneShot(seMenuSelect, 1.0f);

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This unlocks stage select up to stage 99 and opens it at once, closing the password and
    /// settings panels; time stays paused because stage select is open.
    /// </summary>
    private void ExecuteCheat7777()
    {
        // ステージ選択画面を強制解放
        isCheatStageUnlock = true;
        
        if (passwordPanel != null) passwordPanel.SetActive(false);
        if (volumePanel != null) volumePanel.SetActive(false);
        isSettingOpen = false;
        
        // ステージ選択画面を開く
        ExecuteStageSelectButton();

        if (messageText != null)
        {
            messageText.text = "";
            messageText.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// This firework loop for the endings never ends on its own; the caller stops it with
    /// StopCoroutine. Each round spawns a burst of five fireworks at a random point 5 units up over
    /// the far half of the maze and removes them after three seconds. Rounds repeat every
    /// endingFireworksInterval seconds of scaled time.
    /// </summary>
    private IEnumerator EndingFireworksRoutine()
    {
        if (fireworksPrefab == null) yield break;

        while (true)
        {
            // 迷路の上空(Y=5.0)のランダムな位置に花火を出す（奥側の半分）
            float size = currentMazeW / 2f;
            float minCoord = 0.5f;
            float maxCoord = currentMazeW - 0.5f;
            
            float randX = UnityEngine.Random.Range(minCoord, maxCoord);
            // With w = 73, X ranges from 0.5 to 72.5 and Z from 36.5 to 72.5.
            float randZ = UnityEngine.Random.Range(size, maxCoord);
            Vector3 center = new Vector3(randX, 5.0f, randZ);

            // 中心と四方に花火を生成
            List<GameObject> burstInstances = new List<GameObject>();
            burstInstances.Add(Instantiate(fireworksPrefab, center, Quaternion.identity));
            burstInstances.Add(Instantiate(fireworksPrefab, center + new Vector3(-2.5f, -1.0f, 0f), Quaternion.identity));
            burstInstances.Add(Instantiate(fireworksPrefab, center + new Vector3( 2.5f, -1.0f, 0f), Quaternion.identity));
            burstInstances.Add(Instantiate(fireworksPrefab, center + new Vector3( 0f, -1.0f, 2.5f), Quaternion.identity));
            burstInstances.Add(Instantiate(fireworksPrefab, center + new Vector3( 0f, -1.0f, -2.5f), Quaternion.identity));

            foreach (var instance in burstInstances)
            {
                Destroy(instance, 3.0f);
            }

            yield return new WaitForSeconds(endingFireworksInterval);
        }
    }

    /// <summary>
    /// This is the EASY ending. It fades to black, clears the maze, scatters enemies as decoration
    /// and fixes the player at the centre with a set camera view, then fades in, plays the
    /// celebration music and fireworks, and waits for a confirm input before the slideshow. Play
    /// stays held throughout.
    /// </summary>
    private IEnumerator EasyEndingRoutine()
    {
        // This ends any goal walk, so Update stops steering the player and camera.
        isGoalSequence = false;
        endFlg = true;
        if (menuButtonObj != null) menuButtonObj.SetActive(false);

        // 遷移フェードアウト
        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(true);
        }

        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            if (fadeOverlay != null)
            {
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 1f, elapsed / fadeDuration));
            }
            yield return null;
        }

        // フィールド上の全迷路データをクリア
        ClearExistingMaze();

        // エンディング用: 敵を迷路内にランダム配置して中央を向かせる
        if (enemyPrefabs != null && enemyPrefabs.Length > 0)
        {
            // There are six tries per prefab slot, cycling through the types. A try inside radius
            // 4 of the centre or on a null slot is skipped, so fewer enemies may appear. These
            // enemies receive no speed or goal settings.
            for (int count = 0; count < enemyPrefabs.Length * 6; count++)
            {
                GameObject prefab = enemyPrefabs[count % enemyPrefabs.Length];
                if (prefab == null) continue;

                // For example, stage 12 uses w = 73, so positions fall between 2 and 71 on both
                // axes around a centre of 36.5.
                float randX = UnityEngine.Random.Range(2.0f, currentMazeW - 2.0f);
                float randZ = UnityEngine.Random.Range(2.0f, currentMazeW - 2.0f);
                float center = currentMazeW / 2f;
                
                Vector3 spawnPos = new Vector3(randX, 1.5f, randZ);
                if (Vector3.Distance(new Vector3(randX, 0, randZ), new Vector3(center, 0, center)) < 4.0f) continue;

                // They are tagged enemy so that the next ClearExistingMaze removes them.
                GameObject enemy = Instantiate(prefab, spawnPos, Quaternion.identity);
                enemy.transform.LookAt(new Vector3(center, 1.5f, center)); // 中央を向かせる
                enemy.name = "enemy";
                enemy.tag = "enemy";
            }
        }

        // カメラ操作スクリプトのロック
        if (mainCamera != null)
        {
            MonoBehaviour[] cameraScripts = mainCamera.GetComponents<MonoBehaviour>();
            foreach (var script in cameraScripts)
                if (script != this) script.enabled = false;
        }

        // プレイヤーを迷路中央に演出位置として固定・向かせる
        if (player != null && mainCamera != null)
        {
            float center = currentMazeW / 2f;
            Vector3 centerV3 = new Vector3(center, 0.9f, center);
            player.transform.position = centerV3;
            // Y回転 180°
            player.transform.rotation = Quaternion.Euler(0, 180, 0);
            // プレイヤーの後ろ上方からのカメラ視点
            mainCamera.transform.position = centerV3 + new Vector3(0f, 3.5f, -6f);
            // The player's rotation Euler(0, 180, 0) faces -Z, toward the camera placed 6 units to
            // the -Z side and 3.5 units up, which looks past the player toward +Z.
            mainCamera.transform.LookAt(centerV3 + new Vector3(0f, 2.0f, 10f));

            // 被写体の不本意な物理運動を防ぐため凍結
            Rigidbody rb = player.GetComponent<Rigidbody>();
            // The body is made kinematic so physics cannot move the player; CreateMazeData makes
            // it dynamic again for the next stage.
            if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; }
        }

        // フェードアウトを徐々に解除する
        elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            if (fadeOverlay != null)
            {
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(1f, 0f, elapsed / fadeDuration));
            }
            yield return null;
        }

        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(false);
        }

        // BGM 再生（ループ設定）
        if (bgmSource != null)
        {
            bgmSource.Stop();
            bgmSource.clip = bgmCelebration;
            bgmSource.loop = true;
            float vol = (bgmSlider != null) ? bgmSlider.value : 1.0f;
            bgmSource.volume = vol * volBgmCelebration * bgmCategoryFactor;
            bgmSource.Play();
        }

        // 花火演出をコルーチンで開始（ボタンが押されるまで継続）
        var fCoroutine = StartCoroutine(EndingFireworksRoutine());

        // メッセージ表示
        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            messageText.text = "<line-height=85%><size=110%>EASY Mode Stage " + currentStage + " Cleared!</size>\n" +
                               "<size=130%><color=yellow>CONGRATULATIONS!</color></size>\n" +
                               "<size=100%>Total Score: " + totalScore.ToString("#,0") + " point</size>\n" +
                               "<size=80%><color=#aaaaaa>Push A button</color></size></line-height>";
        }

        // Aボタン押下を受け付ける前に、誤タップ防止の安全待機時間を1.0秒設ける
        yield return new WaitForSeconds(1.0f);

        while (true)
        {
            if (Input.GetKeyDown(KeyCode.JoystickButton0) || 
                Input.GetKeyDown(KeyCode.Space) ||
                Input.GetKeyDown(KeyCode.Return) || 
                Input.GetMouseButtonDown(0) || 
                (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))
            {
                if (seSource != null && seMenuSelect != null)
                    seSource.PlayOneShot(seMenuSelect, 1.0f);
                break;
            }
            yield return null;
        }

        // This stops new bursts; bursts already spawned still expire on their three-second timers.
        if (fCoroutine != null) StopCoroutine(fCoroutine);
        yield return StartCoroutine(SlideshowEndingRoutine());
    }

    /// <summary>
    /// This is the HARD ending, the same sequence as the EASY one apart from the message. It
    /// follows either a failed sector test at a multiple of 12 or an extra stage numbered 13, 25
    /// and so on.
    /// </summary>
    private IEnumerator HardEndingRoutine()
    {
        isGoalSequence = false;
        endFlg = true;
        if (menuButtonObj != null) menuButtonObj.SetActive(false);

        // 遷移フェードアウト
        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(true);
        }

        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            if (fadeOverlay != null)
            {
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 1f, elapsed / fadeDuration));
            }
            yield return null;
        }

        // フィールド上の全迷路データをクリア
        ClearExistingMaze();

        // エンディング用: 敵を迷路内にランダム配置して中央を向かせる
        if (enemyPrefabs != null && enemyPrefabs.Length > 0)
        {
            for (int count = 0; count < enemyPrefabs.Length * 6; count++)
            {
                GameObject prefab = enemyPrefabs[count % enemyPrefabs.Length];
                if (prefab == null) continue;

                float randX = UnityEngine.Random.Range(2.0f, currentMazeW - 2.0f);
                float randZ = UnityEngine.Random.Range(2.0f, currentMazeW - 2.0f);
                float center = currentMazeW / 2f;
                
                Vector3 spawnPos = new Vector3(randX, 1.5f, randZ);
                if (Vector3.Distance(new Vector3(randX, 0, randZ), new Vector3(center, 0, center)) < 4.0f) continue;

                GameObject enemy = Instantiate(prefab, spawnPos, Quaternion.identity);
                enemy.transform.LookAt(new Vector3(center, 1.5f, center)); // 中央を向かせる
                enemy.name = "enemy";
                enemy.tag = "enemy";
            }
        }

        // カメラ操作スクリプトのロック
        if (mainCamera != null)
        {
            MonoBehaviour[] cameraScripts = mainCamera.GetComponents<MonoBehaviour>();
            foreach (var script in cameraScripts)
                if (script != this) script.enabled = false;
        }

        // プレイヤーを迷路中央に演出位置として固定・向かせる
        if (player != null && mainCamera != null)
        {
            float center = currentMazeW / 2f;
            Vector3 centerV3 = new Vector3(center, 0.9f, center);
            player.transform.position = centerV3;
            // Y回転 180°
            player.transform.rotation = Quaternion.Euler(0, 180, 0);
            // プレイヤーの後ろ上方からのカメラ視点
            mainCamera.transform.position = centerV3 + new Vector3(0f, 3.5f, -6f);
            mainCamera.transform.LookAt(centerV3 + new Vector3(0f, 2.0f, 10f));

            // 被写体の不本意な物理運動を防ぐため凍結
            Rigidbody rb = player.GetComponent<Rigidbody>();
            if (rb != null) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; }
        }

        // フェードアウトを徐々に解除する
        elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            if (fadeOverlay != null)
            {
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(1f, 0f, elapsed / fadeDuration));
            }
            yield return null;
        }

        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(false);
        }

        // BGM 再生（ループ設定）
        if (bgmSource != null)
        {
            bgmSource.Stop();
            bgmSource.clip = bgmCelebration;
            bgmSource.loop = true;
            float vol = (bgmSlider != null) ? bgmSlider.value : 1.0f;
            bgmSource.volume = vol * volBgmCelebration * bgmCategoryFactor;
            bgmSource.Play();
        }

        // 花火演出をコルーチンで開始（ボタンが押されるまで継続）
        var fCoroutine = StartCoroutine(EndingFireworksRoutine());

        // メッセージ表示
        if (messageText != null)
        {
            messageText.gameObject.SetActive(true);
            // After an extra stage, the cleared normal stage is one below it, so extra stage 13
            // reports stage 12.
            int clearedStage = isExtraStage ? (currentStage - 1) : currentStage;
            messageText.text = "<line-height=85%><size=110%>HARD Mode Stage " + clearedStage + " Cleared!</size>\n" +
                               "<size=130%><color=yellow>CONGRATULATIONS!</color></size>\n" +
                               "<size=100%>Total Score: " + totalScore.ToString("#,0") + " point</size>\n" +
                               "<size=80%><color=#aaaaaa>Push A button</color></size></line-height>";
        }

        // Aボタン押下を受け付ける前に、誤タップ防止の安全待機時間を1.0秒設ける
        yield return new WaitForSeconds(1.0f);

        while (true)
        {
            if (Input.GetKeyDown(KeyCode.JoystickButton0) || 
                Input.GetKeyDown(KeyCode.Space) ||
                Input.GetKeyDown(KeyCode.Return) || 
                Input.GetMouseButtonDown(0) || 
                (Input.touchCount > 0 && Input.GetTouch(0).phase == TouchPhase.Began))
            {
                if (seSource != null && seMenuSelect != null)
                    seSource.PlayOneShot(seMenuSelect, 1.0f);
                break;
            }
            yield return null;
        }

        if (fCoroutine != null) StopCoroutine(fCoroutine);
        yield return StartCoroutine(SlideshowEndingRoutine());
    }

    /// <summary>
    /// This runs the ending slideshow. It stops the music, fades to black, waits two silent
    /// seconds, starts the one-shot ending music and runs the image slides and the text sequence
    /// side by side. It finishes when the texts are done, then shows the thank-you message and the
    /// ending choice. Every wait is in scaled time.
    /// </summary>
    private IEnumerator SlideshowEndingRoutine()
    {
        // BGMを停止
        if (bgmSource != null)
        {
            bgmSource.Stop();
        }

        // --- フェードアウト ---
        if (fadeOverlay != null)
        {
            fadeOverlay.gameObject.SetActive(true);
            float elapsed = 0f;
            while (elapsed < fadeDuration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / fadeDuration;
                fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 1f, t));
                yield return null;
            }
            // The overlay is forced to full black in case the last frame's Lerp stopped short.
            fadeOverlay.color = new Color(0f, 0f, 0f, 1f);
        }

        // メッセージ表示を消す
        if (messageText != null)
        {
            messageText.gameObject.SetActive(false);
        }

        // 無音の2秒遷移
        yield return new WaitForSeconds(2.0f);

        // --- エンディング曲を再生（ループなし） ---
        if (bgmSource != null && bgmEnding != null)
        {
            bgmSource.Stop();
            bgmSource.clip = bgmEnding;
            bgmSource.loop = false;
            float vol = (bgmSlider != null) ? bgmSlider.value : 1.0f;
            bgmSource.volume = vol * volBgmEnding * bgmCategoryFactor;
            bgmSource.Play();
        }

        // --- 画像スライドショーのフェードループ ---
        if (endingPanel != null)
        {
            endingPanel.SetActive(true);
        }

        // テキスト欄を初期化して表示
        if (endingRightText != null)
        {
            endingRightText.text = "";
            endingRightText.gameObject.SetActive(true);
            // The text starts transparent, and SlideshowTextRoutine fades each entry in.
            Color c = endingRightText.color;
            c.a = 0f;
            endingRightText.color = c;
        }

        isTextSlideshowFinished = false;
        StartCoroutine(SlideshowTextRoutine());

        if (endingSlides != null && endingSlides.Length > 0 && endingImage != null)
        {
            // Each slide fades in from black, holds for slideDuration, fades out and rests 0.2
            // seconds, which with the defaults gives 0.8 + 3 + 0.8 + 0.2 = 4.8 seconds per slide.
            for (int i = 0; i < endingSlides.Length; i++)
            {
                // 画像切り替え
                endingImage.sprite = endingSlides[i];

                // 真っ黒な中で画像を出現させる（フェードイン: 1.0 -> 0.0）
                float elapsed = 0f;
                while (elapsed < fadeDuration)
                {
                    elapsed += Time.deltaTime;
                    float t = elapsed / fadeDuration;
                    if (fadeOverlay != null)
                    {
                        fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(1f, 0f, t));
                    }
                    yield return null;
                }
                if (fadeOverlay != null)
                {
                    fadeOverlay.color = new Color(0f, 0f, 0f, 0f);
                }

                // 画像を一定時間表示
                yield return new WaitForSeconds(slideDuration);

                // 画像をフェードアウト（暗くする: 0.0 -> 1.0）
                elapsed = 0f;
                while (elapsed < fadeDuration)
                {
                    elapsed += Time.deltaTime;
                    float t = elapsed / fadeDuration;
                    if (fadeOverlay != null)
                    {
                        fadeOverlay.color = new Color(0f, 0f, 0f, Mathf.Lerp(0f, 1f, t));
                    }
                    yield return null;
                }
                if (fadeOverlay != null)
                {
                    fadeOverlay.color = new Color(0f, 0f, 0f, 1f);
                }

                // 黒くなった状態で0.2秒キープ
                yield return new WaitForSeconds(0.2f);
            }
        }
        else
        {
            // Without slides, the screen stays black while the texts play.
            if (fadeOverlay != null)
            {
                fadeOverlay.color = new Color(0f, 0f, 0f, 1f);
            }
        }

        // テキストのスライドショーが終わるまで待機
        while (!isTextSlideshowFinished)
        {
            // The text sequence decides the length: with the defaults each text takes 1 + 4 + 1 +
            // 0.5 = 6.5 seconds, so the slides and texts need not end together.
            yield return null;
        }

        if (messageText != null)
        {
            messageText.text = "<line-height=85%><size=120%>Thank you\nfor playing my game!</size></line-height>";
            messageText.gameObject.SetActive(true);
        }

        if (endingRightText != null)
        {
            endingRightText.gameObject.SetActive(false);
        }

        yield return new WaitForSeconds(1.0f);

        // エンディング後の選択メニューを表示
        isEndingSelection = true;
        endingSelectIndex = 0;
        // From here on, Update gives input to HandleEndingControl.
        if (endingSelectionPanel != null) endingSelectionPanel.SetActive(true);
        UpdateEndingScale();
    }

    /// <summary>
    /// This shows endingTexts one at a time: each fades in over textFadeDuration, holds for
    /// textDisplayDuration, fades out and is followed by 0.5 seconds of blank. At the end it sets
    /// isTextSlideshowFinished. With no text field or no texts it sets the flag at once, so the
    /// slideshow never waits forever.
    /// </summary>
    private IEnumerator SlideshowTextRoutine()
    {
        if (endingRightText == null || endingTexts == null || endingTexts.Length == 0)
        {
            isTextSlideshowFinished = true;
            yield break;
        }

        for (int t = 0; t < endingTexts.Length; t++)
        {
            // テキスト切り替え
            endingRightText.text = endingTexts[t];

            // フェードイン (0.0 -> 1.0)
            float elapsed = 0f;
            while (elapsed < textFadeDuration)
            {
                elapsed += Time.deltaTime;
                float rate = elapsed / textFadeDuration;
                Color c = endingRightText.color;
                c.a = Mathf.Lerp(0f, 1f, rate);
                endingRightText.color = c;
                yield return null;
            }
            // The alpha is forced to exactly 1 after the fade, and the same colour copy is reused
            // below to force it to 0.
            Color finalColor = endingRightText.color;
            finalColor.a = 1f;
            endingRightText.color = finalColor;

            // 表示キープ
            yield return new WaitForSeconds(textDisplayDuration);

            // フェードアウト (1.0 -> 0.0)
            elapsed = 0f;
            while (elapsed < textFadeDuration)
            {
                elapsed += Time.deltaTime;
                float rate = elapsed / textFadeDuration;
                Color c = endingRightText.color;
                c.a = Mathf.Lerp(1f, 0f, rate);
                endingRightText.color = c;
                yield return null;
            }
            finalColor.a = 0f;
            endingRightText.color = finalColor;

            // 無表示キープ
            yield return new WaitForSeconds(0.5f);
        }
        isTextSlideshowFinished = true;
    }

    /// <summary>
    /// This handles input for the ending choice. Either axis moves the cursor over the two entries,
    /// right or down to the next and left or up to the previous, with wrap and a 0.2-second
    /// real-time delay. A, Space or Enter confirms.
    /// </summary>
    private void HandleEndingControl()
    {
        float vertical = Input.GetAxis("Vertical");
        float horizontal = Input.GetAxis("Horizontal");
        if (inputTimer > 0) inputTimer -= Time.unscaledDeltaTime;

        if (inputTimer <= 0 && (Mathf.Abs(vertical) > 0.5f || Mathf.Abs(horizontal) > 0.5f))
        {
            if (vertical < -0.5f || horizontal > 0.5f) endingSelectIndex = (endingSelectIndex + 1) % 2;
            else if (vertical > 0.5f || horizontal < -0.5f) endingSelectIndex = (endingSelectIndex - 1 + 2) % 2;

            UpdateEndingScale();
            if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
            inputTimer = 0.2f;
        }

        if (Input.GetKeyDown(KeyCode.JoystickButton0) || Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.Return))
        {
            if (endingSelectIndex == 0)
            {
                ExecuteEndingNextStage();
            }
            else if (endingSelectIndex == 1)
            {
                ExecuteEndingTitle();
            }
        }
    }

    /// <summary>
    /// This enlarges and tints the selected ending button and restores the other one.
    /// </summary>
    private void UpdateEndingScale()
    {
        float scaleFactor = 1.1f;
        if (endingNextStageButtonObj != null)
        {
            endingNextStageButtonObj.transform.localScale = (endingSelectIndex == 20 || endingSelectIndex == 0) ? endingNextStageBtnInitScale * scaleFactor : endingNextStageBtnInitScale;
            Image img = endingNextStageButtonObj.GetComponent<Image>();
            if (img != null) img.color = (endingSelectIndex == 20 || endingSelectIndex == 0) ? selectedColor : normalColor;
        }
        if (endingTitleButtonObj != null)
        {
            endingTitleButtonObj.transform.localScale = (endingSelectIndex == 21 || endingSelectIndex == 1) ? endingTitleBtnInitScale * scaleFactor : endingTitleBtnInitScale;
            Image img = endingTitleButtonObj.GetComponent<Image>();
            if (img != null) img.color = (endingSelectIndex == 21 || endingSelectIndex == 1) ? selectedColor : normalColor;
        }
    }

    /// <summary>
    /// This continues after an ending: it closes the ending panels and moves on with a fresh
    /// sector. After a normal ending stage the next number follows, so 12 leads to 13. After an
    /// extra stage, its own number is played again as a normal stage and the score is kept.
    /// </summary>
    private void ExecuteEndingNextStage()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isEndingSelection = false;
        if (endingSelectionPanel != null) endingSelectionPanel.SetActive(false);
        if (endingPanel != null) endingPanel.SetActive(false);

        // 次のステージへ進む
        int nextStage = currentStage + 1;
        if (isExtraStage)
        {
            // エクストラステージ後のエンディングなら、そのステージ番号から通常進行
            isExtraStage = false;
            nextStage = currentStage;
            // The same number would start as a restart; the extra stage's points are kept.
            scoreAtStageStart = totalScore;
        }

        // The sector counters restart for the next HARD checkpoint cycle.
        totalEnemiesSpawnedInSector = 0;
        totalEnemiesDefeatedInSector = 0;
        // StartStage re-enables the camera scripts and CreateMazeData makes the player's body
        // dynamic again after the ending froze them.
        StartCoroutine(TransitionToNextStageRoutine(nextStage, false, false));
    }

    /// <summary>
    /// This returns to the title, and ReturnToTitle saves any new record first.
    /// </summary>
    private void ExecuteEndingTitle()
    {
        if (seSource != null && seMenuSelect != null) seSource.PlayOneShot(seMenuSelect, 1f);
        isEndingSelection = false;
        if (endingSelectionPanel != null) endingSelectionPanel.SetActive(false);
        if (endingPanel != null) endingPanel.SetActive(false);
        ReturnToTitle();
    }

    /// <summary>
    /// These are the mouse paths for the ending choice; they act only while the choice is showing.
    /// </summary>
    private void OnEndingNextStageButtonClicked()
    {
        if (!isEndingSelection) return;
        endingSelectIndex = 0;
        UpdateEndingScale();
        ExecuteEndingNextStage();
    }

    private void OnEndingTitleButtonClicked()
    {
        if (!isEndingSelection) return;
        endingSelectIndex = 1;
        UpdateEndingScale();
        ExecuteEndingTitle();
    }

}
