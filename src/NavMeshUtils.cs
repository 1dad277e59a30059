/*
 * Declares a static navigation helper that takes an index and a path.
 */
using UnityEngine;
using UnityEngine.AI;

namespace Alnolin
{
    internal static class NavMeshUtils
    {
        private const string ColorProperty = "_Color";

        public static void Update(int index, NavMeshPath navMeshPath)
        {
        }
    }
}
