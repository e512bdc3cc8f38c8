// The example: loads the plugin as BepInEx does, builds a small world (the local player, a
// creature, an ally and a boss), steps frames, lands a hit and prints the nameplates under the
// HUD root.
using System;
using System.IO;
using UnityEngine;

namespace EnemyHudRework.Example
{
    public static class Program
    {
        public static void Main()
        {
            using (var world = new HostWorld(Directory.GetCurrentDirectory()))
            {
                world.LoadPlugin();
                Console.WriteLine("Config written: " + world.ConfigFilePath);
                world.StartGame();
                Character boar = world.SpawnCreature("Boar", new Vector3(0f, 0f, 4f), 120f, 5);
                boar.SetHealth(87.3f); // the hit below leaves it at 57.3 of 120
                boar.GetComponent<BaseAI>().SetAlerted(true);
                Character wolf = world.SpawnCreature("Wolf", new Vector3(-2f, 0f, 4f), 80f);
                wolf.SetTamed(true); // an ally
                wolf.GetComponent<BaseAI>().SetAlerted(true);
                world.SpawnCreature("Moder", new Vector3(3f, 0f, 8f), 500f, 1, true);
                world.Step(10);

                var hit = new HitData();
                hit.m_damage.m_slash = 30f;
                hit.SetAttacker(world.LocalPlayer);
                boar.Damage(hit);
                world.Step(10);

                Console.WriteLine("HUD:");
                foreach (string line in world.DescribeHud())
                {
                    Console.WriteLine("  " + line);
                }
            }
        }
    }
}
