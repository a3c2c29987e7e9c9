/*
 * Plays one maze per test through the Game harness and checks the player's movement, item pickup,
 * enemy contact and the goal. Each test starts a run with Play, sets objects or fields of the
 * returned maze script directly, advances time with Walk or Run, and then asserts on positions,
 * counters and displayed text. Enemies are destroyed or frozen first wherever their movement would
 * disturb a measurement.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class PlayerTests {
    [Fact]
    public void HoldingAnAxisMovesThePlayerUntilAWallStopsIt() {
        using var game = new Game();
        var maze = game.Play();
        Transform player = maze.player.transform;
        var walls = Game.Get<bool[,]>(maze, "currentMazeData");
        // Rounds the player to its grid cell at floor height, so Free and Along measure from a
        // cell centre.
        var start = new Vector3(Mathf.RoundToInt(player.position.x), 0f, Mathf.RoundToInt(player.position.z));
        // Counts the open cells in a straight line before the first wall cell; for example, two
        // open cells and then a wall give 2.
        int Free(Vector3 way) {
            int n = 0;
            while (!walls[(int)(start.x + way.x * (n + 1)), (int)(start.z + way.z * (n + 1))]) n++;
            return n;
        }
        // OrderBy is stable, so when two directions tie for the longest run, the later one in this
        // array wins.
        Vector3 way = new[] { Vector3.left, Vector3.right, Vector3.back, Vector3.forward }.OrderBy(Free).Last();
        float Along() => Vector3.Dot(player.position - start, way);
        foreach (var enemy in Game.Tagged("enemy")) Object.Destroy(enemy);

        game.Walk(way, 0.3f);
        Assert.True(Along() > 0.5f);
        // Holds the axis for 0.3 s per free cell plus one second. With Free 2 that is 1.6 s, and
        // the expected stop is 2 + 1 - 0.75 = 2.25 units.
        game.Walk(way, Free(way) * 0.3f + 1f);
        // The wall's cell is half a unit thick; the player's body, 0.5 in radius, rests against it.
        Assert.Equal(Free(way) + 1 - 0.75f, Along(), 1);
    }

    [Fact]
    public void WalkingIntoAnItemRaisesScoreAndCountAndCapsPower() {
        using var game = new Game();
        var maze = game.Play();
        GameObject item = Game.Tagged("item")[0];
        int points = item.GetComponent<ItemScript>().scorePoints;
        // Starts 1.2 units on the item's +x side at standing height 0.9, so walking left for 0.6 s
        // carries the player into it.
        maze.player.transform.position = new Vector3(item.transform.position.x + 1.2f, 0.9f, item.transform.position.z);
        // Power starts 5 below the maximum, so the check below shows that the pickup stops at
        // initialPower.
        maze.power = maze.initialPower - 5;
        foreach (var enemy in Game.Tagged("enemy")) Object.Destroy(enemy);

        game.Walk(Vector3.left, 0.6f);

        // A destroyed Unity object converts to false.
        Assert.False(item);
        Assert.Equal(maze.initialPower, maze.power);
        Assert.Equal(points, maze.totalScore);
        Assert.StartsWith("Items: 1 / ", maze.itemsTextTMP.text);
        Assert.EndsWith("Score(EASY): " + points, maze.scoreTextTMP.text);
    }

    [Fact]
    public void AnEnemysSideTouchCostsPowerAndLandingOnItDefeatsIt() {
        using var game = new Game();
        var maze = game.Play();
        Transform player = maze.player.transform;
        GameObject[] enemies = Game.Tagged("enemy");
        foreach (var e in enemies) e.GetComponent<EnemyMoveScript>().SetSpeed(0f);

        // Places the enemy level with the player and just under a unit to the side, so they touch
        // side to side rather than from above.
        enemies[0].transform.position = player.position + new Vector3(0.95f, 0.6f, 0f);
        game.Run("wait 0.1");
        Assert.Equal(maze.initialPower - maze.damagePerHit, maze.power);
        Assert.Equal("90%", maze.powerTextTMP.text);
        Object.Destroy(enemies[0]);

        // With the enemy at 1.5 and the player 2.5 higher, the player falls onto it.
        enemies[1].transform.position = new Vector3(player.position.x, 1.5f, player.position.z);
        player.position += new Vector3(0f, 2.5f, 0f);
        string shown = game.Run("wait 1.5");
        Assert.Equal(maze.enemyDefeatScore, maze.totalScore);
        Assert.Contains("+50point", shown);
        Assert.False(enemies[1]);
        // Landing on an enemy leaves power where the side touch put it.
        Assert.Equal(maze.initialPower - maze.damagePerHit, maze.power);
    }

    [Fact]
    public void TheGoalWaitsForTheLastItemThenClearsTheStage() {
        using var game = new Game();
        var maze = game.Play();
        Transform goal = GameObject.Find("goal").transform;
        Vector3 outward = goal.up;
        outward.y = 0f;
        outward.Normalize();
        Transform player = maze.player.transform;

        player.position = goal.position - outward * 2f + Vector3.up * 0.9f;
        game.Walk(outward, 1f);
        // While items remain, reaching the goal does not clear the stage.
        Assert.DoesNotContain("STAGE CLEAR!", game.Lines);
        Assert.Equal(1, maze.currentStage);

        foreach (var item in Game.Tagged("item")) Object.Destroy(item);
        maze.itemsRemaining = 0;
        player.position = goal.position - outward * 2f + Vector3.up * 0.9f;
        game.Walk(outward, 1f);
        Assert.Equal("STAGE CLEAR!", maze.messageText.text);
        Assert.True(maze.IsEnd());

        // The stage is still 1 after 4.5 s and has become 2 by 7.5 s.
        string shown = game.Run("wait 4.5");
        Assert.Equal(1, maze.currentStage);
        shown += game.Run("wait 3");
        Assert.Equal(2, maze.currentStage);
        Assert.Contains("StageText: [EASY] Stage: 2", shown);
    }
}
