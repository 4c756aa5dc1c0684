using System;
using System.Collections.Generic;
using System.Reflection;
using ElectricScooter;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Example
{
    // Plays the parts of MelonLoader and the game: loads the mod, holds the scene's riders and
    // runs frames in the engine's order.
    public static class Host
    {
        private static MelonMod _mod;
        public static readonly List<Rig> Rigs = new List<Rig>();

        // As MelonLoader does, once a process: the mod named by the assembly's MelonInfo is
        // made and the assembly's Harmony patches applied.
        public static void Load()
        {
            if (_mod != null) return;
            var assembly = typeof(ScooterModel).Assembly;
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            new Harmony(info.Name).PatchAll(assembly);
        }

        // A rider on a board of its own, three metres from the last.
        public static Rig AddRider(float height)
        {
            var rig = new Rig(height, new Vector3(Rigs.Count * 3f, 0.1f, 0f));
            Rigs.Add(rig);
            Il2CppScheduleOne.PlayerScripts.Player.PlayerList.Add(rig.Player);
            return rig;
        }

        // Each avatar's animation, then its IK while that is on, then the mod's late update.
        public static void Run(int frames)
        {
            for (var frame = 0; frame < frames; frame++)
            {
                foreach (var rig in Rigs)
                {
                    rig.Avatar.Animation.LateUpdate();
                    if (rig.IK.enabled) rig.IK.UpdateSolver();
                }
                _mod.OnLateUpdate();
            }
        }
    }
}
