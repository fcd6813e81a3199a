// Stand-in for the maker's engine (TomlinCraftEngine.Sound), which is not in the repository: a small
// working replacement written from the game's calls. One shared instance holds the effects and music
// volumes and plays the music tracks (content under music/) through MediaPlayer.
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace TomlinCraftEngine.Sound
{
    public class SoundManager
    {
        static readonly SoundManager _instance = new SoundManager();
        ContentManager _content;
        float _sfxVolume = 0.8f;
        float _musicVolume = 0.8f;

        public static SoundManager Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Gives the manager the content the music tracks are loaded from.
        /// </summary>
        public void LoadContent(ContentManager content)
        {
            _content = content;
        }

        public float SfxVolume()
        {
            return _sfxVolume;
        }

        public void SfxVolume(float volume)
        {
            _sfxVolume = volume;
        }

        public float MusicVolume()
        {
            return _musicVolume;
        }

        public void MusicVolume(float volume)
        {
            _musicVolume = volume;
            MediaPlayer.Volume = volume;
        }

        public void PlayMusicTrack(int track, bool loop)
        {
            PlaySpecialMusicTrack("track" + track, loop);
        }

        public void PlaySpecialMusicTrack(string name, bool loop)
        {
            Song song = _content.Load<Song>("music/" + name);
            MediaPlayer.IsRepeating = loop;
            MediaPlayer.Volume = _musicVolume;
            MediaPlayer.Play(song);
        }
    }
}
