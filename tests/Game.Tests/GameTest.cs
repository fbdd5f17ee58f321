/*
 * Base of the game tests: a GameHost is built with Output as its writer, and every debug message
 * is gathered in Log until Dispose unsubscribes and resets Player. Helpers send text commands to
 * the host one by one, find scene objects and build the path the host resolves for a click.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Game.Tests
{
    /// <summary>Starts the game through the host and acts through its typed commands.</summary>
    public abstract class GameTest : IDisposable
    {
        /// <summary>
        /// Output and Log grow through the whole test and are never cleared, so a Contains check
        /// can match earlier text.
        /// </summary>
        protected readonly StringWriter Output = new StringWriter();
        protected readonly List<string> Log = new List<string>();
        protected readonly GameHost Host;

        protected GameTest()
        {
            Host = new GameHost(Output);
            Debug.Logged += OnLogged;
        }

        private void OnLogged(LogType type, string message) => Log.Add(message);

        public void Dispose()
        {
            Debug.Logged -= OnLogged;
            Player.Reset();
        }

        protected void Start(string scene) => Host.Start(scene);

        protected void Do(params string[] commands)
        {
            foreach (string command in commands) Host.Execute(command);
        }

        protected void Click(Component target) => Do("click " + PathOf(target.gameObject));

        /// <summary>
        /// Inactive objects are included; with several of a type, any one may be returned.
        /// </summary>
        protected static T Find<T>() where T : Object => Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);

        protected static GameObject At(string path) => GameHost.Find(path);

        /// <summary>The path `show` gives the object: names from the root, NAME#N where active siblings share a name.</summary>
        protected static string PathOf(GameObject go)
        {
            // Walks from the object up to the root, prepending each name; only active siblings of
            // the same name count, numbered from 1, so a second active Card(Clone) under a slot
            // becomes Card(Clone)#2.
            var parts = new List<string>();
            for (Transform t = go.transform; t != null; t = t.parent)
            {
                IEnumerable<GameObject> siblings = t.parent == null
                    ? Player.Roots()
                    : Enumerable.Range(0, t.parent.childCount).Select(i => t.parent.GetChild(i).gameObject);
                var same = siblings.Where(g => g.activeInHierarchy && g.name == t.name).ToList();
                parts.Insert(0, same.Count > 1 ? $"{t.name}#{same.IndexOf(t.gameObject) + 1}" : t.name);
            }
            return string.Join("/", parts);
        }
    }
}
