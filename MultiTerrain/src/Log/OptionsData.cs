/*
 * Mutable holder for music volume, effects volume and a music flag, defaulting to zero and false.
 */
namespace MultiTerrain.Log
{
	public class OptionsData
	{
		public OptionsData()
		{
		}

		public float MusicVolume;
		public float SfxVolume;
		public bool PlayMusic;
	}



}
