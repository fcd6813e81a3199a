/*
 * Holds one saved upgrade-queue entry: its settings name and amount built.
 */
namespace MultiTerrain.Log
{
    public class BuildQueueUpgradeEntrySaveGameData
    {
        public string SettingsName;
        public int AmountBuilt;
    }
}
