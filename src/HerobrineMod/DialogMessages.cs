/*
 * Holds a list of dialog lines as a Unity asset and returns one at random, replacing the {T}
 * placeholder with the caller's tag when one is given.
 */
using System;
using Alnolin.HerobrineMod.Networking;
using UnityEngine;

namespace Alnolin.HerobrineMod;

[CreateAssetMenu(menuName = "ScriptableObjects/Alnolin/Herobrine/Dialog Messages")]
public class DialogMessages : ScriptableObject
{
    private const string TAG_REPLACEMENT = "{T}";

    public string[] Lines;

    public string GetRandom(string tag = null)
    {
        // Lines must hold at least one entry: the int overload of Random.Range excludes its upper
        // bound, so with 3 lines the index is 0, 1 or 2.
        var line = Lines[UnityEngine.Random.Range(0, Lines.Length)];
        if (!string.IsNullOrEmpty(tag))
        {
            if (line.Contains(TAG_REPLACEMENT, StringComparison.OrdinalIgnoreCase))
                line = line.Replace(TAG_REPLACEMENT, tag, StringComparison.OrdinalIgnoreCase);
        }
        return line;
    }
}
