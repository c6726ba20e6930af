using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Flinch.Core;
using Flinch.Mod;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Flinch.Tests.Scenarios;

/// The plugin as examples/Host loads it: the stand-in level, the chainloader's part and the data beside
/// Flinch.Mod.dll. The plugin loads once per test process; each test starts a fresh level.
static class Stage
{
    static readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "flinch-tests-" + Environment.ProcessId);

    public static string ConfigPath => Path.Combine(ConfigDirectory, "flinch.nelyudim.cfg");

    /// A new level after that many completed levels, the player at the origin facing +z. Natural spawn
    /// is off unless asked for, so that only a test's own summon places Flinch.
    public static void Level(int levelsCompleted = 0, bool naturalSpawn = false)
    {
        StandIn.Reset();
        StandInLevel.Build();
        if (!Plugin.Instance)
        {
            Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "Flinch.Mod.dll"), ConfigDirectory);
            StandIn.Run(1);
        }
        SemiFunc.Multiplayer = false;
        Photon.Pun.PhotonNetwork.IsMasterClient = true;
        Plugin.NaturalSpawn.Value = naturalSpawn;
        StandInLevel.Generate(levelsCompleted);
    }

    /// Presses the key once and runs the next frames.
    public static void Press(KeyCode key, float seconds = .1f)
    {
        Input.Press(key);
        StandIn.Run(seconds);
    }

    /// The test summon (U), with the player looking at the spot so the monster starts frozen.
    public static FlinchActor Summon()
    {
        StandIn.Run(1.1f);
        Press(KeyCode.U);
        Assert.True(FlinchActor.Live, string.Join("; ", SemiFunc.Notices));
        StandInLevel.Face(FlinchActor.Live.PhysicsRoot.position + Vector3.up);
        return FlinchActor.Live;
    }

    /// The test summon (U), the player then walking off to a far corner at once and looking away, so
    /// that Flinch never meets them.
    public static FlinchActor SummonUnseen()
    {
        StandIn.Run(1.1f);
        Press(KeyCode.U);
        FlinchActor actor = FlinchActor.Live;
        Vector3 start = actor.PhysicsRoot.position;
        StandInLevel.Player.transform.position = new Vector3(start.x > 0 ? -22 : 22, 0, start.z > 0 ? -22 : 22);
        StandInLevel.FaceAway(start);
        return actor;
    }

    public static State StateOf(FlinchActor actor) => actor.GetComponent<FlinchMotion>().State;

    /// Runs until the condition holds or the time is up; answers whether it held.
    public static bool RunUntil(Func<bool> condition, float seconds)
    {
        double end = Time.time + seconds;
        while (!condition() && Time.time < end) StandIn.Frame();
        return condition();
    }

    /// Runs examples/Host, built beside this project, from a copy of its folder that the test may edit
    /// first; answers what it printed.
    public static string RunHost(string folder, params string[] words)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(folder, "Host.dll"));
        foreach (string word in words) start.ArgumentList.Add(word);
        using Process host = Process.Start(start);
        string output = host.StandardOutput.ReadToEndAsync() is var read && host.WaitForExit(120_000) ? read.Result : "";
        return output + host.StandardError.ReadToEnd();
    }

    /// A fresh copy of examples/Host's output folder.
    public static string HostCopy()
    {
        string build = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Flinch.Tests"), Path.Combine("examples", "Host"));
        string copy = Path.Combine(Path.GetTempPath(), "flinch-host-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(build, "*", SearchOption.AllDirectories).Where(f => !f.Contains(Path.DirectorySeparatorChar + "config" + Path.DirectorySeparatorChar)))
        {
            string target = Path.Combine(copy, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return copy;
    }
}
