/*
 * Holds one saved piece upgrade, identified by its SettingsNames string.
 */
namespace MultiTerrain.Log
{
    public class PieceUpgradeSaveGameData
    {
        public string SettingsNames;
    }
}
