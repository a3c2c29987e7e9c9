/*
 * Drives whole stages through the Game harness and checks what each clear leads to: maze growth
 * and drop-in, sky and light, the goal cutscene, celebrations, endings, the extra stage, enemy
 * behaviour, camera limits, saved unlocks and maze connectivity. Each test makes its own Game in a
 * using block, starts a run, and uses the shared helpers. Select jumps to a stage, Clear strips
 * the items and walks into the goal, and Code enters a typed sequence. Time moves only through Run
 * and Walk, so every assertion follows a fixed wait. Enemies and Walls query tagged objects afresh
 * on each call, so their results track objects spawned or destroyed in between.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Issue 6: stage jobs, then their rules. Small keeps stage 1's maze size where size is beside the point.
public class StageTests {
    [Fact]
    public void EachMazeGrowsAndDropsInUnderTheSkyAndLightOfItsStage() {
        using var game = new Game();
        var maze = game.Maze;
        game.Run("click EasyButton");
        // Right after the mode is chosen, every wall sits above y 20; the drop sound then follows
        // within 3 s.
        Assert.True(Walls(y => y > 20f));
        Assert.Contains("Play seMazeDrop", game.Run("wait 3"));
        var light = Object.FindObjectOfType<Light>();
        foreach (var (stage, sky, intensity) in new[] { (2, "SkyEvening", 0.7f), (3, "SkyNight", 0.2f), (4, "SkyMorning", 0.6f), (5, "SkyDay", 1f) }) {
            int before = maze.currentMazeW;
            // Each loop step advances one stage, so the width must grow by 4 × sizeIncrement per
            // stage. For example, an increment of 2 turns width 11 into 19.
            Assert.Contains("Play seMazeDrop", Select(game, stage));
            Assert.Equal(before + 4 * maze.sizeIncrement, maze.currentMazeW);
            // Select's 4 s wait is long enough for every wall to have landed at y 1.
            Assert.True(Walls(y => y == 1f));
            // Compares the skybox material name and the light's intensity with the values listed
            // for that stage.
            Assert.Equal((sky, intensity), (RenderSettings.skybox.name, light.intensity));
        }
    }

    [Fact]
    public void TheGoalCutsceneOpensTheDoorThenFadesToTheNextStageAndSavesItsUnlock() {
        using var game = new Game();
        var maze = game.Play();
        Select(game, 3);
        Transform goal = GameObject.Find("goal").transform, player = maze.player.transform, cam = Camera.main.transform;
        Transform door = goal.GetComponentInChildren<GoalDoorScript>().transform;
        // side records the door's starting right-hand direction, so its later dot product shows
        // how far the door has turned.
        Vector3 outward = Flat(goal.up), side = door.rotation * Vector3.right;

        Clear(game);
        Assert.Contains(game.Lines, l => l.StartsWith("Play seStageClear"));
        Assert.Contains("+AppearingArea\nThe portal has appeared!", game.Run("wait 1.5"));
        game.Run("wait 2");
        // A dot near 0 means the door has swung about a quarter turn.
        Assert.Equal(0f, Vector3.Dot(side, door.rotation * Vector3.right), 2);
        Assert.True(Vector3.Dot(player.position - goal.position, outward) > 0f, "hopped out");
        // The camera sits behind the player along the goal's axis and within 7 units.
        Assert.True(Vector3.Dot(player.position - cam.position, outward) > 0f && Vector3.Distance(player.position, cam.position) < 7f);
        Assert.Contains("+FadeOverlay", game.Run("wait 3"));
        Assert.Equal(4, maze.currentStage);
        // Clearing stage 3 writes 4 as the unlocked easy stage to the save file.
        Assert.Contains("\"maxStageEasy\": 4", game.File("systemData.json"));
    }

    [Fact]
    public void ClearingStageFourCelebratesUntilATapThenStageFiveDropsIn() {
        using var game = new Game();
        var maze = game.Play();
        Select(game, 4);
        Clear(game);
        Assert.Contains("Play bgmCelebration", game.Run("wait 6.7"));
        Assert.Contains("CONGRATULATIONS!</size>\n<size=80%>Cleared Stage 1 to 4!", maze.messageText.text);
        // Fireworks are up, and the next maze already waits above y 20 while the celebration
        // lasts.
        Assert.True(GameObject.Find("Fireworks(Clone)") && Walls(y => y > 20f));
        // The celebration lasts until a tap; after it, the fireworks go and the new maze drops in
        // before the stage banner and the playing music.
        string shown = game.Run("wait 0.5", "tap", "wait 2");
        Assert.False(GameObject.Find("Fireworks(Clone)"));
        Assert.Matches("Play seMazeDrop(.|\n)*MessageText: STAGE 5\nPlay bgmPlaying", shown);
        Assert.True(Walls(y => y == 1f));
    }

    [Fact]
    public void TheEasyEndingRingsThePlayerThenShowsTheSlidesAndTheNextStageChoice() {
        using var game = new Game();
        var maze = Small(game.Play());
        Code(game, "8888");
        Clear(game);
        Assert.Contains("Play bgmCelebration", game.Run("wait 6.7"));
        float mid = maze.currentMazeW / 2f;
        Vector3 player = maze.player.transform.position;
        // For the ending the player is moved to the centre of the square maze at standing height.
        Assert.Equal(new Vector3(mid, 0.9f, mid), player);
        // The ending keeps enemies and fireworks but no walls.
        Assert.True(Enemies.Length > 0 && GameObject.Find("Fireworks(Clone)") && !Game.Tagged("ob_wall").Any());
        // They are set down 4 away or more; two set down overlapping push each other up to a radius apart.
        Assert.All(Enemies, e => Assert.True(Across(e.transform.position, player) >= 3.5f));
        Assert.Contains("EASY Mode Stage 12 Cleared!", maze.messageText.text);

        // Pressing the joystick button starts the ending music and panel, with the first slide
        // text.
        string shown = game.Run("wait 1", "press JoystickButton0", "wait 3");
        Assert.Matches("Play bgmEnding.*\n\\+EndingPanel\nEndingRightText: " + maze.endingTexts[0], shown);
        Assert.Contains("EndingRightText: " + maze.endingTexts[1], game.Run("wait 16"));
        Assert.Contains("Thank you\nfor playing my game!", maze.messageText.text);
        // Pushing down moves the highlight to the title button, and pushing left then moves it to
        // the next-stage button, each marked yellow.
        game.Run("axis Vertical -1", "wait 0.1", "axis Vertical 0");
        Assert.Equal(Color.yellow, GameObject.Find("EndingTitleButton").GetComponent<Image>().color);
        game.Run("wait 0.2", "axis Horizontal -1", "wait 0.1", "axis Horizontal 0");
        Assert.Equal(Color.yellow, GameObject.Find("EndingNextStageButton").GetComponent<Image>().color);
        // Confirming the next-stage button continues at easy stage 13.
        Assert.Contains("StageText: [EASY] Stage: 13", game.Run("press Space", "wait 2"));
    }

    [Fact]
    public void HardTwelveAllDefeatedOpensTheExtraStageWhoseEndingGoesOnAtThirteen() {
        using var game = new Game();
        var maze = Small(game.Play("HardButton"));
        // Zero damage per hit keeps the player alive while enemies are left running.
        maze.damagePerHit = 0;
        Code(game, "6666");
        Clear(game);
        game.Run("wait 6.7");
        Assert.Contains("Defeated all enemies\nfrom Stage 1 to 12!", maze.messageText.text);
        Assert.Contains("MessageText: EXTRA STAGE\nPlay bgmExtraStage", game.Run("wait 0.5", "press JoystickButton0", "wait 4"));
        Assert.Equal(("[HARD] EXTRA STAGE", 13), (maze.stageTextTMP.text, maze.currentStage));
        // Every wall is still above y 3 at this point, unlike the y 1 of a settled maze.
        Assert.True(Walls(y => y > 3f));
        Transform player = maze.player.transform;
        float mid = maze.currentMazeW / 2f;
        player.position = new Vector3(mid, 0.9f, mid);
        GameObject[] first = Enemies;
        // The first enemies use one material per prefab; sorting their names must reproduce the
        // prefab list in its own order.
        Assert.Equal(maze.enemyPrefabs.Select(e => e.name), first.Select(e => e.GetComponent<Renderer>().sharedMaterial.name).OrderBy(n => n));

        // Polls every 0.05 s for up to 6 s until the enemy count changes.
        for (int i = 0; Enemies.Length == first.Length && i < 120; i++) game.Run("wait 0.05");
        Assert.True(Enemies.Except(first).Single().transform.position.y > 5f, "dropped from the sky");
        first[0].transform.position = player.position + new Vector3(5f, 0.6f, 0f);
        // The second enemy is put at the maze's low-x edge and forced, through its private field,
        // to head further toward it.
        first[1].transform.position = new Vector3(0.5f, 1.5f, mid + 10f);
        // The third chaser goes out of sight, so that it neither pushes the player nor bumps the first.
        first[2].transform.position = new Vector3(mid, 1.5f, 1.5f);
        // moveDirection is private, so reflection is needed to steer it.
        typeof(EnemyMoveScript).GetField("moveDirection", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(first[1].GetComponent<EnemyMoveScript>(), Vector3.left);
        game.Run("wait 0.5");
        // The enemy 5 units away is expected to have started tracking and closed to under 4.5
        // units.
        Assert.True(Game.Get<bool>(first[0].GetComponent<EnemyMoveScript>(), "isTracking"));
        Assert.True(Vector3.Distance(first[0].transform.position, player.position) < 4.5f);
        Assert.True(first[1].transform.position.x > 0.4f && first[1].transform.position.y > 1.4f, "turned at the edge");
        // A short interval and a 10 s wait let the spawns run on; the test expects them to stop at
        // four times the starting set.
        maze.extraEnemySpawnInterval = 0.5f;
        game.Run("wait 10");
        Assert.Equal(4 * first.Length, Enemies.Length);

        Clear(game);
        game.Run("wait 6.7");
        Assert.Contains("HARD Mode Stage 12 Cleared!", maze.messageText.text);
        // The extra stage's points go on with the next stage.
        int score = maze.totalScore += 50;
        // Presses Space, waits through the 19 s of slides and picks the next stage, which starts
        // normal stage 13 with the score kept.
        game.Run("wait 1", "press Space", "wait 19", "click EndingNextStageButton", "wait 4");
        Assert.Equal((false, "[HARD] Stage: 13", score), (maze.isExtraStage, maze.stageTextTMP.text, maze.totalScore));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EnemiesChaseOnlyInHardWhileInSightSquashWhenStompedAndKeepFromTheGoal(bool hard) {
        using var game = new Game();
        var maze = game.Play(hard ? "HardButton" : "EasyButton");
        GameObject enemy = Enemies[0], other = Enemies[1];
        EnemyMoveScript script = enemy.GetComponent<EnemyMoveScript>();
        Transform player = maze.player.transform, goal = GameObject.Find("goal").transform;
        Vector3 start = player.position;
        other.SetActive(false); // out of the way until the chase and the stomp are done

        // In lane (2, 6)'s open square by the outer wall: seen across it, then hidden behind the wall.
        Vector3 at = new Vector3(1.1f, 1.5f, 5.1f), seen = new Vector3(2.9f, 0.9f, 6.9f);
        enemy.transform.position = at;
        player.position = seen;
        game.Run("wait 0.2");
        Vector3 V() => Flat(enemy.GetComponent<Rigidbody>().linearVelocity);
        Vector3 v = V();
        Assert.Equal(hard, Game.Get<bool>(script, "isTracking"));
        // In hard, the velocity heads along the diagonal toward the player, so both horizontal
        // components are non-zero. In easy it does neither.
        Assert.Equal(hard, Vector3.Dot(v, Flat(seen - at)) > 0.95f && Mathf.Abs(v.x) > 0.1f && Mathf.Abs(v.z) > 0.1f);
        // x -2 is outside the outer wall, so the enemy loses sight of the player.
        player.position = new Vector3(-2f, 0.9f, 6f);
        game.Run("wait 0.1");
        v = V();
        Assert.False(Game.Get<bool>(script, "isTracking"));
        Assert.True(Mathf.Min(Mathf.Abs(v.x), Mathf.Abs(v.z)) < 0.01f, "patrols along a corridor again");

        script.SetSpeed(0f);
        // Puts the player 1.85 above the frozen enemy so it falls onto it.
        player.position = new Vector3(enemy.transform.position.x, 1.85f, enemy.transform.position.z);
        game.Run("wait 0.25");
        // After 0.25 s the enemy is mid-squash, and it is gone by 0.55 s.
        Assert.InRange(enemy.transform.localScale.y, 0.2f, 0.9f);
        game.Run("wait 0.3");
        Assert.False(enemy);
        Assert.Equal(hard ? 1 : 0, maze.totalEnemiesDefeatedInSector);
        var text = GameObject.Find("FloatingText(Clone)");
        // The floating score text rises and fades: partly faded 0.55 s after the stomp, and
        // destroyed within another 0.5 s.
        Assert.InRange(text.transform.position.y, 4.3f, 4.9f);
        Assert.InRange(text.GetComponent<TMPro.TextMeshPro>().color.a, 0.3f, 0.6f);
        game.Run("wait 0.5");
        Assert.False(text);

        player.position = start; // bounced off the stomp, it would land on anything in the lane
        other.SetActive(true);
        game.Run("wait 0.6");
        if (hard) { // one that catches up with a standing player stays on the floor
            other.transform.position = at;
            player.position = seen;
            game.Run("wait 2");
            Assert.InRange(other.transform.position.y, 1.4f, 1.6f);
            return;
        }
        // a patrol put in front of the goal turns away from it rather than walking into it
        other.transform.position = goal.position - Flat(goal.up) * 2f + Vector3.up * 1.5f;
        game.Run("wait 1.5");
        Vector3 gap = goal.position - other.transform.position;
        // The patrol starts exactly 2 units from the goal horizontally, so ending more than 2 away
        // means it moved off.
        Assert.True(new Vector2(gap.x, gap.z).magnitude > 2f);
    }

    [Fact]
    public void TheCameraSwingsBehindOrbitsAndZoomsWithinItsLimitsWhileItemsSpin() {
        using var game = new Game();
        var maze = Small(game.Play());
        Transform item = Game.Tagged("item")[0].transform;
        Vector3 face = item.rotation * Vector3.forward;
        game.Run("wait 0.5");
        // The item's facing turns by rotationSpeed × 0.5 degrees in 0.5 s; for example, 90 °/s
        // gives 45° and a cosine of about 0.71.
        float turned = item.GetComponent<ItemScript>().rotationSpeed * 0.5f * Mathf.Deg2Rad;
        Assert.Equal(Mathf.Cos(turned), Vector3.Dot(face, item.rotation * Vector3.forward), 2);

        Code(game, "3333");
        Transform player = maze.player.transform, cam = Camera.main.transform;
        float mid = maze.currentMazeW / 2f;
        player.position = new Vector3(mid, 0.9f, mid);
        Vector3 Back() => Flat(player.position - cam.position);
        float Distance() => Vector3.Distance(cam.position, new Vector3(player.position.x, 0.9f, player.position.z));
        Vector3 before = Back();
        // Turns the player for 0.5 s, then walks forward for 1.5 s so the camera can swing round
        // behind it.
        game.Run("axis Horizontal 1", "wait 0.5", "axis Horizontal 0", "axis Vertical 1", "wait 1.5", "axis Vertical 0");
        Assert.True(Vector3.Dot(before, Back()) < 0.9f && Vector3.Dot(Back(), Flat(player.forward)) > 0.95f, "swung behind");
        Assert.True(cam.position.y > player.position.y + 4f, "above the player");
        // The camera then rests 6 units from the player's point at height 0.9.
        Assert.Equal(6f, Distance(), 1);

        before = Back();
        game.Run("axis RightStickX 1", "wait 1", "axis RightStickX 0");
        // One second of the right stick orbits the camera by 40°.
        Assert.Equal(Mathf.Cos(40f * Mathf.Deg2Rad), Vector3.Dot(before, Back()), 2);
        game.Run("axis RightStickY 1", "wait 3", "axis RightStickY 0");
        // Three seconds of the right stick's Y axis take the distance out to 15, where it stays.
        Assert.Equal(15f, Distance(), 2);
        game.Run("axis Mouse ScrollWheel 1", "wait 0.1", "axis Mouse ScrollWheel 0");
        // The scroll wheel brings it in to 2, and a -100 pinch then moves it out by 5, to 7.
        Assert.Equal(2f, Distance(), 2);
        game.Run("pinch -100");
        Assert.Equal(7f, Distance(), 2);
    }

    [Theory]
    [InlineData(false, 12, false, false, 12, false, "EASY Mode Stage 12 Cleared!")]
    [InlineData(true, 12, false, false, 12, false, "HARD Mode Stage 12 Cleared!")]
    [InlineData(true, 16, false, true, 17, true, "Defeated all enemies\nfrom Stage 13 to 16!")]
    [InlineData(true, 16, false, false, 17, false, "Cleared Stage 13 to 16!")]
    [InlineData(true, 24, false, true, 25, true, "from Stage 21 to 24!")]
    [InlineData(true, 13, true, false, 13, true, "HARD Mode Stage 12 Cleared!")]
    [InlineData(true, 17, true, false, 17, false, "STAGE 17")]
    public void WhatFollowsAClear(bool hard, int stage, bool extra, bool allDefeated, int next, bool nextExtra, string text) {
        using var game = new Game();
        var maze = Small(game.Play(hard ? "HardButton" : "EasyButton"));
        Select(game, stage);
        maze.isExtraStage = extra;
        // Setting defeated equal to spawned is what counts as all enemies defeated.
        maze.totalEnemiesDefeatedInSector = allDefeated ? maze.totalEnemiesSpawnedInSector : 0;
        // A score of 70 must carry through every outcome unchanged.
        maze.totalScore = 70;
        Clear(game);
        game.Run("wait 7");
        Assert.Equal((next, nextExtra, 70), (maze.currentStage, maze.isExtraStage, maze.totalScore));
        Assert.Contains(text, maze.messageText.text);
    }

    [Fact]
    public void TheUnlockedStageOnlyMovesForward() {
        using var game = new Game();
        var maze = game.Play();
        // Clears 3 first, which unlocks 4; clearing 2 afterwards must leave 4 and the hard value
        // untouched.
        foreach (int stage in new[] { 3, 2 }) {
            Select(game, stage);
            Clear(game);
            game.Run("wait 7");
            Assert.Equal(stage + 1, maze.currentStage);
            // Carriage returns are stripped so the check passes with either line ending.
            Assert.Contains("\"maxStageEasy\": 4,\n  \"maxStageHard\": 1", game.File("systemData.json").Replace("\r", ""));
        }
    }

    [Fact]
    public void EveryMazeIsClosedButForTheGoalsGapAndAllItsOpenCellsConnect() {
        using var game = new Game();
        var maze = game.Play();
        for (int stage = 1; stage <= 6; stage++) {
            if (stage > 1) Select(game, stage);
            var wall = Game.Get<bool[,]>(maze, "currentMazeData");
            int w = maze.currentMazeW;
            Vector3 goal = GameObject.Find("goal").transform.position;
            // Cells are listed as (x, z) with x = i / w and z = i % w, so every cell of the w by w
            // grid appears once.
            var open = Enumerable.Range(0, w * w).Select(i => (x: i / w, z: i % w)).Where(c => !wall[c.x, c.z]).ToList();
            // A product of 0 catches the x = 0 and z = 0 borders; the other two conditions catch
            // the far borders.
            var gap = open.Where(c => c.x * c.z == 0 || c.x == w - 1 || c.z == w - 1).ToList();
            // Exactly three border cells are open, all within about a cell of the goal.
            Assert.Equal(3, gap.Count);
            Assert.All(gap, c => Assert.True(Across(new Vector3(c.x, 0f, c.z), goal) < 1.01f));
            var reached = Flood(wall, Cell(maze.player.transform.position));
            // The flood from the player must reach every open cell, so no part of the maze is
            // sealed off.
            Assert.Equal(open.Count, reached.Count);
            Assert.Contains(Cell(goal), reached);
            Assert.All(Game.Tagged("item"), i => Assert.Contains(Cell(i.transform.position), reached));
        }
    }

    private static GameObject[] Enemies => Game.Tagged("enemy");

    private static MazeAppScript Small(MazeAppScript maze) {
        // Also keeps the enemy count from growing with the stage.
        maze.sizeIncrement = maze.enemyCountIncrement = 0;
        return maze;
    }

    private static void Code(Game game, string code) => game.Run("press P", "type " + code, "wait 3");

    private static string Select(Game game, int stage) =>
        game.Run("press P", "type 7777", "slide StageSlider " + stage, "click StageStartButton", "wait 4");

    // Takes the items away as the codes do and walks the player into the goal.
    private static void Clear(Game game) {
        var maze = game.Maze;
        foreach (var item in Game.Tagged("item")) Object.Destroy(item);
        maze.itemsRemaining = 0;
        Transform goal = GameObject.Find("goal").transform;
        maze.player.transform.position = goal.position - Flat(goal.up) * 2f + Vector3.up * 0.9f;
        // Takes up to 20 steps of 0.05 s along the goal's axis and stops as soon as the clear
        // message appears.
        for (int i = 0; i < 20 && maze.messageText.text != "STAGE CLEAR!"; i++) game.Walk(Flat(goal.up), 0.05f);
    }

    /// <summary>
    /// Depth-first fill over the four neighbours of each cell, returning every open cell reachable
    /// from the start cell, the start included.
    /// </summary>
    private static HashSet<(int, int)> Flood(bool[,] wall, (int, int) from) {
        var seen = new HashSet<(int, int)> { from };
        for (var todo = new Stack<(int, int)>(seen); todo.Count > 0;) {
            var (x, z) = todo.Pop();
            foreach (var (a, b) in new[] { (x + 1, z), (x - 1, z), (x, z + 1), (x, z - 1) })
                if (Mathf.Min(a, b) >= 0 && Mathf.Max(a, b) < wall.GetLength(0) && !wall[a, b] && seen.Add((a, b))) todo.Push((a, b));
        }
        return seen;
    }

    /// <summary>
    /// All is true when there are no walls, so a maze with no walls passes any height test.
    /// </summary>
    private static bool Walls(System.Func<float, bool> height) => Game.Tagged("ob_wall").All(w => height(w.transform.position.y));

    /// <summary>
    /// Rounds a world position to the grid cell it lies in, as (x, z).
    /// </summary>
    private static (int, int) Cell(Vector3 p) => (Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.z));

    private static float Across(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    /// <summary>
    /// Horizontal unit direction; a vertical or zero vector gives the zero vector.
    /// </summary>
    private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;
}
