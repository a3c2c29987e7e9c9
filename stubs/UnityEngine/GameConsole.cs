// Plain stand-in for the screen, speakers, keyboard, gamepad, mouse and touch screen, not Unity: it reads
// commands from a text stream, runs frames only when told, and prints what the player would see and hear.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine {
    public static class GameConsole {
        private static readonly string[] MapTags = { "Player", "enemy", "goal", "item", "ob_wall" };
        private static readonly char[] MapMarks = { '@', 'E', 'G', 'i', '#' };

        public static void Run(TextReader input, TextWriter output, string sceneName) {
            GameLoop.Output = output.WriteLine;
            GameLoop.Begin(sceneName);
            string line;
            while ((line = input.ReadLine()) != null) {
                line = line.Trim();
                if (line == "quit") break;
                if (line.Length == 0) continue;
                string error = Execute(line);
                if (error != null) output.WriteLine("Cannot " + line + ": " + error);
            }
        }

        /// <summary>Carries out one command; returns why it could not, or null.</summary>
        public static string Execute(string line) {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string arg = words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : null;
            float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
            GameObject target = null;
            if (words.Length > 1 && (words[0] == "click" || words[0] == "hover" || words[0] == "leave" || words[0] == "slide")) {
                target = GameObject.Find(words[1]);
                if (target == null) return "no active object " + words[1];
            }
            try {
                switch (words[0]) {
                    case "wait":
                        GameLoop.Step(Number(1));
                        return null;
                    case "press":
                        if (!Enum.TryParse(arg, out KeyCode key)) return "unknown key " + arg;
                        Input.PressKey(key);
                        GameLoop.Frame();
                        return null;
                    case "axis":
                        Input.SetAxis(string.Join(" ", words.Skip(1).Take(words.Length - 2)), Number(words.Length - 1));
                        return null;
                    case "click":
                        Button button = target?.GetComponent<Button>();
                        if (target != null && button == null) return words[1] + " is not a button";
                        Input.PressMouse();
                        if (button != null) GameLoop.Queue(button.onClick.Invoke);
                        GameLoop.Frame();
                        return null;
                    case "hover":
                    case "leave":
                        var trigger = target.GetComponent<EventTrigger>();
                        if (trigger == null) return words[1] + " has no pointer events";
                        var type = words[0] == "hover" ? EventTriggerType.PointerEnter : EventTriggerType.PointerExit;
                        foreach (var entry in trigger.triggers.Where(t => t.eventID == type)) entry.callback.Invoke(new BaseEventData());
                        return null;
                    case "slide":
                        Slider slider = target.GetComponent<Slider>();
                        if (slider == null) return words[1] + " is not a slider";
                        slider.value = Number(2);
                        return null;
                    case "type":
                        var field = TMP_InputField.focused;
                        if (field == null || !field.gameObject.activeInHierarchy) return "no focused input field";
                        field.text = arg ?? "";
                        GameLoop.Queue(() => field.onSubmit.Invoke(field.text));
                        GameLoop.Frame();
                        return null;
                    case "tap":
                        Input.SetTouches(new Touch { position = new Vector2(400, 300), phase = TouchPhase.Began });
                        GameLoop.Frame();
                        return null;
                    case "pinch":
                        float d = Number(1) / 2;
                        Input.SetTouches(
                            new Touch { position = new Vector2(300 - d, 300), deltaPosition = new Vector2(-d, 0), phase = TouchPhase.Moved },
                            new Touch { position = new Vector2(500 + d, 300), deltaPosition = new Vector2(d, 0), phase = TouchPhase.Moved });
                        GameLoop.Frame();
                        return null;
                    case "look":
                        Look();
                        return null;
                    default:
                        return "unknown command";
                }
            } catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) {
                return "it needs a number";
            }
        }

        /// <summary>A top view of the floor level on whole units, then each active UI object.</summary>
        private static void Look() {
            var marks = GameLoop.Objects.Where(o => o.activeInHierarchy && Array.IndexOf(MapTags, o.tag) >= 0)
                .Select(o => (o, p: o.transform.position)).Where(m => m.p.y > -1f && m.p.y < 3f)
                .Select(m => (x: (int)Math.Floor(m.p.x + 0.5f), z: (int)Math.Floor(m.p.z + 0.5f), mark: Array.IndexOf(MapTags, m.o.tag)))
                .ToList();
            if (marks.Count > 0) {
                int minX = marks.Min(m => m.x), maxX = marks.Max(m => m.x), minZ = marks.Min(m => m.z), maxZ = marks.Max(m => m.z);
                for (int z = maxZ; z >= minZ; z--) {
                    var row = new char[maxX - minX + 1];
                    for (int x = minX; x <= maxX; x++) {
                        var here = marks.Where(m => m.x == x && m.z == z).Select(m => m.mark).DefaultIfEmpty(-1).Min();
                        row[x - minX] = here < 0 ? '.' : MapMarks[here];
                    }
                    GameLoop.Echo(new string(row));
                }
                GameLoop.Echo($"(x {minX}..{maxX} left to right, z {maxZ}..{minZ} top to bottom)");
            }
            if (Camera.main != null) {
                Vector3 view = Camera.main.transform.forward;
                GameLoop.Echo(FormattableString.Invariant($"(the camera looks along x {view.x:0.00} z {view.z:0.00})"));
            }
            foreach (var o in GameLoop.Objects.Where(o => o.activeInHierarchy)) {
                var text = o.GetComponent<TMP_Text>();
                var slider = o.GetComponent<Slider>();
                var image = o.GetComponent<Image>();
                var input = o.GetComponent<TMP_InputField>();
                if (text == null && slider == null && image == null && input == null && o.GetComponent<Button>() == null) continue;
                string line = "[" + o.name + "]";
                if (text != null) line += " " + text.text.Replace("\n", " / ");
                if (input != null) line += " input: " + input.text;
                if (slider != null) line += " value " + slider.value.ToString("0.##", CultureInfo.InvariantCulture);
                if (image != null && image.sprite != null) line += " sprite " + image.sprite.name;
                if (image != null && image.color != Color.white) line += " colour " + image.color;
                GameLoop.Echo(line);
            }
        }
    }
}
