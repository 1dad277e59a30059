/*
 * Attribute that stores a command name and a hostOnly flag, which is false unless the constructor
 * is given true.
 */
using System;
using GameNetcodeStuff;
using UnityEngine;

namespace Alnolin.HerobrineMod.Networking
{
    public class DevCommandAttribute : Attribute
    {
        public string name;
        public bool hostOnly;

        public DevCommandAttribute(string name, bool hostOnly = false)
        {
            this.name = name;
            this.hostOnly = hostOnly;
        }
    }
}
