/*
 * Carries one piece's saved state as public fields: health, grid X and Y, target coordinates,
 * settings name, special name, and per-turn bookkeeping of movement, attacks and defence. Its
 * three lists nest the build-queue, upgrade-queue and piece-upgrade records defined alongside it.
 */
using System.Collections.Generic;

namespace MultiTerrain.Log
{
    public class PieceSaveGameData
    {
        /// <summary>
        /// Creating all three lists up front lets a fresh record be appended to without null
        /// checks.
        /// </summary>
        public PieceSaveGameData()
        {
            BuildQueueEntry = new List<BuildQueueEntrySaveGameData>();
            BuildQueueUpgrade = new List<BuildQueueUpgradeEntrySaveGameData>();
            PieceUpgrade = new List<PieceUpgradeSaveGameData>();
        }

        public int Health;
        public int X;
        public int Y;
        public int TargetX;
        public int TargetY;

        public string SettingsName;

        public List<BuildQueueEntrySaveGameData> BuildQueueEntry;
        public List<BuildQueueUpgradeEntrySaveGameData> BuildQueueUpgrade;
        public List<PieceUpgradeSaveGameData> PieceUpgrade;

        public string SpecialName;
        public int LastMovedTurn;
        public int LastAttackedTurn;
        public int AmountMovedThisTurn;
        public bool HasTargetLocation;
        public bool DisableAllyOccupiedBeaconsOnNextPathFind;
        public int LastDefendedTurn;
    }
}
