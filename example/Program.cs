// The host's part: sets the game's state, loads the plug-in into a game object as the loader does, and runs frames.
// Usage: example <seconds> <menu|ship|moon>, with speech (16 kHz, 16-bit mono) on standard input.
using System;
using System.Threading;
using UnityEngine;

if (args[1] != "menu") StartOfRound.Instance = new StartOfRound { shipHasLanded = args[1] == "moon" };
var host = new GameObject();
host.AddComponent<TalteTec.Plugin>();
for (var end = DateTime.UtcNow.AddSeconds(double.Parse(args[0])); DateTime.UtcNow < end; Thread.Sleep(16))
    host.Step();
UnityEngine.Object.Destroy(host);
