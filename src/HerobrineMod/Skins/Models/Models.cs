using UnityEngine;

namespace Alnolin.HerobrineMod.Skins.Models
{
    /// <summary>
    /// Minecraft user model for profile lookup.
    /// </summary>
    [System.Serializable]
    public class USER
    {
        /// <summary>
        /// Username of the account.
        /// </summary>
        public string name;

        /// <summary>
        /// UUID of the account.
        /// </summary>
        public string id;
    }

    /// <summary>
    /// Minecraft session profile model.
    /// </summary>
    [System.Serializable]
    public class PROFILE : USER
    {
        /// <summary>
        /// Profile properties (textures, etc.).
        /// </summary>
        public PROPERTY[] properties;
    }

    /// <summary>
    /// Minecraft profile property (usually textures).
    /// </summary>
    [System.Serializable]
    public class PROPERTY
    {
        /// <summary>
        /// Property name (usually "textures").
        /// </summary>
        public string name;

        /// <summary>
        /// Base64 encoded property value.
        /// </summary>
        public string value;
    }

    /// <summary>
    /// Minecraft skin texture model.
    /// </summary>
    [System.Serializable]
    public class SKIN
    {
        /// <summary>
        /// URL to the skin PNG.
        /// </summary>
        public string url;
    }

    /// <summary>
    /// Minecraft texture info model.
    /// </summary>
    [System.Serializable]
    public class TEXTURE
    {
        /// <summary>
        /// Timestamp (milliseconds since epoch).
        /// </summary>
        public long timestamp;

        /// <summary>
        /// Profile UUID.
        /// </summary>
        public string profileId;

        /// <summary>
        /// Profile name.
        /// </summary>
        public string profileName;

        /// <summary>
        /// Texture URLs.
        /// </summary>
        public TEXTURES textures;
    }

    /// <summary>
    /// Minecraft texture container model.
    /// </summary>
    [System.Serializable]
    public class TEXTURES
    {
        /// <summary>
        /// Skin texture info.
        /// </summary>
        public SKIN SKIN;
    }
}
