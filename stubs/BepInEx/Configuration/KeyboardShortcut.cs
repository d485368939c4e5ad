// Stand-in for BepInEx's KeyboardShortcut: a main key plus modifier keys, read through UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            allKeys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyCode MainKey { get { return allKeys == null || allKeys.Length == 0 ? KeyCode.None : allKeys[0]; } }

        public IEnumerable<KeyCode> Modifiers { get { return allKeys == null ? Enumerable.Empty<KeyCode>() : allKeys.Skip(1); } }

        // True in the frame the main key goes down while every modifier is held.
        public bool IsDown()
        {
            KeyCode main = MainKey;
            // BepInEx also makes this false while a key outside the shortcut is held, so a
            // shortcut of F alone does not fire with Shift down; this stub ignores such keys.
            return main != KeyCode.None && Input.GetKeyDown(main) && Modifiers.All(k => Input.GetKey(k));
        }

        // Written as "Main + Modifier + ...", as in the config file.
        public override string ToString()
        {
            if (MainKey == KeyCode.None) return "None";
            return string.Join(" + ", allKeys.Select(k => k.ToString()));
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Empty;
            // An unknown key name throws here; BepInEx logs an error and returns Empty instead.
            KeyCode[] keys = text.Split(new[] { '+', ' ', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            if (keys.Length == 0) return Empty;
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override bool Equals(object obj)
        {
            return obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        }

        public override int GetHashCode()
        {
            return MainKey == KeyCode.None ? 0 : allKeys.Aggregate(17, (h, k) => h * 31 + (int)k);
        }
    }
}
