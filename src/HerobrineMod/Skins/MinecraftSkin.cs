using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Alnolin.HerobrineMod.Skins
{
    /// <summary>
    /// Represents a Minecraft player skin, including texture, slim flag, and ID management.
    /// </summary>
    public class MinecraftSkin
    {
        /// <summary>
        /// The loaded skin texture.
        /// </summary>
        public Texture2D texture;

        /// <summary>
        /// True if this is a slim skin (Alex model).
        /// </summary>
        public bool isSlim;

        /// <summary>
        /// True once the skin texture is ready.
        /// </summary>
        public bool isLoaded;

        /// <summary>
        /// True if the texture belongs to the local skin list and is not destroyed by this object.
        /// </summary>
        public bool isLocal;
        public string textureId { get; private set; }
        public string encodedId { get; private set; }
        /// <summary>
        /// With decode true, the input is in Base64 form. Afterwards textureId holds the hex form
        /// and encodedId the Base64 form, and any change clears isLoaded.
        /// </summary>
        public void SetTextureID(string textureId, bool isSlim, bool decode = false)
        {
            if (string.IsNullOrEmpty(textureId)) { this.textureId = null; encodedId = null; }
            else if (decode) { this.textureId = DecodeTextureID(textureId); encodedId = textureId; }
            else { this.textureId = textureId; encodedId = EncodeTextureID(textureId); }
            isLoaded = false;
            this.isSlim = isSlim;
        }

        /// <summary>
        /// Destroys the skin texture and resets state, unless the texture is missing or local.
        /// </summary>
        public void Destroy()
        {
            // A local texture is owned by UsableSkins, so in that case nothing is reset here, not
            // even textureId.
            if (texture && !isLocal)
            {
                UnityEngine.Object.Destroy(texture);
                texture = null; textureId = null; encodedId = null; isLoaded = false;
            }
        }

        /// <summary>
        /// Coroutine to download the skin texture from Minecraft's API using the current textureId.
        /// Sets texture and isSlim when finished.
        /// </summary>
        public IEnumerator Download()
        {
            // The URL is taken first, because Destroy clears textureId.
            string url = MCSkinAPI.API_TEXTURE + textureId;
            Destroy();

            using (UnityWebRequest www = UnityWebRequestTexture.GetTexture(url))
            {
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success && www.responseCode == 200)
                {
                    try
                    {
                        Texture2D originalTexture = DownloadHandlerTexture.GetContent(www);

                        // ConvertSkin destroys the downloaded texture and returns a new one.
                        var (skinTexture, isSlim) = MCSkinAPI.ConvertSkin(originalTexture);

                        texture = skinTexture;
                        this.isSlim = isSlim;
                        isLoaded = true;

                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Encodes a hexadecimal texture ID as a Base64 string.
        /// </summary>
        public static string EncodeTextureID(string textureID)
        {
            // Each byte comes from two hex digits, and an odd trailing digit is dropped.
            // Convert.ToByte throws on a non-hex pair.
            byte[] bytes = new byte[textureID.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(textureID.Substring(i * 2, 2), 16);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Decodes a Base64 texture ID to its lowercase hexadecimal form.
        /// </summary>
        public static string DecodeTextureID(string textureID)
        {
            // Bytes 0A 1B give "0A-1B", which becomes "0a1b".
            return BitConverter.ToString(Convert.FromBase64String(textureID)).Replace("-", string.Empty).ToLowerInvariant();
        }
    }
}
