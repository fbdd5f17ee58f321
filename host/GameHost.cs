/*
 * Runs the game as a text console. Start resets static state, runs the game assembly's runtime
 * initializers, installs a scene builder that maps scene names to code-built scenes, and loads the
 * first scene. Run then passes each input line to Execute until a command, the quit event or the
 * end of input stops it. Commands that act on the scene run inside Player.Frame. Their targets are
 * slash paths resolved by Find, and the labels Show prints use the same #N form, so they can be
 * typed back as paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// Does what the Unity player and the scene files do: registers one builder per scene, loads "Menu",
    /// runs frames and answers the typed commands (show, click, hover, leave, key, wait, scene, quit).
    /// </summary>
    public sealed class GameHost
    {
        private readonly TextWriter _output;
        /// <summary>
        /// Maps a scene name to the method that builds it. The scene builder installed in Start
        /// looks names up here.
        /// </summary>
        private readonly Dictionary<string, Action> _scenes = new Dictionary<string, Action>();
        /// <summary>
        /// Set only by the quit event; the "quit" command ends Run without setting it.
        /// </summary>
        public bool QuitRequested { get; private set; }

        public GameHost(TextWriter output)
        {
            _output = output;
            _scenes["Menu"] = MenuScene.Build;
            _scenes[GameScene.Name] = GameScene.Build;
        }

        /// <summary>Resets the player and the game's static state, as a fresh start of the game does, and loads "Menu".</summary>
        public void Start(string firstScene = "Menu")
        {
            Player.Reset();
            Resources.Clear();
            RunRuntimeInitializers();
            // Returns false for a name with no registered builder, so an unknown scene name builds
            // nothing.
            Player.SceneBuilder = name =>
            {
                if (!_scenes.TryGetValue(name, out var build)) return false;
                build();
                return true;
            };
            // Removing the handler before adding it keeps a single subscription when Start runs
            // more than once, so a quit prints "Application quit" only once.
            Player.QuitRequested -= OnQuit;
            Player.QuitRequested += OnQuit;
            SceneManager.LoadScene(firstScene);
            // Runs one frame right after the load, before Run reads any command.
            Player.Frame();
        }

        private void OnQuit()
        {
            QuitRequested = true;
            _output.WriteLine("Application quit");
        }

        /// <summary>The engine calls [RuntimeInitializeOnLoadMethod] methods at start; so does the host.</summary>
        private static void RunRuntimeInitializers()
        {
            // Scans every type in the assembly that defines GameEvents, public or not. It invokes
            // each static method that has RuntimeInitializeOnLoadMethodAttribute and no
            // parameters, in the order reflection returns them; methods with parameters are
            // skipped.
            var game = typeof(GameEvents).Assembly;
            foreach (var type in game.GetTypes())
                foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute)) && m.GetParameters().Length == 0)
                        m.Invoke(null, null);
        }

        public void Run(TextReader input)
        {
            string line;
            // QuitRequested is checked before each read, so a quit raised during a command's
            // frames stops the loop.
            while (!QuitRequested && (line = input.ReadLine()) != null)
                if (!Execute(line)) break;
        }

        /// <summary>Runs one command; false when it asks to stop.</summary>
        public bool Execute(string line)
        {
            // Splits only at the first run of spaces, so "click Battle/Auto Battle" gives the
            // command "click" and the argument "Battle/Auto Battle", which keeps its inner space.
            // A blank line gives no parts and is ignored.
            string[] parts = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) return true;
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            switch (parts[0])
            {
                case "quit":
                    // Stops Run without printing anything and without setting QuitRequested.
                    return false;
                case "scene":
                    _output.WriteLine(SceneManager.GetActiveScene().name);
                    return true;
                case "show":
                    Show(arg);
                    return true;
                case "wait":
                    // Parsed with the invariant culture, so "0.5" is accepted and "0,5" is not.
                    // Negative values are rejected too, and an error keeps the session running.
                    if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0f)
                    {
                        _output.WriteLine($"error: wait needs a number of seconds, not '{arg}'");
                        return true;
                    }
                    Player.Frames(seconds);
                    // Prints at most two decimals: "wait 1.234" prints "waited 1.23 s".
                    _output.WriteLine(string.Format(CultureInfo.InvariantCulture, "waited {0:0.##} s", seconds));
                    return !QuitRequested;
                case "key":
                    if (arg.Length == 0) { _output.WriteLine("error: key needs a name"); return true; }
                    Player.Frame(() => Input.PressKey(arg));
                    _output.WriteLine($"pressed {arg}");
                    return !QuitRequested;
                case "click":
                case "hover":
                case "leave":
                    // The target is resolved before any frame runs. A missing or inactive object
                    // prints an error, and no frame is spent.
                    var target = Find(arg);
                    if (target == null) { _output.WriteLine($"error: no active object at '{arg}'"); return true; }
                    Player.Frame(() =>
                    {
                        // click, hover and leave share this path; they differ only in which
                        // Pointer call runs inside the frame.
                        if (parts[0] == "click") UnityEngine.Pointer.Click(target);
                        else if (parts[0] == "hover") UnityEngine.Pointer.Hover(target);
                        else UnityEngine.Pointer.Leave(target);
                    });
                    _output.WriteLine($"{parts[0]} {arg}");
                    // As with wait and key, this returns false when the frame raised a quit, so
                    // Run stops.
                    return !QuitRequested;
                default:
                    _output.WriteLine($"error: unknown command '{parts[0]}'");
                    return true;
            }
        }

        /// <summary>
        /// The active object at PATH: names from a root, joined by '/'. Where active siblings share a name,
        /// NAME#N picks the N-th of them, as `show` lists them.
        /// </summary>
        public static GameObject Find(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string[] names = path.Split('/');
            // Each segment is matched only among active objects: first the roots, then the
            // children of the previous match. A miss at any depth returns null.
            GameObject found = Pick(Player.Roots().Where(r => r.activeInHierarchy), names[0]);
            for (int i = 1; i < names.Length && found != null; i++)
                found = Pick(found.transform.children().Select(c => c.gameObject).Where(g => g.activeInHierarchy), names[i]);
            return found;
        }

        private static GameObject Pick(IEnumerable<GameObject> candidates, string name)
        {
            int index = 1;
            int hash = name.LastIndexOf('#');
            // hash > 0 keeps a name that starts with '#' literal, and a suffix that is not an
            // integer leaves the whole name to be matched. So "Slot#2" selects the second active
            // "Slot", while "Slot#x" looks for an object named exactly "Slot#x".
            if (hash > 0 && int.TryParse(name.Substring(hash + 1), out int n)) { index = n; name = name.Substring(0, hash); }
            return candidates.Where(g => g.name == name).Skip(index - 1).FirstOrDefault();
        }

        /// <summary>Names as paths use them: NAME, or NAME#N where active siblings share it.</summary>
        private static IEnumerable<(GameObject go, string label)> Label(IEnumerable<GameObject> siblings)
        {
            var list = siblings.Where(g => g.activeInHierarchy).ToList();
            var seen = new Dictionary<string, int>();
            foreach (var go in list)
            {
                // seen counts how often this name has appeared so far, which gives the 1-based N.
                // shared checks the whole list, so the first of two "Choice" siblings is already
                // labeled "Choice#1", while a unique name stays bare. Only active siblings are
                // counted, the same set Pick counts.
                seen[go.name] = seen.TryGetValue(go.name, out int k) ? k + 1 : 1;
                bool shared = list.Count(g => g.name == go.name) > 1;
                yield return (go, shared ? $"{go.name}#{seen[go.name]}" : go.name);
            }
        }

        private void Show(string path)
        {
            if (path.Length == 0)
            {
                var roots = Label(Player.Roots()).ToList();
                if (roots.Count == 0) _output.WriteLine("(no active objects)");
                // With no path, every active root is printed together with its subtree.
                foreach (var (root, label) in roots) Print(root, label, 0);
                return;
            }
            var go = Find(path);
            if (go == null) _output.WriteLine($"error: no active object at '{path}'");
            else Print(go, path.Split('/').Last(), 0);
        }

        private void Print(GameObject go, string label, int depth)
        {
            var details = new List<string>();
            // Newlines inside texts are escaped, so each object stays on one output line.
            foreach (var text in go.GetComponents<TMP_Text>()) if (text.enabled) details.Add($"text \"{text.text.Replace("\n", "\\n")}\"");
            foreach (var text in go.GetComponents<Text>()) if (text.enabled) details.Add($"text \"{text.text.Replace("\n", "\\n")}\"");
            // Buttons are listed even when they cannot be clicked, marked as not interactable. An
            // InteractableButton counts as clickable only when both its Interactable flag and the
            // component itself are enabled.
            foreach (var button in go.GetComponents<Button>()) details.Add(button.IsInteractable() ? "button" : "button, not interactable");
            foreach (var button in go.GetComponents<InteractableButton>()) details.Add(button.Interactable && button.enabled ? "button" : "button, not interactable");
            // Images appear only when enabled and holding a sprite; audio sources appear only when
            // they have a clip.
            foreach (var image in go.GetComponents<Image>()) if (image.enabled && image.sprite != null) details.Add($"image {image.sprite.name}");
            foreach (var slider in go.GetComponents<Slider>()) details.Add(string.Format(CultureInfo.InvariantCulture, "slider {0:0.##}", slider.value));
            foreach (var audio in go.GetComponents<AudioSource>()) if (audio.clip != null) details.Add($"audio {audio.clip.name}, {(audio.isPlaying ? "playing" : "stopped")}");
            foreach (var toggle in go.GetComponents<Toggle>()) details.Add(toggle.isOn ? "toggle on" : "toggle off");
            // Indents two spaces per depth level and appends any details in brackets joined by ";
            // ", for example "  Lever [button]".
            _output.WriteLine(new string(' ', depth * 2) + label + (details.Count > 0 ? " [" + string.Join("; ", details) + "]" : ""));
            // Children are labeled through Label, so nested names carry the same #N suffixes that
            // Find accepts.
            foreach (var (child, childLabel) in Label(go.transform.children().Select(c => c.gameObject)))
                Print(child, childLabel, depth + 1);
        }
    }

    internal static class TransformExtensions
    {
        /// <summary>
        /// Yields a transform's direct children by index, in sibling order, which is the order that
        /// #N numbering counts.
        /// </summary>
        public static IEnumerable<Transform> children(this Transform t)
        {
            for (int i = 0; i < t.childCount; i++) yield return t.GetChild(i);
        }
    }
}
