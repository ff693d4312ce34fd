// Plays the host's part: loads the plug-in as BepInEx does, sets up what the game would, and has the local player
// and another player each throw a knife, a spear and a knife again.
using System;
using KnifeThrowAnim;
using UnityEngine;

new GameObject("BepInEx").AddComponent<Plugin>();

GameObject knife = Game.Item("KnifeFlint", Skills.SkillType.Knives), spear = Game.Item("SpearFlint", Skills.SkillType.Spears);
Game.ObjectDB(knife, spear);
Player local = Player.m_localPlayer = Game.Character<Player>("local player");
Player other = Game.Character<Player>("other player");

// The knife comes again after the spear, so each player's third throw follows a spear throw.
foreach (GameObject item in new[] { knife, spear, knife })
foreach (Player player in new[] { local, other })
{
    Attack attack = Game.Throw(player, item);
    // Another player's throw returns null, so only the local one prints a launch point.
    string launch = attack == null ? "" :
        $", launched from {attack.m_attackOriginJoint} (up {attack.m_attackHeight}, forward {attack.m_attackRange})";
    Console.WriteLine($"{player.gameObject.name} throws {item.name}: throw_spear plays {Game.Plays(player)}{launch}");
}
