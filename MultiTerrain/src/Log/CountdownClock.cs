/*
 * Counts a timer down from a starting number of seconds while the caller reports it active, and
 * keeps a text buffer reading label, minutes and seconds. Each active Update subtracts the frame's
 * elapsed time and rebuilds the text; inactive frames leave everything unchanged.
 */
using System.Text;
using Microsoft.Xna.Framework;

namespace MultiTerrain.Log
{
    class CountdownClock
    {
        private float _actualSecondsRemaining;
        private int _displaySecondsRemaining;
        private int _displayMinutesRemaining;

        private string _label;
        private float _totalSeconds;
        private StringBuilder _text;

        public CountdownClock(string label, int seconds)
        {
            _actualSecondsRemaining = _totalSeconds = seconds;
            _displayMinutesRemaining = seconds / 60;
            _displaySecondsRemaining = seconds % 60;
            _label = label;
            _text = new StringBuilder(50);
            SetText();
        }

        private void SetText()
        {
            // Clearing the length reuses the same builder, so the StringBuilder returned by Text
            // changes in place.
            _text.Length = 0;
            _text.AppendFormat("{0}: {1:D2}:{2:D2}", _label, _displayMinutesRemaining, _displaySecondsRemaining);
        }

        /// <summary>
        /// Call Update every frame
        /// </summary>
        public void Update(GameTime gameTime, bool active)
        {
            if (active)
            {
                _actualSecondsRemaining -= (float) gameTime.ElapsedGameTime.TotalSeconds;
                // The cast truncates: 125 seconds minus 0.5 elapsed gives 124.5, which becomes 124
                // and splits into 2 minutes and 4 seconds, shown as 02:04.
                _displaySecondsRemaining = (int) _actualSecondsRemaining;
                _displayMinutesRemaining = _displaySecondsRemaining / 60;
                _displaySecondsRemaining = _displaySecondsRemaining % 60;
                SetText();
            }
        }

        public string Label
        {
            get { return _label; }
        }

        public int DisplayMinutes
        {
            get { return _displayMinutesRemaining; }
        }

        public int DisplaySeconds
        {
            get { return _displaySecondsRemaining; }
        }

        /// <summary>
        /// How much time is left as a percentage of the total time, 0.0 - 1.0
        /// </summary>
        public float FractionRemaining()
        {
            // Starts at 1 and falls linearly with active time.
            return _actualSecondsRemaining/_totalSeconds;
        }

        public StringBuilder Text
        {
            get { return _text; }
        }
    }
}
