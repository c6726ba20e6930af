// The start: plays BepInEx's and the game's part in the stand-in level, no more. It builds the level,
// loads Flinch.Mod.dll as the chainloader would (its .cfg under config/ beside the host), runs the
// frame loop and acts out the words on its command line one second apart: a key name (U, T) is
// pressed by the host player, "look" turns the player toward the monster and "away" turns them from it.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

StandIn.Reset();
StandInLevel.Build();
string folder = AppContext.BaseDirectory;
Chainloader.Load(Path.Combine(folder, "Flinch.Mod.dll"), Path.Combine(folder, "config"));
StandIn.Run(1);
StandInLevel.Generate(0);
foreach (string word in args)
{
    Transform monster = Monster()?.PhysicsRoot;
    if (word.Equals("look", StringComparison.OrdinalIgnoreCase)) { if (monster) StandInLevel.Face(monster.position); }
    else if (word.Equals("away", StringComparison.OrdinalIgnoreCase)) { if (monster) StandInLevel.FaceAway(monster.position); }
    else Input.Press(Enum.Parse<KeyCode>(word, true));
    Console.WriteLine($"> {word}");
    Second();
}
for (int i = 0; i < 3; i++) Second();

static void Second()
{
    StandIn.Run(1);
    Flinch.Mod.FlinchActor monster = Monster();
    string state = monster ? $"{monster.GetComponent<Flinch.Mod.FlinchMotion>().State} at {Place(monster.PhysicsRoot.position)}" : "none";
    Console.WriteLine($"t={Time.time:F0}s monster: {state}; player health {StandInLevel.Player.playerHealth.health}");
}

static Flinch.Mod.FlinchActor Monster() => Flinch.Mod.FlinchActor.Live;

static string Place(Vector3 p) => $"({p.x:F1}, {p.y:F1}, {p.z:F1})";
