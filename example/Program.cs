using System;
using System.IO;
using UnityEngine;
using WardCores.Example;

// Starts the plugin as BepInEx would, builds a small world with one ward, runs a few seconds of frames and
// prints the ward's hover text. The config folder may be given as the first argument.
string config = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "config");
Console.WriteLine("Config folder: " + config);
Host.StartPlugin(config);
Host.BuildWorld();

Player player = Host.AddPlayer(1001L, "Ragnar", new Vector3(2f, 0f, 0f));
Player.m_localPlayer = player;
Host.Give(player, "Thunderstone", 1);
Host.Give(player, "Sap", 10);
PrivateArea ward = Host.AddWard(player, Vector3.zero);

PlayerLoop.Run(5f);
Console.WriteLine();
Console.WriteLine(ward.GetHoverText());
