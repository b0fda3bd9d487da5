/*
 * Parses text such as "F1+LeftControl" into a KeyboardShortcut. The first part becomes the main
 * key and any later parts become modifiers. On any bad part it returns false and leaves the
 * shortcut empty.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace StoreOrganizer
{
    internal static class ShortcutText
    {
        internal static bool TryParse(string value, out KeyboardShortcut shortcut)
        {
            shortcut = KeyboardShortcut.Empty;
            string[] parts = value.Split('+');
            KeyCode[] keys = new KeyCode[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                // The letter check rejects numeric text that Enum.TryParse would accept, and the
                // IndexOf check refuses a repeat of an earlier part.
                if (part.Length == 0 || !char.IsLetter(part[0]) || !Enum.TryParse(part, true, out keys[i]) ||
                    !Enum.IsDefined(typeof(KeyCode), keys[i]) || keys[i] == KeyCode.None ||
                    Array.IndexOf(keys, keys[i], 0, i) >= 0) return false;
            }
            KeyCode[] modifiers = new KeyCode[keys.Length - 1];
            Array.Copy(keys, 1, modifiers, 0, modifiers.Length);
            shortcut = new KeyboardShortcut(keys[0], modifiers);
            return true;
        }
    }
}
