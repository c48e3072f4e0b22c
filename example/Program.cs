// Starts the plug-in as the loader does, lets the game wake its database and scene, then has a player
// place, link, use, rename and disconnect two Twin Stones, printing what the player sees.
using System;
using DrameVia;
using DrameVia.Example;
using UnityEngine;

GameWorld.StartPlugin();
GameWorld.Build();

var player = GameWorld.SpawnPlayer(1, Vector3.zero);
var first = GameWorld.PlaceStone(new Vector3(0f, 0f, 5f));
var second = GameWorld.PlaceStone(new Vector3(20f, 0f, 5f));
Console.WriteLine("Hover: " + first.GetHoverText());

GameWorld.Use(first, player, KeyCode.LeftShift);
GameWorld.Use(second, player, KeyCode.LeftShift);
Console.WriteLine("Hover: " + first.GetHoverText());

GameWorld.Use(first, player);
Console.WriteLine("Player position: " + player.transform.position);

GameWorld.Use(second, player, KeyCode.LeftAlt);
TextInput.instance.OnEnter("Harbour");
Console.WriteLine("Hover: " + first.GetHoverText());

GameWorld.Use(second, player, KeyCode.LeftControl);
Console.WriteLine("Hover: " + second.GetHoverText());
Console.WriteLine("Player position: " + player.transform.position + " (second stone's exit)");
