/*
 * Tests for fetching Minecraft skins and using them in game. Fetch writes the username override
 * entry and runs the loop for a second, after which MCSkinAPI.UsableSkins holds pairs of texture
 * and slim flag, and MCSkinAPI.PlayerSkin holds the player's own skin. Pixel reads the 512-pixel
 * textures in the coordinates of a 64-pixel skin counted from the top. The tests then cover how
 * override names, the Steam name and the launcher file are resolved, how legacy skins are
 * converted, and how skins reach the enemy, ragdolls and other clients. Tests that change config
 * entries or the environment set them back afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Alnolin.HerobrineMod;
using Alnolin.HerobrineMod.Networking;
using Alnolin.HerobrineMod.Skins;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HerobrineMod.Tests;

[Collection("game")]
public class SkinTests
{
    /// <summary>A player changes "Minecraft Username Override"; the fetch runs.</summary>
    private static void Fetch(string usernames)
    {
        // If the entry already holds this value, a trailing space makes the new value differ, so
        // the assignment still counts as a change and a fetch runs.
        if (Plugin.MinecraftUsernameOverride.Value == usernames) usernames += " ";
        Plugin.MinecraftUsernameOverride.Value = usernames;
        PlayerLoop.Run(1f);
    }

    /// <summary>
    /// Skins are scaled 8 times, and Unity's pixel rows start at the bottom, so for example (10,
    /// 20) reads pixel (80, (63 - 20) * 8) = (80, 344).
    /// </summary>
    private static Color32 Pixel(Texture2D skin, int x, int topDownY) => skin.GetPixel(x * 8, (63 - topDownY) * 8);

    [Fact]
    public void OverrideNamesAreFetchedOnceEachAndUnknownNamesSkipped()
    {
        // An empty skin file is an account with no custom skin.
        File.WriteAllBytes(Path.Combine(Game.SkinFolder, "Plain.png"), Array.Empty<byte>());
        // The list holds an empty name, a second spelling of Steve, an unknown name and an account
        // without a custom skin; only Steve and Alex should come out usable.
        try { Fetch("Steve,,steve,Nobody,Plain,Alex"); }
        finally { File.Delete(Path.Combine(Game.SkinFolder, "Plain.png")); }

        Assert.Equal(2, MCSkinAPI.UsableSkins.Count);
        Assert.All(MCSkinAPI.UsableSkins, s => Assert.Equal((512, 512), (s.Key.width, s.Key.height)));
        // The order follows the list, with the classic skin first and the slim one second.
        Assert.Equal(new[] { false, true }, MCSkinAPI.UsableSkins.Select(s => s.Value));
        Color32 steve = Pixel(MCSkinAPI.UsableSkins[0].Key, 10, 20);
        Assert.Equal((40, 80, 128), (steve.r, steve.g, steve.b));
        Assert.True(MCSkinAPI.PlayerSkin.isLoaded && MCSkinAPI.PlayerSkin.isLocal);

        // Fetching the player's skin again wears the new texture, not the destroyed one.
        Fetch("Alex");
        // After a refetch the player skin must point at the new texture in UsableSkins.
        Assert.Same(MCSkinAPI.UsableSkins[0].Key, MCSkinAPI.PlayerSkin.texture);
    }

    [Fact]
    public void TheSteamNameIsTriedWithoutAndWithUnderscoreAndALauncherSkinWins()
    {
        Environment.SetEnvironmentVariable("STEAM_NAME", "Foo Bar!");
        try
        {
            // An empty override makes the fetch fall back to the STEAM_NAME value.
            Fetch("");
            Assert.Equal(200, Pixel(Assert.Single(MCSkinAPI.UsableSkins).Key, 5, 5).r);

            string alex = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Game.SkinFolder, "Alex.png")));
            Directory.CreateDirectory(Path.GetDirectoryName(Game.LauncherFile));
            // The launcher file holds two custom skins; the one expected to win is keyed "new",
            // has the later updated time and carries the Alex image.
            File.WriteAllText(Game.LauncherFile, "{\"customSkins\":{"
                + "\"old\":{\"skinImage\":\"data:image/png;base64,xyz\",\"textureId\":\"00ff\",\"updated\":\"2020-01-01T00:00:00Z\"},"
                + "\"new\":{\"skinImage\":\"data:image/png;base64," + alex + "\",\"textureId\":\"abcd\",\"updated\":\"2024-01-01T00:00:00Z\"}},\"version\":1}");
            // The value " " is used because the entry already holds "" from the first fetch.
            Fetch(" ");
            var (skin, slim) = (Assert.Single(MCSkinAPI.UsableSkins).Key, MCSkinAPI.UsableSkins[0].Value);
            Assert.True(slim);
            Assert.Equal((20, 0), (Pixel(skin, 0, 5).r, (int)Pixel(skin, 0, 5).g));
            Assert.Equal("abcd", MCSkinAPI.PlayerSkin.textureId);
        }
        finally
        {
            Environment.SetEnvironmentVariable("STEAM_NAME", null);
            File.Delete(Game.LauncherFile);
        }
    }

    [Fact]
    public void ALegacySkinGetsTheNewLimbSlotsAndIsScaled()
    {
        Fetch("Notch");
        var (skin, slim) = (Assert.Single(MCSkinAPI.UsableSkins).Key, MCSkinAPI.UsableSkins[0].Value);

        // The legacy skin is scaled to 512 by 512 and treated as not slim.
        Assert.Equal((512, 512), (skin.width, skin.height));
        Assert.False(slim);
        Color32 head = Pixel(skin, 10, 10), leg = Pixel(skin, 20, 48), arm = Pixel(skin, 36, 48);
        Assert.Equal((40, 80, 200), (head.r, head.g, head.b));
        // The leg and arm read from the lower limb slots come out opaque, and the expected values
        // show what the conversion placed there.
        Assert.Equal((28, 128, 200, 255), (leg.r, leg.g, leg.b, leg.a));
        Assert.Equal((188, 128, 200, 255), (arm.r, arm.g, arm.b, arm.a));
        // Both sampled spots stay fully transparent.
        Assert.Equal(0, Pixel(skin, 0, 0).a);
        Assert.Equal(0, Pixel(skin, 0, 40).a);
    }

    [Fact]
    public void HerobrineAppearsInAFetchedSkin()
    {
        Fetch("Steve");
        // A chance of 100 makes the enemy always take a fetched skin, so the check does not depend
        // on chance.
        Plugin.UseMCSkinChance.Value = 100;
        try
        {
            Round round = Round.Host("Experimentation");
            HerobrineAI herobrine = HauntTests.Summon(round);
            Assert.True(Game.RunUntil(() => herobrine.MainRenderer.gameObject.activeSelf, 100f, round));
            Assert.Same(herobrine.SkinMaterial, herobrine.MainRenderer.sharedMaterial);
            Assert.Same(MCSkinAPI.UsableSkins[0].Key, herobrine.SkinMaterial.mainTexture);
        }
        finally
        {
            Plugin.UseMCSkinChance.Value = 25;
        }
    }

    [Fact]
    public void TheRagdollOfAPlayerKilledByHerobrineWearsTheSkinUnlessSwitchedOff()
    {
        Fetch("Alex");
        foreach (bool wear in new[] { true, false })
        {
            Plugin.RagdollSkinTexture.Value = wear;
            Round round = Round.Host("Experimentation");
            // The death animation index is the plugin's ragdoll index, raised to at least 1.
            round.Local.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, Mathf.Max(Plugin.RagdollIndex, 1));
            PlayerLoop.Run(0.1f);
            var body = Object.FindObjectOfType<MinecraftRagdoll>().GetComponent<SkinnedMeshRenderer>();
            // With the option on, the body wears the player's skin and its first blend shape is at
            // 100; with it off, the body has no texture and a weight of 0.
            Assert.Equal(wear ? MCSkinAPI.PlayerSkin.texture : null, body.sharedMaterial.mainTexture);
            Assert.Equal(wear ? 100 : 0, body.GetBlendShapeWeight(0));
        }
        // This restore is outside any finally, so it only runs if both passes succeed.
        Plugin.RagdollSkinTexture.Value = true;
    }

    [Fact]
    public void ThePlayersSkinReachesTheOtherPlayersAndIsDownloadedThere()
    {
        Fetch("Steve");
        Round round = Round.Host("Experimentation");
        var local = round.Local.GetComponent<MinecraftPlayerNetworking>();
        var remote = round.Remote.GetComponent<MinecraftPlayerNetworking>();
        Assert.Same(MCSkinAPI.PlayerSkin, local.skin);

        // The network hands the local player's skin to that player's component on another client.
        Messages.Send(remote, "SyncSkinClientRpc", local.skin.encodedId, local.skin.isSlim);
        PlayerLoop.Run(0.2f);

        Assert.True(remote.skin.isLoaded);
        Assert.False(remote.skin.isLocal);
        Assert.Equal(local.skin.textureId, remote.skin.textureId);
        // The downloaded copy is loaded, not local, and matches the sender's texture id and
        // pixels.
        Assert.Equal(local.skin.texture.GetPixels32(), remote.skin.texture.GetPixels32());

        // The player changes skin; the other client replaces the one it downloaded.
        Fetch("Alex");
        // The second sync must replace the earlier download with the new slim skin.
        Messages.Send(remote, "SyncSkinClientRpc", local.skin.encodedId, local.skin.isSlim);
        PlayerLoop.Run(0.2f);
        Assert.True(remote.skin.isLoaded && remote.skin.isSlim);
        Assert.Equal(local.skin.texture.GetPixels32(), remote.skin.texture.GetPixels32());
    }

    [Fact]
    public void AnExplodedPlayerIsDeadWithTheMinecraftRagdoll()
    {
        Round round = Round.Host("Experimentation");
        int explosions = Landmine.Explosions.Count;
        round.Remote.GetComponent<MinecraftPlayerNetworking>().ExplodePlayer(Vector3.up);
        // Called on the remote player's component, the explosion leaves that player alive.
        Assert.False(round.Remote.isPlayerDead);

        round.Local.GetComponent<MinecraftPlayerNetworking>().ExplodePlayer(new Vector3(0, 12, 20));
        // The two calls together add two explosions to the recorded list.
        Assert.Equal(explosions + 2, Landmine.Explosions.Count);
        Assert.True(round.Local.isPlayerDead);
        Assert.Equal(CauseOfDeath.Blast, round.Local.causeOfDeath);
        var body = Object.FindObjectOfType<MinecraftRagdoll>();
        Assert.Same(round.Local, body.GetComponent<DeadBodyInfo>().playerScript);
        // The ragdoll's starting velocity equals the vector passed to ExplodePlayer.
        Assert.Equal(new Vector3(0, 12, 20), body.GetComponent<Rigidbody>().velocity);
    }
}
