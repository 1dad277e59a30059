// Stand-in for Mojang's three web services (they can't be reached here): an HTTP server on
// 127.0.0.1 serving a folder of <name>.png skins, at the paths that the engine stand-in's
// STANDIN_WEB_BASE setting sends the fixed addresses to:
//   GET /api.mojang.com/users/profiles/minecraft/<name>          -> {"id","name"} (unknown: 404)
//   GET /sessionserver.mojang.com/session/minecraft/profile/<id> -> the profile with its textures
//   GET /textures.minecraft.net/texture/<hash>                   -> the PNG
// A profile id is computed from the name, a texture hash from the file. An empty <name>.png is an
// account with no custom skin: its profile's textures hold no SKIN.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace SkinServer
{
    public sealed class SkinServer : IDisposable
    {
        private readonly string folder;
        private readonly HttpListener listener = new HttpListener();

        public string BaseAddress { get; }

        public SkinServer(string folder, int port)
        {
            this.folder = folder;
            BaseAddress = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(BaseAddress + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The id is derived from the lowercased name, so spellings differing only in case share
        /// one id; Mojang assigns each account its own id.
        /// </summary>
        public static string ProfileId(string name) =>
            Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes("profile:" + name.ToLowerInvariant()))).ToLowerInvariant();

        public static string TextureHash(byte[] png) => Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant();

        private string[] Skins() => Directory.GetFiles(folder, "*.png");

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                byte[] body = Answer(context.Request.Url.AbsolutePath, out string type);
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.ContentType = type;
                if (body != null) context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }

        private byte[] Answer(string path, out string type)
        {
            type = "application/json";
            string[] parts = path.Trim('/').Split('/');
            string last = Uri.UnescapeDataString(parts[^1]);
            string prefix = string.Join("/", parts[..^1]);
            string file;
            switch (prefix)
            {
                case "api.mojang.com/users/profiles/minecraft":
                    file = Skins().FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), last, StringComparison.OrdinalIgnoreCase));
                    if (file == null) return null;
                    string name = Path.GetFileNameWithoutExtension(file);
                    return Json(new { id = ProfileId(name), name });
                case "sessionserver.mojang.com/session/minecraft/profile":
                    file = Skins().FirstOrDefault(f => ProfileId(Path.GetFileNameWithoutExtension(f)) == last);
                    if (file == null) return null;
                    name = Path.GetFileNameWithoutExtension(file);
                    string textures = JsonConvert.SerializeObject(new
                    {
                        timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        profileId = last,
                        profileName = name,
                        textures = new FileInfo(file).Length == 0 ? new object() : new { SKIN = new { url = "http://textures.minecraft.net/texture/" + TextureHash(File.ReadAllBytes(file)) } },
                    });
                    return Json(new
                    {
                        id = last,
                        name,
                        properties = new[] { new { name = "textures", value = Convert.ToBase64String(Encoding.UTF8.GetBytes(textures)) } },
                    });
                case "textures.minecraft.net/texture":
                    type = "image/png";
                    return Skins().Select(File.ReadAllBytes).FirstOrDefault(png => TextureHash(png) == last);
                default:
                    return null;
            }
        }

        private static byte[] Json(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));

        public void Dispose() => listener.Close();

        public static void Main(string[] args)
        {
            string folder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "skins");
            int port = args.Length > 1 ? int.Parse(args[1]) : 8150;
            using var server = new SkinServer(folder, port);
            Console.WriteLine($"Serving the skins of {folder} at {server.BaseAddress}; set STANDIN_WEB_BASE={server.BaseAddress}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
