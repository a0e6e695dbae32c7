using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace ItemPull;

internal sealed partial class DepositInput
{
    // With down, the main key went down this frame; without, the caller has matched it to the click it handles. Each modifier is held.
    // A shortcut of None is never pressed.
    private static bool ShortcutPressed(KeyboardShortcut shortcut, bool down)
    {
        // Modifiers are read with GetKey, so keys held beyond the listed modifiers do not stop the
        // shortcut.
        return shortcut.MainKey != KeyCode.None && (!down || ZInput.GetKeyDown(shortcut.MainKey)) && shortcut.Modifiers.All(key => ZInput.GetKey(key));
    }
}
