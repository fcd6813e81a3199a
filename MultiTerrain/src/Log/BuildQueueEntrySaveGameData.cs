/*
 * Holds one saved build-queue entry: its settings name and amount built.
 */
namespace MultiTerrain.Log
{
    public class BuildQueueEntrySaveGameData
    {
        public string SettingsName;
        public int AmountBuilt;
    }
}
