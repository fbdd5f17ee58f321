using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>What a scene or prefab file holds, made in code: objects, components and their serialized fields.</summary>
    internal static class SceneKit
    {
        public static GameObject Obj(string name, Transform parent = null, params Type[] components)
        {
            var go = new GameObject(name, components);
            if (parent != null) go.transform.SetParent(parent, false);
            return go;
        }

        public static GameObject UiObj(string name, Transform parent, params Type[] components)
        {
            var types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            return Obj(name, parent, types);
        }

        public static T Add<T>(GameObject go) where T : Component => go.AddComponent<T>();

        /// <summary>Sets a serialized field, as the scene file does.</summary>
        public static T Set<T>(this T target, string field, object value) => Serialized.Set(target, field, value);

        public static TMP_Text Text(Transform parent, string name, string text = "")
        {
            var label = UiObj(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        public static Button Button(Transform parent, string name, string label)
        {
            var go = UiObj(name, parent, typeof(Image));
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            Text(go.transform, "Label", label);
            return button;
        }

        public static T Asset<T>(string name) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        /// <summary>An instance of a [Serializable] class nested in OWNER (private ones included), as a scene file holds it.</summary>
        public static object Nested(Type owner, string name) =>
            Activator.CreateInstance(owner.GetNestedType(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public), true);

        /// <summary>Blank art placeholder with a name.</summary>
        public static Sprite Art(string name) => Sprite.Blank(name);
    }
}
