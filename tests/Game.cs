using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The loop is one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One run of the program: the scene that host/ builds, driven by console commands, saving into a folder of its own.</summary>
public sealed class Game : IDisposable {
    public readonly List<string> Lines = new List<string>();
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "mazegame-" + Guid.NewGuid().ToString("N"));

    public Game() {
        Directory.CreateDirectory(Path.Combine(Folder, "Data"));
        Application.dataPath = Path.Combine(Folder, "Data");
        GameLoop.Output = Lines.Add;
        SceneManager.Register(SceneBuilder.SceneName, SceneBuilder.Build);
        GameLoop.Begin(SceneBuilder.SceneName);
    }

    public MazeAppScript Maze => UnityEngine.Object.FindObjectOfType<MazeAppScript>();

    /// <summary>Runs console commands, one a line, and returns what they printed.</summary>
    public string Run(params string[] commands) {
        int from = Lines.Count;
        foreach (var command in commands) Assert.Null(GameConsole.Execute(command));
        return string.Join("\n", Lines.Skip(from));
    }

    /// <summary>Chooses the mode on the title and waits out the stage intro.</summary>
    public MazeAppScript Play(string modeButton = "EasyButton") {
        Run("click " + modeButton, "wait 3");
        return Maze;
    }

    /// <summary>Steers the player the given way across the floor, as a user would against the turning camera.</summary>
    public void Walk(Vector3 direction, float seconds) {
        for (float t = 0f; t < seconds; t += 0.05f) {
            Vector3 forward = Camera.main.transform.forward;
            forward.y = 0f;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Run(FormattableString.Invariant($"axis Vertical {Vector3.Dot(direction, forward)}"),
                FormattableString.Invariant($"axis Horizontal {Vector3.Dot(direction, right)}"), "wait 0.05");
        }
        Run("axis Vertical 0", "axis Horizontal 0");
    }

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(target);

    public string File(string name) => System.IO.File.ReadAllText(Path.Combine(Folder, name));

    public static GameObject[] Tagged(string tag) => GameObject.FindGameObjectsWithTag(tag);

    public void Dispose() {
        GameLoop.Output = null;
        Directory.Delete(Folder, true);
    }
}
