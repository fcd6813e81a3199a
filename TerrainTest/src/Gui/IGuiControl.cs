using System;
using System.Linq;
using SentinelSettings;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Gui;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
namespace TerrainTest.Gui
{
    /// <summary>
    /// The one of the Guicontrols to be used for an GuiMenu
    /// All additional menuGui Controls should implement this interface
    /// </summary>
    interface IGuiControl: IDisposable
    {
        /// <summary>
        /// Answers the question, whether the control shall be allowed to be in the temporary state "Active"
        /// "Active" is to be used to show visual feedback when controls are hovered, so when a control is not
        /// "Enabled", it shall also appear non-active 
        /// </summary>
        bool IsEnabled();

        /// <summary>
        /// whether the control is allowed to change the state to Active
        /// </summary>
        void Enable(bool newValue);

        /// <summary>
        /// Answers the question, whether the control currently is on "Active" state
        /// </summary>
        bool IsActive();
        
        /// <summary>
        /// control an element gets activated. cameFrom is the previous active control, however
        /// it is possible, that the cameFrom element is not the strongly related previous control
        /// but instead an arbitrary value is taken from a "brute force" algorithm
        /// knowing this, it is up to the control to remember the last related known control, 
        /// which it can remember by means of setting them as property in this method and use them next time to 
        /// find the last active control
        /// </summary>
        void Activate(IGuiControl cameFrom);

        /// <summary>
        /// Gets called when the game pad is active and the main menu is active
        /// This shall cause a relative move of the current element based on relative movement input of the game pad
        /// When a movement is detected which does not belong to this control any more (for example the control has
        /// reached its margins but the user has pressed "forward" (up on game pad) then the control must answer
        /// with a null value
        /// in case no sufficient movement occurred, the control can decide to return itself
        /// the control can also answer with the "nextObject" which is a new object requested to receive the focus next time.
        /// </summary>
        IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous);

        /// <summary>
        /// Processes a click at the given position, on or off the current Gui control
        /// </summary>
        void ProcessClick(GameTime gameTime, Vector2 position);

        /// <summary>
        /// Gets or sets the current position of the object
        /// </summary>
        Vector2 Position { get; set; }

        /// <summary>
        /// Draws the gui control
        /// </summary>
        void Draw(GameTime gameTime, SpriteBatch spriteBatch);

        /// <summary>
        /// Gets or sets the micro help control
        /// </summary>
        MicroHelpControl MicroHelp { get; set; }

        /// <summary>
        /// Sets a new micro text in the linked micro help control, 
        /// this control is also acting depending on the state of this control
        /// </summary>
        void setText(GameTime gameTime, string text);

        /// <summary>
        /// Indicates that a button on the game pad has been pressed.
        /// the control can react on this event by changing its status
        /// </summary>
        void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime);

        /// <summary>
        /// Gets or sets the font intended to be used for this control.
        /// </summary>
        SpriteFont Font { get; set; }
    }
}
