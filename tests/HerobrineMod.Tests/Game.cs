using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HerobrineMod.Tests;

/// <summary>
/// The game as a player starts it: the skin server on this machine, the plug-ins loaded by the
/// Chainloader from the test's folder (LethalConfig among them), the main menu's network manager.
/// </summary>
public sealed class Game
{
    public static readonly string SkinFolder = Path.Combine(AppContext.BaseDirectory, "skins");
    public static readonly string LauncherFile;
    private static readonly SkinServer.SkinServer server;

    static Game()
    {
        string home = Directory.CreateTempSubdirectory("herobrine-tests").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("STEAM_NAME", null);
        LauncherFile = Path.Combine(home, ".minecraft", "launcher_custom_skins.json");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = new SkinServer.SkinServer(SkinFolder, port);
        Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", server.BaseAddress);
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        UnityEngine.Random.InitState(7);
        Round.StartGame(AppContext.BaseDirectory);
    }

    /// <summary>Runs frames until the condition holds, at most the given game time.</summary>
    public static bool RunUntil(Func<bool> condition, float seconds = 30f, Round round = null)
    {
        for (float t = 0; t < seconds; t += 0.02f)
        {
            if (condition()) return true;
            if (round != null) round.Run(0.02f);
            else PlayerLoop.Step();
        }
        return condition();
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<Game> { }
