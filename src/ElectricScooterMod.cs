/*
 * Each late update binds every player who now stands on a board not yet held, passing the board's
 * scooter parts to RiderPose, and then lets RiderPose advance all bound riders.
 */
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;

[assembly: MelonInfo(typeof(ElectricScooter.ElectricScooterMod), "Electric Scooter", "1.0.0", "Electric Scooter")]
[assembly: InternalsVisibleTo("ElectricScooter.Tests")]

namespace ElectricScooter
{
    // MelonLoader applies RiderPose's Harmony patches itself; this binds riders and ticks them.
    public class ElectricScooterMod : MelonMod
    {
        public override void OnLateUpdate()
        {
            foreach (var player in Player.PlayerList)
            {
                var board = player != null ? player.ActiveSkateboard : null;
                // Boards already held are skipped, so Track runs once per mounting rather than
                // every frame.
                if (board == null || RiderPose.Holds(board)) continue;
                RiderPose.Track(player, board, ScooterModel.Parts(board));
            }
            RiderPose.LateTick();
        }
    }
}
