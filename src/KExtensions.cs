/*
 * Returns the entrance point on the far side of an entrance teleport, or null when the teleport or
 * its linked exit is missing.
 */
using UnityEngine;

namespace Alnolin
{
    internal static class KExtensions
    {
        internal static Transform GetExitPoint(this EntranceTeleport entranceTeleport)
        {
            if (!entranceTeleport || !entranceTeleport.exitScript)
            {
                return null;
            }
            return entranceTeleport.exitScript.entrancePoint;
        }
    }
}
