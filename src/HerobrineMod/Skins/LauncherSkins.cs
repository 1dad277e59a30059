/*
 * Reads the launcher's custom skins JSON from the user's roaming application data folder. It picks
 * the most recently updated skin that has a texture id, and SkinData turns that skin's embedded
 * PNG data URI into raw bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Alnolin.HerobrineMod.Skins;

public class LauncherSkins
{
    public Dictionary<string, SkinData> customSkins { get; set; }

    public int version { get; set; }

    public SkinData GetMostRecent()
    {
        if (customSkins == null || customSkins.Count == 0)
            return null;

        // Sorted newest first by updated. Skins with an empty textureId are skipped, so null is
        // returned only if no skin has one.
        var skins = customSkins.Values.OrderByDescending(x => x.updated);
        foreach (var skin in skins)
        {
            if (string.IsNullOrEmpty(skin.textureId))
                continue;

            return skin;
        }
        return null;
    }
    /// <summary>
    /// A missing file, or any read or parse exception, returns false and sets skins to null.
    /// </summary>
    public static bool TryGet(out LauncherSkins skins)
    {
        try
        {
            if (!File.Exists(DataLocation))
            {
                skins = null;
                return false;
            }

            skins = JsonConvert.DeserializeObject<LauncherSkins>(File.ReadAllText(DataLocation));
            return true;
        }
        catch (Exception)
        {
            skins = null;
            return false;
        }
    }
    private static readonly string DataLocation = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ".minecraft", "launcher_custom_skins.json");

    public class SkinData
    {
        public DateTime created { get; set; }

        public string id { get; set; }

        public string modelImage { get; set; }

        public string name { get; set; }

        public string skinImage { get; set; }

        public bool slim { get; set; }

        public string textureId { get; set; }

        public DateTime updated { get; set; }

        private const string base64Start = "data:image/png;base64,";

        public byte[] GetSkinBytes()
        {
            // Returns null when the data-URI prefix is absent. The text after the prefix's length
            // is then trimmed and decoded as base64.
            if (skinImage.IndexOf(base64Start) == -1)
                return null;

            var base64 = skinImage.Substring(base64Start.Length).Trim();

            if (base64.Length < 1)
                return null;

            // Malformed base64 returns null instead of throwing.
            try
            {
                return Convert.FromBase64String(base64);
            }
            catch (Exception)
            {
                return null;
            }

        }



    }


}
