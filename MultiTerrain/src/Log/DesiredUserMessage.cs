/*
 * Holds a message text and an optional sound name; wantsToPlaySound is true only for a non-empty
 * sound name, and SoundEffect is left for the caller to set.
 */
using Microsoft.Xna.Framework.Audio;
using System;

namespace MultiTerrain.Log
{
    public class DesiredUserMessage
    {
        private String _text;
        private String _sound;
        
        public String Text { get { return _text; } }

        public String Sound { get { return _sound; } }

        public SoundEffect SoundEffect { get; set; }
        
        public bool wantsToPlaySound { get { return !String.IsNullOrEmpty(_sound); } }
        
        public DesiredUserMessage(String text, String sound)
        {
            _text = text;
            _sound = sound;
        }

    }
}
