/*
 * Checks the core rules of a run: item pickups, losing all power, the title's mode buttons and
 * quitting from the pause menu. Each test gets a fresh Game and enters a stage. It then sets
 * MazeAppScript fields or calls its methods directly, advances time with wait commands, and reads
 * the HUD texts, the printed lines and the saved JSON.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class CoreTests {
    [Fact]
    public void ItemsCapPowerCountDownAndTheCompleteMessageGoesAfterTwoSeconds() {
        using var game = new Game();
        var maze = game.Play();
        maze.power = 90;
        maze.itemsRemaining = 2;

        // Power 90 plus the item's 20 must stop at initialPower rather than go past it.
        maze.AddItemEffect(20, 10);
        Assert.Equal(maze.initialPower, maze.power);
        Assert.Equal(1, maze.itemsRemaining);
        // Two items were left, so the calls count 2 → 1 → 0, and the third call meets an empty
        // count that must stay at 0. Each call still adds its 10, giving 30 in all.
        maze.AddItemEffect(20, 10);
        maze.AddItemEffect(20, 10);
        Assert.Equal(0, maze.itemsRemaining);
        Assert.Equal("All Items Complete!", maze.messageText.text);
        Assert.Equal(30, maze.totalScore);

        // The message is still shown at 1.9 s and gone by 2.1 s, which pins its hide time at two
        // seconds.
        game.Run("wait 1.9");
        Assert.True(maze.messageText.gameObject.activeSelf);
        game.Run("wait 0.2");
        Assert.False(maze.messageText.gameObject.activeSelf);
    }

    [Fact]
    public void LosingAllPowerShowsGameOverAfterOneAndAHalfSecondsAndKeepsTheHighScore() {
        using var game = new Game();
        var maze = game.Play();
        maze.totalScore = 230;

        maze.LossPower(maze.power);
        Assert.True(maze.IsEnd());
        // Waits of 1.4 s and then 0.2 s bracket the 1.5 s delay before GAME OVER appears.
        game.Run("wait 1.4");
        Assert.NotEqual("GAME OVER", maze.messageText.text);
        string shown = game.Run("wait 0.2");
        Assert.Equal("GAME OVER", maze.messageText.text);
        Assert.Contains("+GameOverPanel", shown);
        Assert.Contains("Play bgmGameOver", shown);
        Assert.Contains("\"highScoreEasy\": 230", game.File("systemData.json"));
    }

    [Theory]
    [InlineData("EasyButton", "[EASY] Stage: 1")]
    [InlineData("HardButton", "[HARD] Stage: 1")]
    public void TheTitleButtonsStartStageOneWithItsMaze(string button, string stageText) {
        using var game = new Game();
        Assert.Contains(game.Lines, l => l.StartsWith("Play bgmOpening"));
        var maze = game.Play(button);

        Assert.Equal(stageText, maze.stageTextTMP.text);
        Assert.False(GameObject.Find("TitlePanel"));
        Assert.False(maze.IsEnd());
        // Contains runs first because Assert.All passes on an empty set, so at least one wall must
        // exist before every wall is checked at height 1.
        Assert.Contains(Game.Tagged("ob_wall"), w => Mathf.Abs(w.transform.position.y - 1f) < 0.01f);
        Assert.All(Game.Tagged("ob_wall"), w => Assert.Equal(1f, w.transform.position.y, 2));
        Assert.Equal(0f, GameObject.Find("goal").transform.position.y, 2);
        int items = Game.Tagged("item").Length;
        Assert.InRange(items, 1, maze.baseItemCount);
        Assert.Equal(items, maze.itemsRemaining);
        Assert.Equal("Items: 0 / " + items, maze.itemsTextTMP.text);
    }

    [Fact]
    public void QuitInThePauseMenuRebuildsTheTitleAndKeepsTheHighScore() {
        using var game = new Game();
        var maze = game.Play();
        maze.totalScore = 70;

        // The bgm check looks only past "Scene loaded", so the opening music must start again on
        // the rebuilt title.
        string shown = game.Run("press JoystickButton7", "click QuitButton", "wait 0.1");
        Assert.Contains("Scene loaded: Main", shown);
        Assert.Contains("Play bgmOpening", shown.Substring(shown.IndexOf("Scene loaded")));
        Assert.True(GameObject.Find("TitlePanel"));
        Assert.NotSame(maze, game.Maze);
        Assert.Equal(1f, Time.timeScale);

        game.Play();
        Assert.StartsWith("Hi Score(EASY): 70", game.Maze.scoreTextTMP.text);
    }
}
