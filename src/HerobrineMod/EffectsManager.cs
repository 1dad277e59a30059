/*
 * This asset holds the effect prefabs; Instance returns the copy the plugin loads from its asset
 * bundle at startup.
 */
using UnityEngine;

namespace Alnolin.HerobrineMod;

[CreateAssetMenu(menuName = "ScriptableObjects/Alnolin/Herobrine/Effects Manager")]
public class EffectsManager : ScriptableObject
{
    public GameObject[] Prefabs;

    public static EffectsManager Instance => Plugin.EffectPrefabs;
}
