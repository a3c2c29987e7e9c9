// The start: what Unity and the scene file would do. It registers the scene's builder under the scene's name
// and runs the game on the console, one command a line from standard input (see README).
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

SceneManager.Register(SceneBuilder.SceneName, SceneBuilder.Build);
GameConsole.Run(Console.In, Console.Out, SceneBuilder.SceneName);
