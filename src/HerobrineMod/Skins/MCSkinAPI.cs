using Alnolin.HerobrineMod.Skins.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using System.Collections;

namespace Alnolin.HerobrineMod.Skins
{
    /// <summary>
    /// Handles fetching and converting Minecraft player skins for HerobrineMod.
    /// Supports fetching by username, the launcher's skins or the Steam username. Handles slim and classic skins.
    /// </summary>
    public static class MCSkinAPI
    {
        private const string API_USERS = "https://api.mojang.com/users/profiles/minecraft/";
        private const string API_PROFILE = "https://sessionserver.mojang.com/session/minecraft/profile/";
        public const string API_TEXTURE = "https://textures.minecraft.net/texture/";

        /// <summary>
        /// Matches any character that is not a space, underscore, digit or ASCII letter, so Replace
        /// strips everything else from the Steam name.
        /// </summary>
        private static readonly Regex UsernamePattern = new Regex(@"[^ _0-9A-Za-z]");

        /// <summary>
        /// All usable skins fetched or loaded (texture, isSlim)
        /// </summary>
        public static readonly List<KeyValuePair<Texture2D, bool>> UsableSkins = new List<KeyValuePair<Texture2D, bool>>();

        /// <summary>
        /// The currently selected player skin object (MinecraftSkin)
        /// </summary>
        public static MinecraftSkin PlayerSkin { get; private set; } = new MinecraftSkin();

        /// <summary>
        /// Steam username for fallback skin loading.
        /// </summary>
        private static string SteamUsername => Steamworks.SteamClient.Name;

        /// <summary>
        /// Coroutine to fetch player skins by username(s) or Steam username, and convert them to Minecraft format.
        /// If names is null or empty, fetches the Steam username.
        /// </summary>
        public static IEnumerator FetchSkins(string[] names)
        {
            // Earlier textures are destroyed first, so UsableSkins only ever holds the results of
            // this fetch.
            ClearPlayerSkins();

            bool isSteamUser = false;
            if (names == null || names.Length == 0)
            {
                // With no names and no valid Steam client there is nothing to look up, and the
                // skin list stays empty.
                if (!Steamworks.SteamClient.IsValid) yield break;
                isSteamUser = true;
                string safeSteamName = UsernamePattern.Replace(SteamUsername, string.Empty).Trim();
                // Two candidate usernames are tried: "Foo Bar" becomes "FooBar" and then
                // "Foo_Bar".
                names = new string[] { safeSteamName.Replace(" ", string.Empty), safeSteamName.Replace(" ", "_") };
            }

            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i].Trim();
                name.ToLowerInvariant();

                // For the Steam fallback, a launcher skin takes priority over any web lookup, and
                // finding one ends the coroutine.
                if (isSteamUser && LauncherSkins.TryGet(out var launcherSkins))
                {
                    var recentSkin = launcherSkins.GetMostRecent();
                    if (recentSkin != null)
                    {
                        byte[] rawSkin = recentSkin.GetSkinBytes();
                        if (rawSkin != null && rawSkin.Length > 0)
                        {
                            // The 2x2 size is only a placeholder, because LoadImage resizes the
                            // texture to the image's size.
                            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
                            tex.LoadImage(rawSkin);
                            var (skin, isSlim) = ConvertSkin(tex);
                            AddPlayerSkin(skin, isSlim, recentSkin.textureId);
                            yield break;
                        }
                    }
                }

                string data;
                using (var request = UnityWebRequest.Get(API_USERS + name))
                {
                    yield return request.SendWebRequest();
                    // A failed request skips to the next candidate name instead of ending the
                    // whole fetch.
                    if (!IsReqOk(request)) continue;
                    data = request.downloadHandler.text;
                }

                var user = TryDeserialize<USER>(data);
                if (user == null) continue;

                using (var request = UnityWebRequest.Get(API_PROFILE + user.id))
                {
                    yield return request.SendWebRequest();
                    if (!IsReqOk(request)) continue;
                    data = request.downloadHandler.text;
                }

                var profile = TryDeserialize<PROFILE>(data);
                if (profile == null || profile.properties == null || profile.properties.Length == 0) continue;
                TEXTURE info;
                try
                {
                    // The first property value is Base64-encoded JSON that holds the texture URLs.
                    // Bad Base64, bad JSON or no custom skin skips this name.
                    info = JsonConvert.DeserializeObject<TEXTURE>(Encoding.UTF8.GetString(Convert.FromBase64String(profile.properties[0].value)));
                    if (info?.textures?.SKIN == null) continue;
                }
                catch { continue; }

                // Forces the skin download over HTTPS.
                string skinUrl = info.textures.SKIN.url.Replace("http:", "https:");
                using (var request = UnityWebRequestTexture.GetTexture(skinUrl))
                {
                    yield return request.SendWebRequest();
                    if (IsReqOk(request))
                    {
                        try
                        {
                            Texture2D originalTexture = DownloadHandlerTexture.GetContent(request);

                            var (skinTexture, isSlim) = ConvertSkin(originalTexture);

                            // Keeps only the last path segment, so ".../texture/abc" gives "abc".
                            string textureId = skinUrl.Substring(skinUrl.LastIndexOf('/')).Trim('/');
                            AddPlayerSkin(skinTexture, isSlim, textureId);

                            // The Steam fallback stops after its first success, while explicit
                            // names are all fetched.
                            if (isSteamUser) yield break;
                        }
                        catch (Exception e)
                        {
                            Log.Error("Exception ocurred while converting skin for: " + name);
                            Debug.LogException(e);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears all fetched/usable skins and resets the player skin.
        /// </summary>
        private static void ClearPlayerSkins()
        {
            if (UsableSkins.Count > 0)
            {
                foreach (var skinData in UsableSkins)
                {
                    if (skinData.Key) UnityEngine.Object.Destroy(skinData.Key);
                }
                UsableSkins.Clear();
            }
            // A PlayerSkin with isLocal set keeps its texture reference here, because that texture
            // belonged to UsableSkins and was destroyed above; clearing its id and isLoaded makes
            // the next skin replace it.
            PlayerSkin.Destroy();
            PlayerSkin.SetTextureID(null, false);
        }

        /// <summary>
        /// Adds a converted skin to the usable skins and sets it as the current player skin.
        /// </summary>
        private static void AddPlayerSkin(Texture2D original, bool isSlim, string textureId)
        {
            UsableSkins.Add(new KeyValuePair<Texture2D, bool>(original, isSlim));

            // If the textureId is unchanged, the current PlayerSkin is kept, but the texture is
            // still listed as usable.
            if (PlayerSkin.textureId != textureId)
            {
                // SetTextureID clears isLoaded, so isLoaded is set again after the texture is
                // assigned.
                PlayerSkin.SetTextureID(textureId, isSlim);
                PlayerSkin.texture = original;
                PlayerSkin.isLoaded = true;
                PlayerSkin.isLocal = true;
            }
        }

        /// <summary>
        /// Returns true if the UnityWebRequest was successful and HTTP 200.
        /// </summary>
        private static bool IsReqOk(UnityWebRequest request) => request.result == UnityWebRequest.Result.Success && request.responseCode == 200;

        /// <summary>
        /// Attempts to deserialize a JSON string to the given type, returns null on failure.
        /// </summary>
        public static T TryDeserialize<T>(string data) where T : class
        {
            try { return JsonConvert.DeserializeObject<T>(data); }
            catch { return null; }
        }

        /// <summary>
        /// Converts a legacy 64x32 Minecraft skin texture to the 64x64 layout if needed and scales it up eightfold.
        /// Returns the converted texture and whether it's slim.
        /// </summary>
        public static (Texture2D, bool) ConvertSkin(Texture2D original)
        {
            original.filterMode = FilterMode.Point;
            // A height of 32 marks the legacy 64x32 layout. Only those skins go through the
            // conversion below.
            bool isLegacy = original.height == 32;
            // A transparent pixel at (50,45) marks a slim skin. Legacy-layout skins are always
            // treated as classic.
            bool isSlim = !isLegacy && original.GetPixel(50, 45).a < 0.5f;

            if (isLegacy)
            {
                Log.Info("Attempting to convert skin texture from '64x32' to '64x64'");
                Texture2D skin = new Texture2D(64, 64, original.format, false) { filterMode = FilterMode.Point };
                Color32[] colors32 = skin.GetPixels32();
                Color32[] originalPixels = original.GetPixels32();
                Color32 emptyPixel = Color.clear;

                for (int i = 0; i < colors32.Length; i++)
                    colors32[i] = i < originalPixels.Length ? emptyPixel : originalPixels[i % originalPixels.Length];
                skin.SetPixels32(colors32);

                // Clear and Copy take y from the top of the image, as skin layouts are drawn, and
                // flip it to Unity's bottom-up rows.
                skin.Clear(0, 0, 8, 8);
                skin.Clear(24, 0, 40, 8);
                skin.Clear(32, 8, 32, 8);
                skin.Clear(0, 16, 4, 4);
                skin.Clear(12, 16, 8, 4);
                skin.Clear(36, 16, 8, 4);
                skin.Clear(52, 16, 12, 4);
                skin.Clear(56, 20, 8, 12);

                // Mirrors the legacy leg and arm regions into the extra limb slots of the 64x64
                // layout.
                skin.Copy(4, 4, 4, 16, 20, 48);
                skin.Copy(4, 4, 8, 16, 24, 48);
                skin.Copy(4, 12, 8, 20, 16, 52);
                skin.Copy(4, 12, 4, 20, 20, 52);
                skin.Copy(4, 12, 0, 20, 24, 52);
                skin.Copy(4, 12, 12, 20, 28, 52);
                skin.Copy(4, 4, 44, 16, 36, 48);
                skin.Copy(4, 4, 48, 16, 40, 48);
                skin.Copy(4, 12, 48, 20, 32, 52);
                skin.Copy(4, 12, 44, 20, 36, 52);
                skin.Copy(4, 12, 40, 20, 40, 52);
                skin.Copy(4, 12, 52, 20, 44, 52);
                skin.Apply();

                // The legacy texture is replaced by the converted one, so it is destroyed here.
                UnityEngine.Object.Destroy(original);
                original = skin;
            }
            // Scaling uses point sampling at eight times the size, so a 64x64 skin becomes
            // 512x512.
            var result = ResizeTexture(original, original.width * 8, original.height * 8);
            // The input texture is always destroyed, so callers must not use it after this call.
            UnityEngine.Object.Destroy(original);
            return (result, isSlim);
        }

        /// <summary>
        /// Resizes a Texture2D to the specified width and height.
        /// </summary>
        private static Texture2D ResizeTexture(Texture2D source, int newWidth, int newHeight)
        {
            Texture2D result = new Texture2D(newWidth, newHeight, source.format, false) { filterMode = FilterMode.Point };
            float scaledWidth = result.width;
            float scaledHeight = result.height;

            for (int y = 0; y < result.height; ++y)
            {
                for (int x = 0; x < result.width; ++x)
                {
                    // This is nearest-neighbour sampling: from 512 down to 64, x=15 maps to u=1.
                    int u = Mathf.FloorToInt((x / scaledWidth) * source.width);
                    int v = Mathf.FloorToInt((y / scaledHeight) * source.height);
                    result.SetPixel(x, y, source.GetPixel(u, v));
                }
            }

            result.Apply();
            return result;
        }
    }

    internal static class MCSkinAPIExtensions
    {
        internal static void Copy(this Texture2D skin, int sizeX, int sizeY, int coorX, int coorY, int destX, int destY)
        {
            // Converts a top-origin y to Unity's bottom origin. On a 64-high texture, coorY 16
            // with sizeY 4 becomes 44.
            coorY = skin.height - (coorY + sizeY);
            destY = skin.height - (destY + sizeY);

            Color[] collect = skin.GetPixels(coorX, coorY, sizeX, sizeY);

            // Reverses each row horizontally, so the copied block lands mirrored.
            for (int i = 0; i < sizeY; i++)
            {
                for (int j = 0; j < sizeX / 2; j++)
                {
                    int idx1 = j + i * sizeX;
                    int idx2 = (sizeX - 1 - j) + i * sizeX;
                    var temp = collect[idx1];
                    collect[idx1] = collect[idx2];
                    collect[idx2] = temp;
                }
            }

            skin.SetPixels(destX, destY, sizeX, sizeY, collect);
        }

        internal static void Clear(this Texture2D skin, int x, int y, int sizeX, int sizeY)
        {
            // Same top-to-bottom flip as in Copy. The whole rectangle is set to transparent.
            y = skin.height - (y + sizeY);
            Color32[] blank = new Color32[sizeX * sizeY];
            for (int i = 0; i < blank.Length; i++)
                blank[i] = Color.clear;
            skin.SetPixels32(x, y, sizeX, sizeY, blank);
        }
    }
}
