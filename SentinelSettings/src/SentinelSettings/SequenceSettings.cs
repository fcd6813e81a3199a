/*
 * Names the assets for one screen sequence: whether a menu shows, which menu settings to use, a
 * background and three fonts.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;

namespace SentinelSettings
{
    public class SequenceSettings
    {
        [ContentSerializer(Optional=true)]
        public bool DisplayMenu;

        [ContentSerializer(Optional=true)]
        public string MenuSettings = string.Empty;

        [ContentSerializer(Optional=true)]
        public string BackgroundTexture = string.Empty;

        [ContentSerializer(Optional=true)]
        public string LargeFont = string.Empty;

        /// <summary>
        /// ControlFont has no Optional mark, so it must appear in the XML despite its initializer.
        /// </summary>
        public string ControlFont = string.Empty;

        [ContentSerializer(Optional=true)]
        public string SmallFont = string.Empty;
    }
}
