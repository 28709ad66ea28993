/*
 * Immutable set of seven Unity Input System keys, one per spectator action, set only through the
 * constructor and read field by field.
 */
using UnityEngine.InputSystem;

namespace RenraDex.Watch;

/// <summary>
/// 快捷键映射表。
/// </summary>
internal readonly struct KeyMap
{
    internal readonly Key Track;
    internal readonly Key FirstPerson;
    internal readonly Key Film;
    internal readonly Key Native;
    internal readonly Key PrevStyle;
    internal readonly Key NextStyle;
    internal readonly Key ToggleCards;

    /// <summary>
    /// Arguments map by position to fields of the same order, so swapping two arguments of the same
    /// type silently swaps their actions.
    /// </summary>
    internal KeyMap(Key track, Key firstPerson, Key film, Key native, Key prevStyle, Key nextStyle, Key toggleCards)
    {
        Track = track;
        FirstPerson = firstPerson;
        Film = film;
        Native = native;
        PrevStyle = prevStyle;
        NextStyle = nextStyle;
        ToggleCards = toggleCards;
    }
}
