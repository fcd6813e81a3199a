using System.Collections.Generic;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;


namespace TerrainTest
{
    /// <summary>
    /// The interface to integrate new standard icons into collection provider
    /// </summary>
    interface IStandardIconProvider
    {
        /// <summary>
        /// Adds the textures to dictionary, with registered Name as Key.
        /// Note: No duplicate names allowed, of course, last duplicate name found will be taken
        /// </summary>
        /// <param name="content">the content manager to load the textures</param>
        /// <param name="icons">Collection to add new entries to</param>
        void addTexturesToIconsCollection(ContentManager content, Dictionary<string, Texture2D> icons);
    }
}
