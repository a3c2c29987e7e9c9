/*
 * Drives the pause, stage-select, save and load, password and game-over menus through console
 * commands. It checks panels, Time.timeScale, slider values, volumes and printed lines. Each test
 * starts its own Game and enters a stage. JoystickButton7 opens and closes the pause menu, and
 * Vertical -1 held for one 0.05 s wait moves the highlight to the next entry. Places and Items
 * turn the scene into strings, so states before and after an action compare as plain text.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MenuTests {
    [Fact]
    public void TheStartButtonPausesEverythingAndVerticalOrHoverMovesTheCursor() {
        using var game = new Game();
        var maze = game.Play();
        // RightStickX stays held through the paused second too, so any input that got past the
        // pause would show up in Places.
        game.Run("press JoystickButton7", "axis RightStickX 1");
        Assert.Equal((true, 0f), (maze.volumePanel.activeSelf, Time.timeScale));
        string still = Places(maze);
        game.Run("wait 1", "axis RightStickX 0");
        Assert.Equal(still, Places(maze));

        string shown = game.Run("axis Vertical -1", "wait 0.05", "axis Vertical 0");
        Assert.Contains("Play seMenuSelect", shown);
        // A highlighted entry is scaled to 1.1 and its Image turned yellow; hovering another entry
        // takes the highlight away again.
        Assert.Equal((1.1f, Color.yellow), (maze.seSlider.transform.localScale.x, maze.seSlider.GetComponent<Image>().color));
        game.Run("hover QuitButton");
        Assert.Equal((1.1f, 1f), (maze.quitButton.transform.localScale.x, maze.seSlider.transform.localScale.x));

        game.Run("click VolumePanelBg");
        Assert.Equal((false, 1f), (maze.volumePanel.activeSelf, Time.timeScale));
        game.Run("click MenuButton");
        Assert.Equal((true, 0f), (maze.volumePanel.activeSelf, Time.timeScale));
        // A second of unpaused play must change Places, which shows that the earlier stillness
        // came from the pause.
        game.Run("press JoystickButton7", "wait 1");
        Assert.NotEqual(still, Places(maze));
    }

    [Fact]
    public void HorizontalAndDraggingSetTheVolumesOnlyWhileTheMenuIsOpen() {
        using var game = new Game();
        var maze = game.Play();
        AudioSource hop = maze.player.GetComponent<PiyoKoroScript1>().seSource;
        // With the menu just opened, Horizontal acts on the BGM slider, and one 0.05 s step brings
        // it to 0.85.
        game.Run("press JoystickButton7", "axis Horizontal 1", "wait 0.05", "axis Horizontal 0");
        Assert.Equal(0.85f, maze.bgmSlider.value, 3);
        // The BGM volume is 0.85 × volBgmPlaying × bgmCategoryFactor, while an SE volume is its
        // slider times seCategoryFactor alone.
        Assert.Equal(0.85f * maze.volBgmPlaying * maze.bgmCategoryFactor, maze.bgmSource.volume, 3);

        string shown = game.Run("axis Vertical -1", "wait 0.05", "axis Vertical 0", "wait 0.2",
                                "axis Horizontal -1", "wait 0.05", "axis Horizontal 0");
        Assert.Equal(0.75f, maze.seSlider.value, 3);
        Assert.Equal(0.75f * maze.seCategoryFactor, maze.seSource.volume, 3);
        Assert.Equal(maze.seSource.volume, hop.volume);
        Assert.Contains("Play seJumpForPreview", shown);

        game.Run("slide BgmSlider 0.4", "slide SeSlider 0.3");
        var dragged = (maze.bgmSource.volume, hop.volume);
        // slide sets the sliders directly, and the volumes follow by the same products, using 0.4
        // and 0.3.
        Assert.Equal((0.4f * maze.volBgmPlaying * maze.bgmCategoryFactor, 0.3f * maze.seCategoryFactor), dragged);

        // With the menu closed, a slider that moves changes no volume.
        game.Run("press JoystickButton7");
        // Slider calls onValueChanged for a change made from code too. The unchanged pair
        // therefore shows that the handlers themselves ignore changes while the menu is closed.
        maze.bgmSlider.value = maze.seSlider.value = 1f;
        Assert.Equal(dragged, (maze.bgmSource.volume, hop.volume));
    }

    [Fact]
    public void TheWindowButtonsSwitchFullscreenByClickOrButtonZero() {
        using var game = new Game();
        game.Play();
        string shown = game.Run("press JoystickButton7", "click FullscreenButton");
        Assert.True(Screen.fullScreen);
        Assert.Contains("Window mode: fullscreen", shown);

        // After the click, one step down and button 0 press the highlighted entry, which here
        // switches back to windowed.
        shown = game.Run("axis Vertical -1", "wait 0.05", "axis Vertical 0", "press JoystickButton0");
        Assert.False(Screen.fullScreen);
        Assert.Contains("Window mode: windowed", shown);
    }

    [Fact]
    public void StageSelectStepsThroughTheUnlockedStagesAndStartsTheChosenOne() {
        using var game = new Game();
        var maze = Unlock(game, 3);
        game.Run("press JoystickButton7", "click StageSelectButton");
        Assert.True(maze.stageSelectPanel.activeSelf);
        Assert.Equal((1f, 3f, 1f), (maze.stageSlider.minValue, maze.stageSlider.maxValue, maze.stageSlider.value));

        game.Run("axis Horizontal 1", "wait 0.1", "axis Horizontal 0");
        Assert.Equal((2f, "2"), (maze.stageSlider.value, maze.stageValueTextTMP.text));

        // The trailing space in "Play seJump " keeps seJumpForPreview and other longer names from
        // matching, so only a real jump sound fails the test.
        string shown = game.Run("wait 0.2", "axis Vertical -1", "wait 0.05", "axis Vertical 0", "press JoystickButton0", "wait 2");
        Assert.Contains("+FadeOverlay", shown);
        Assert.Contains("StageText: [EASY] Stage: 2", shown);
        Assert.False(maze.stageSelectPanel.activeSelf);
        // Button 0 chooses in the paused stage select; the player must not jump as well.
        Assert.DoesNotContain("Play seJump ", shown);
    }

    [Fact]
    public void StageSelectNeverPassesTheUnlockedStageNorGoesUnderOne() {
        using var game = new Game();
        var maze = game.Play();
        // Before any unlock only stage 1 is open, so a second of holding right cannot move the
        // slider.
        game.Run(SelectAndHoldRight);
        Assert.Equal(1f, maze.stageSlider.value);

        game.Run("press JoystickButton7");
        maze = Unlock(game, 3);
        game.Run(SelectAndHoldRight);
        Assert.Equal((3f, "3"), (maze.stageSlider.value, maze.stageValueTextTMP.text));
        // Sliding past the top must leave the private tempSelectedStage at 3 as well, not only the
        // slider.
        game.Run("slide StageSlider 9");
        Assert.Equal(3, Game.Get<int>(maze, "tempSelectedStage"));
        game.Run("axis Horizontal -1", "wait 1", "axis Horizontal 0");
        Assert.Equal((1f, "1"), (maze.stageSlider.value, maze.stageValueTextTMP.text));

        game.Run("press JoystickButton7");
        // The unlock file holds only maxStageEasy, so HARD still has stage 1 alone and its slider
        // tops out at 1.
        maze = Unlock(game, 3, "HardButton");
        game.Run(SelectAndHoldRight);
        Assert.Equal((1f, 1f), (maze.stageSlider.maxValue, maze.stageSlider.value));
    }

    [Fact]
    public void LoadBringsBackTheSavedStageAfterPlayMovesOn() {
        using var game = new Game();
        var maze = game.Play();
        maze.totalScore = 40;
        maze.LossPower(30);
        // Saves at stage 1 with score 40 and power 70. Places and Items are taken right after, as
        // the state that Load must bring back.
        string shown = game.Run("press JoystickButton7", "click SaveButton");
        Assert.Contains("SAVE SUCCESS!", shown);
        Assert.Contains("\"power\": 70", game.File("saveData_easy.json"));
        string places = Places(maze), items = Items();
        game.Run("press JoystickButton7");

        maze.totalScore = 90;
        // Stage 2 and a score of 90 replace the saved state before Load, and wait 3 lets the stage
        // 2 intro finish.
        maze.StartStage(2);
        game.Run("wait 3");
        shown = game.Run("press JoystickButton7", "click LoadButton");
        Assert.Contains("LOAD SUCCESS!", shown);
        Assert.False(maze.volumePanel.activeSelf);
        Assert.Equal((1, 40, 70, "70%"), (maze.currentStage, maze.totalScore, maze.power, maze.powerTextTMP.text));
        Assert.Equal(places, Places(maze));
        Assert.Contains("MessageText: STAGE 1", game.Run("wait 3"));
        // The items where saved, and the saved power once the intro is over.
        Assert.Equal((items, 70), (Items(), maze.power));
    }

    [Fact]
    public void SaveThenLoadInALaterGameGivesBackTheSameMazeAndGoalOnEverySide() {
        using var game = new Game();
        var sides = new HashSet<int>();
        // Each round is a fresh EASY start, which may build another maze. Rounds go on until the
        // goal has faced all four sides by its y angle, with 40 rounds as the limit.
        for (int i = 0; i < 40 && sides.Count < 4; i++) {
            game.Run("click EasyButton", "wait 0.1", "press JoystickButton7", "click SaveButton");
            var walls = Game.Get<bool[,]>(game.Maze, "currentMazeData");
            Transform goal = GameObject.Find("goal").transform;
            (Vector3 at, Vector3 up, Vector3 forward) = (goal.position, goal.up, goal.forward);
            sides.Add(Mathf.RoundToInt(goal.eulerAngles.y));
            game.Run("click QuitButton", "wait 0.1");

            game.Run("click EasyButton", "wait 0.1", "press JoystickButton7", "click LoadButton");
            // The maze after Load must match the saved one cell by cell, although the new start
            // had built its own.
            Assert.Equal(walls.Cast<bool>(), Game.Get<bool[,]>(game.Maze, "currentMazeData").Cast<bool>());
            goal = GameObject.Find("goal").transform;
            Assert.Equal((at.x, at.z), (goal.position.x, goal.position.z));
            // The goal's turn is compared by its up and forward vectors within 0.01, since one
            // turn can have more than one set of Euler angles.
            Assert.True((goal.up - up).magnitude < 0.01f && (goal.forward - forward).magnitude < 0.01f);
            // Save leaves the menu open, but Load closes it, so the menu is opened again before
            // this Quit.
            game.Run("press JoystickButton7", "click QuitButton", "wait 0.1");
        }
        Assert.Equal(4, sides.Count);
    }

    [Fact]
    public void LoadWithoutAFileOfTheModeChangesNothing() {
        using var game = new Game();
        var maze = game.Play();
        for (int round = 0; round < 2; round++) {
            // Assert.Same checks the very array object, so a failed Load must not even rebuild the
            // same maze.
            var walls = Game.Get<bool[,]>(maze, "currentMazeData");
            game.Run("press JoystickButton7");
            string places = Places(maze), items = Items(), hud = maze.stageTextTMP.text + maze.scoreTextTMP.text;
            string shown = game.Run("click LoadButton", "wait 0.5");
            Assert.Contains("NO DATA", shown);
            Assert.Same(walls, Game.Get<bool[,]>(maze, "currentMazeData"));
            Assert.Equal((places, items), (Places(maze), Items()));
            Assert.Equal(hud, maze.stageTextTMP.text + maze.scoreTextTMP.text);
            Assert.Equal((true, 0f), (maze.volumePanel.activeSelf, Time.timeScale));

            // An EASY save is no save for HARD.
            game.Run("click SaveButton", "click QuitButton", "wait 0.1");
            // Quit rebuilt the scene, so the second round works on the new HARD MazeAppScript,
            // where the EASY file just saved must count as no save.
            maze = game.Play("HardButton");
        }
    }

    [Fact]
    public void DebugCodesPauseThenStartTheirStages() {
        using var game = new Game();
        var maze = game.Play();
        game.Run("press P");
        Assert.Equal((true, 0f), (maze.passwordPanel.activeSelf, Time.timeScale));
        string still = Places(maze);
        game.Run("wait 0.5");
        Assert.Equal(still, Places(maze));

        // Code 7777 swaps the password panel for stage select with stages up to 99, and one 0.1 s
        // step right moves the slider to 2.
        game.Run("type 7777", "axis Horizontal 1", "wait 0.1", "axis Horizontal 0");
        Assert.False(maze.passwordPanel.activeSelf);
        Assert.True(maze.stageSelectPanel.activeSelf);
        Assert.Equal((99f, 2f), (maze.stageSlider.maxValue, maze.stageSlider.value));
        game.Run("press JoystickButton7");

        // code, HARD, stage, extra stage, sector enemies spawned and defeated (-1: not set)
        var codes = new[] {
            ("8888", false, 12, false, -1, -1), ("6666", true, 12, false, 99, 99), ("5555", true, 24, false, 99, 99),
            ("9999", true, 24, false, 99, 0), ("3333", true, 13, true, -1, -1), ("4444", true, 25, true, -1, -1),
            ("8888", false, 12, false, -1, -1),
        };
        // The last row repeats the first, so 8888 must also bring back EASY after the HARD codes;
        // the code sits in the tuple so a failing row names itself.
        foreach (var (code, hard, stage, extra, spawned, defeated) in codes) {
            game.Run("press P", "type " + code, "wait 0.1");
            Assert.Equal((code, hard, stage, extra), (code, maze.isHardMode, maze.currentStage, maze.isExtraStage));
            Assert.Equal((false, 1f, 0, 0), (maze.passwordPanel.activeSelf, Time.timeScale, maze.itemsRemaining, Game.Tagged("item").Length));
            if (spawned >= 0) Assert.Equal((spawned, defeated), (maze.totalEnemiesSpawnedInSector, maze.totalEnemiesDefeatedInSector));
            Transform goal = GameObject.Find("goal").transform;
            // The player must stand 2 units from the goal, opposite the goal's up vector laid
            // flat. For example, a goal at (10, 0, 10) with up (1, 0, 0) needs the player near x
            // 8, z 10, within 0.1.
            Vector3 gap = goal.position - new Vector3(goal.up.x, 0f, goal.up.z).normalized * 2f - maze.player.transform.position;
            Assert.True(new Vector2(gap.x, gap.z).magnitude < 0.1f, code + ": player off the goal by " + gap);
        }
    }

    [Fact]
    public void UnknownCodesOnlyCloseThePanel() {
        using var game = new Game();
        var maze = game.Play();
        var walls = Game.Get<bool[,]>(maze, "currentMazeData");
        // Letters, five digits and an empty entry are all unknown. Each must leave the stage,
        // mode, maze and cheat unlock as they were, and start no stage.
        foreach (string code in new[] { "1234", "0000", "77777", "abcd", "" }) {
            string shown = game.Run("press P", "type " + code, "wait 0.1");
            Assert.Equal((false, 1f), (maze.passwordPanel.activeSelf, Time.timeScale));
            Assert.Equal((1, false, false), (maze.currentStage, maze.isHardMode, maze.isExtraStage));
            Assert.Same(walls, Game.Get<bool[,]>(maze, "currentMazeData"));
            Assert.False(Game.Get<bool>(maze, "isCheatStageUnlock"));
            Assert.DoesNotContain("Stage", shown);
        }
        // With the pause menu open, P and a code leave that menu open and time stopped.
        game.Run("press JoystickButton7", "press P", "type 4321");
        Assert.Equal((true, 0f), (maze.volumePanel.activeSelf, Time.timeScale));
    }

    [Fact]
    public void GameOverChoiceRetriesTheStageAsItBeganOrReturnsToTheTitle() {
        using var game = new Game();
        var maze = game.Play();
        var walls = Game.Get<bool[,]>(maze, "currentMazeData");
        Vector3 goal = GameObject.Find("goal").transform.position;
        string items = Items();
        maze.totalScore = 60;
        maze.LossPower(maze.power);

        // wait 1.6 outlasts the 1.5 s game-over delay, and one step down then highlights
        // TitleReturnButton.
        game.Run("wait 1.6", "axis Vertical -1", "wait 0.05", "axis Vertical 0");
        Assert.Equal(Color.yellow, GameObject.Find("TitleReturnButton").GetComponent<Image>().color);
        game.Run("hover RetryButton");
        Assert.Equal(0, Game.Get<int>(maze, "gameOverSelectIndex"));
        Assert.Contains("MessageText: STAGE 1", game.Run("press Return", "wait 3"));
        // Retry restores power to 100 and resets the score to 0, yet the high score of 60 survives
        // for the title.
        Assert.Equal((false, 1f, 100, 0), ((bool)GameObject.Find("GameOverPanel"), Time.timeScale, maze.power, maze.totalScore));
        Assert.Equal(walls.Cast<bool>(), Game.Get<bool[,]>(maze, "currentMazeData").Cast<bool>());
        Assert.Equal(goal.ToString(), GameObject.Find("goal").transform.position.ToString());

        string after = Items();
        // A later stage's retry brings back its own enemies and items alone, not also those of the stage before.
        maze.StartStage(2);
        game.Run("wait 3");
        string second = Items() + " " + Game.Tagged("enemy").Length;
        maze.LossPower(maze.power);
        game.Run("wait 1.6", "click RetryButton", "wait 3");
        Assert.Equal((2, second), (maze.currentStage, Items() + " " + Game.Tagged("enemy").Length));

        maze.LossPower(maze.power);
        // TitleReturnButton reloads the scene, and the next Play shows the high score 60 kept from
        // before the retries.
        Assert.Contains("Scene loaded: Main", game.Run("wait 1.6", "click TitleReturnButton", "wait 0.1"));
        Assert.StartsWith("Hi Score(EASY): 60", game.Play().scoreTextTMP.text);
        Assert.Equal(items, after);
    }

    /// <summary>
    /// In these tests, a second of holding right is enough to reach the top of a 1..3 range.
    /// </summary>
    private static readonly string[] SelectAndHoldRight =
        { "press JoystickButton7", "click StageSelectButton", "axis Horizontal 1", "wait 1", "axis Horizontal 0" };

    /// <summary>
    /// Overwrites systemData.json so that it holds only maxStageEasy. It then quits through the
    /// pause menu and starts the mode again, so the rebuilt title works with that file.
    /// </summary>
    private static MazeAppScript Unlock(Game game, int easyStages, string mode = "EasyButton") {
        File.WriteAllText(Path.Combine(game.Folder, "systemData.json"),
            "{\"maxStageEasy\": " + easyStages + "}");
        game.Run("press JoystickButton7", "click QuitButton", "wait 0.1");
        return game.Play(mode);
    }

    // Where the enemies, the player and the camera are over the floor.
    private static string Places(MazeAppScript maze) => string.Join(" ", Game.Tagged("enemy").Select(e => e.transform)
        .Append(maze.player.transform).Append(maze.mainCamera.transform).Select(t => t.position.x.ToString("F2") + "," + t.position.z.ToString("F2")));

    // Each item's kind and place, in a fixed order.
    private static string Items() =>
        string.Join(" ", Game.Tagged("item").Select(i => i.GetComponent<ItemScript>().itemType + "@" + i.transform.position).OrderBy(s => s));
}
