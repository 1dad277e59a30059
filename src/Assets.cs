/*
 * Loads an asset bundle from an embedded resource once and caches its asset paths. Assets can then
 * be fetched by full path, or by matching a file name against that cache.
 */
using System.IO;
using System.Linq;
using UnityEngine;

namespace Alnolin
{
    class Assets
    {
        private readonly AssetBundle mainAssetBundle = null;

        private readonly string[] allAssetNames = null;

        internal Assets(string name = ".bundle")
        {
            mainAssetBundle = AssetBundle.LoadFromStream(ResourceUtils.Get(name));
            allAssetNames = mainAssetBundle.GetAllAssetNames();
        }

        public T Load<T>(string name) where T : UnityEngine.Object
        {
            if (name == null)
            {
                return default(T);
            }
            return mainAssetBundle.LoadAsset<T>(name);
        }

        public T LoadByName<T>(string name, bool nameOnly = false) where T : UnityEngine.Object
        {
            // The match ignores case and compares the file name with or without its extension,
            // depending on nameOnly. When nothing matches, path is null, and Load turns that into
            // default.
            string path = allAssetNames.FirstOrDefault(x => {
                string comp = nameOnly ? Path.GetFileNameWithoutExtension(x) : Path.GetFileName(x);
                return comp.Equals(name, System.StringComparison.OrdinalIgnoreCase);
            });

            return Load<T>(path);
        }
    }
}
