/*
 * Shows the end-of-game summary screen for a campaign's simulation. The constructor loads textures
 * and sizes a panel from the viewport's title-safe area, but Font, Icons, InputState and MicroHelp
 * are set afterwards through properties, and Activate and Draw use the font and icons, so those
 * setters must run first. Activate records the calling control, changes the shared help text,
 * builds the winner line and picks the end music. Draw then shows a victory or defeat picture in
 * campaign mode, or kill counts in skirmish and versus. Gamepad processing returns the control
 * itself, so input never moves focus away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using MultiTerrain.Render;
using MultiTerrain.Log;
using SentinelSettings;
using Microsoft.Xna.Framework.Input;
namespace TerrainTest.Gui
{
   /// <summary>
   /// Displays the end of game summary
   /// </summary>
   class GameSummaryControl : IGuiControl, IDisposable
   {
      #region fields
      private const int yGap = 80; // Gap between each menu item
      private bool _active;
      private MultiTerrain.Log.SimManager _simulation;
      private TerrainTest.Log.Campaign _campaign;
      private Vector2 _position;
      private Vector2 _extendedInfoBlockLocation;
      private Vector2 _bannerLocation;
      private Vector2 _iconLocation;
      private Texture2D _background;
      private Texture2D _infoPane;
      private Texture2D _highlight;
      private Texture2D _blank;
      private Texture2D _blankSelectionSurround;
      private Texture2D _healthBar;
      private Texture2D _selectionButton;
      private Texture2D _defeat;
      private Texture2D _victory;
      private Texture2D _menuBackground;
      private Rectangle _targetBackground;
      private Rectangle _highlightRectangle;
      /// <summary>
      /// Colour pair for a selected and an unselected target unit, left at default here.
      /// </summary>
      private Color _targetUnitColourSelected;
      private Color _targetUnitColourNonSelected;
      private SpriteFont _font;
      private TomlinCraftEngine.Common.InputState _inputState;
      private bool _displayInfo;
      private MicroHelpControl _microhelp;
	  private IGuiControl _cameFrom;
      private double _buttonPressedAtTime;
      private TimeSpan _lastUpdateTime;
      /// <summary>
      /// Holds the help control's second line, saved in Activate before that line is blanked.
      /// </summary>
      private string _microHelpLineTwoText;
      private bool _enabled = true;
      private Dictionary<string, Texture2D> _icons;
      private int _currentSelection;
      /// <summary>
      /// Summary text split into drawable pieces by MicroHelpControl.componentiseText; it is
      /// rebuilt on every Activate and is null until the first one.
      /// </summary>
      private List<List<MicroHelpControl.TextComponent>> _textComponents;
      private List<MicroHelpControl.TextComponent> _summaryComponents;
      private Mode _mode;

      private enum Mode { SelectPiece, ConfirmDisband }
      #endregion // fields
      #region control properties
      public Dictionary<string, Texture2D> Icons
      {
         set { _icons = value; }
      }
      public TomlinCraftEngine.Common.InputState InputState
      {
         set
         {
            _inputState = value;
         }
      }
      #endregion // control properties
      #region constructor
      public GameSummaryControl(GraphicsDevice graphics, ContentManager content, TerrainTest.Log.Campaign campaign)
      {
         _simulation = campaign.Simulation;
         _campaign = campaign;
         loadContent(content);
         setupCoordinates(graphics);
      }

      /// <summary>
      /// Panel is the title-safe area shrunk by 100 px on each side and raised 50 px. For a
      /// 1280x720 area at the origin this gives X=100, Y=50, 1080x520, with the banner at (132,
      /// 82).
      /// </summary>
      private void setupCoordinates(GraphicsDevice graphics)
      {
         _targetBackground = new Rectangle(graphics.Viewport.TitleSafeArea.Left, graphics.Viewport.TitleSafeArea.Top, graphics.Viewport.TitleSafeArea.Width, graphics.Viewport.TitleSafeArea.Height);
         _targetBackground.Inflate(-100, -100);
         _targetBackground.Y -= 50;
         // Source rectangle of 64x32 px inside the highlight texture, starting 96 px from its left
         // edge.
         _highlightRectangle = new Rectangle(96, 0, 64, 32);

         _bannerLocation = new Vector2(_targetBackground.X + 32, _targetBackground.Y + 32);
      }

      /// <summary>
      /// Scrolls the highlight source rectangle down one pixel per call and wraps it. With a 128 px
      /// texture, Y=95 becomes 96, Bottom reaches 128, and Y resets to 0, so Y stays in 0..95.
      /// </summary>
      private void moveHighlightRectangle()
      {
         _highlightRectangle.Y++;
         if (_highlightRectangle.Bottom >= _highlight.Height)
         {
            _highlightRectangle.Y = 0;
         }
      }
      #endregion // constructor
      #region IGuiControl Interface

      #region loading content
      private void loadContent(ContentManager content)
      {
         _background = content.Load<Texture2D>(@"textures/controls/armydisplay");
         _infoPane = content.Load<Texture2D>(@"textures/controls/infopane");
         _highlight = content.Load<Texture2D>(@"textures/controls/highlight");
         _blank = content.Load<Texture2D>(@"textures/icons/blank");
         _blankSelectionSurround = content.Load<Texture2D>(@"textures/icons/blankselectionsurround");

         _selectionButton = content.Load<Texture2D>(@"textures/controls/selectionbutton");
         // The health bar reuses the blank icon texture rather than loading its own.
         _healthBar = _blank;

         _defeat = content.Load<Texture2D>(@"textures/ui/defeat");
         _victory = content.Load<Texture2D>(@"textures/ui/victory");
         _menuBackground = content.Load<Texture2D>(@"textures/menubackground");

      }
      #endregion // loading content
      #region draw
      /// <summary>
      /// draws the end of game summary
      /// </summary>
      /// <param name="gameTime">time since last call</param>
      /// <param name="spriteBatch">the spritebatch to draw with (from parent)</param>
      public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
      {
         // Measured on the longest label plus two spaces. Its width is the column offset that
         // lines up every count, and its height is the line step.
         Vector2 sizeUnit = _font.MeasureString(@"Medium Tanks Destroyed  ");
         // Begin and End wrap all drawing here, so the caller must not pass a batch that is
         // already begun.
         spriteBatch.Begin();
         switch (_campaign.Settings.Mode)
         {
            case CampaignSettings.GameMode.Campaign:
               // An AI winner means the local side lost. Any other winner type shows the victory
               // picture.
               if (_simulation.Winner.PlayerType == PlayerType.AI)
               {
                  spriteBatch.Draw(_defeat, _targetBackground, Color.White);
               }
               else
               {
                  spriteBatch.Draw(_victory, _targetBackground, Color.White);
               }
               break;
            case CampaignSettings.GameMode.Skirmish:
            case CampaignSettings.GameMode.Versus:
               spriteBatch.Draw(_menuBackground, _targetBackground, Color.White);
               spriteBatch.DrawString(_font, @"Game Over", _bannerLocation, Color.Red);
               Vector2 tempLocation = _bannerLocation;
               // The first stats row sits two line heights under the banner, and later rows are
               // 1.25 line heights apart.
               tempLocation.Y += sizeUnit.Y * 2;

               spriteBatch.DrawString(_font, @"Small Tanks Destroyed", tempLocation, Color.Orange);
               // Counts come from the local player's race stats, one call per body type.
               spriteBatch.DrawString(_font, string.Format("{0}", _simulation.LocalPlayerRace().Stats.sentinelKills(BodyType.SmallTank)),
                  new Vector2(tempLocation.X + sizeUnit.X, tempLocation.Y), Color.Orange);
               tempLocation.Y += sizeUnit.Y * 1.25f;
               spriteBatch.DrawString(_font, @"Medium Tanks Destroyed", tempLocation, Color.Orange);
               spriteBatch.DrawString(_font, string.Format("{0}", _simulation.LocalPlayerRace().Stats.sentinelKills(BodyType.MediumTank)),
                  new Vector2(tempLocation.X + sizeUnit.X, tempLocation.Y), Color.Orange);
               tempLocation.Y += sizeUnit.Y * 1.25f;
               spriteBatch.DrawString(_font, @"Hover Tanks Destroyed", tempLocation, Color.Orange);
               spriteBatch.DrawString(_font, string.Format("{0}", _simulation.LocalPlayerRace().Stats.sentinelKills(BodyType.HoverTank)),
                  new Vector2(tempLocation.X + sizeUnit.X, tempLocation.Y), Color.Orange);
               tempLocation.Y += sizeUnit.Y * 1.25f;
               break;
            default:
               break;
         }
         spriteBatch.End();
      }

      private void DrawInfo(GameTime gameTime, SpriteBatch spriteBatch)
      {
         foreach (MicroHelpControl.TextComponent txt in _summaryComponents)
         {
            // Summary pieces are drawn in black with shadows turned off.
            txt.Draw(gameTime, spriteBatch, _font, Color.Black, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
         }
      }
      #endregion // draw

      /// <summary>
      /// Not needed for application state, but part of IGuiControl interface
      /// </summary>
      /// <param name="gameTime">time since last update</param>
      /// <param name="current">the current gamepad state</param>
      /// <param name="previous">the previous gamepad state</param>
      /// <returns>itself</returns>
      public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
      {
         // Returning this keeps the summary as the current control, and no gamepad input is read
         // here.
         return this;
      }



      private void setTextOnMode(GameTime gameTime)
      {

      }
      #region utilility for input parsing

      private bool buttonJustPressed(Buttons buttons)
      {
         PlayerIndex p;
         // Passes null as the controlling player and discards the player index reported back. Only
         // the bool result is returned.
         if (_inputState.IsButtonPressed(buttons, null, out p))
         {
            return true;
         }
         return false;
      }

      private bool keyJustPressed(Microsoft.Xna.Framework.Input.Keys key)
      {
         PlayerIndex p;
         // Same pattern as buttonJustPressed, applied to a keyboard key.
         if (_inputState.IsKeyPressed(key, null, out p))
         {
            return true;
         }
         return false;
      }
      #endregion // input parsing

      #region support Control interface
      /// <summary>
      /// is control enabled?
      /// </summary>
      /// <returns>enabled state</returns>
      public bool IsEnabled()
      {
         return _enabled;
      }
      /// <summary>
      /// Enable or disable a control
      /// </summary>
      /// <param name="newValue">enable or not</param>
      public void Enable(bool newValue)
      {
         _enabled = newValue;
      }

      /// <summary>
      /// Maybe do something in response to a click
      /// </summary>
      /// <param name="gameTime">the gametime</param>
      /// <param name="position">position on screen of the click</param>
      public void ProcessClick(GameTime gameTime, Vector2 position)
      {
      }
      /// <summary>
      /// the top left of the sub menu
      /// </summary>
      public Vector2 Position
      {
         get { return _position; }
         set
         {
            _position = value;
         }
      }
      /// <summary>
      /// Clean up
      /// </summary>
      public void Dispose()
      {
         // Only drops references. The textures came from the ContentManager, which owns them, so
         // they are not disposed here.
         _background = null;
         _font = null;
         _infoPane = null;
         _microhelp = null;
         _highlight = null;
         _blank = null;
      }

      /// <summary>
      /// is the control active i.e. monitoring input for it?
      /// </summary>
      /// <returns>state of control or not</returns>
      public bool IsActive()
      {
         return _active;
      }

      /// <summary>
      /// turn the control on. Note off state is not relayed to contol
      /// but we just don't call proceessinput
      /// </summary>
      /// <param name="cameFrom">the control that activated this one</param>
      public void Activate(IGuiControl cameFrom)
      {
         _active = true;
         _enabled = true;
         _cameFrom = cameFrom;
		   // The first help line is replaced before line two is saved and blanked. The help
		   // control therefore shows only the close prompt while this control is active.
		   setText(null,"|(B)| to close menu");
         if (_microhelp != null)
         {
            _microHelpLineTwoText = _microhelp.lineTwoText();
            _microhelp.setTextLineTwo(null, string.Empty);
         }
         // A fresh list on every activation, so reopening the summary does not add to the previous
         // winner line.
         _summaryComponents = new List<MicroHelpControl.TextComponent>(10);
         // The winner line is built from the winner's colour name, with two newlines after it.
         string tempSummary = string.Format("{0} wins!\n\n", _simulation.Winner.Colour.ToString());

         // The banner location is passed by ref, and the new text pieces are appended to
         // _summaryComponents.
         MicroHelpControl.componentiseText(tempSummary, _font, ref _summaryComponents, ref _bannerLocation, _icons, MicroHelpControl.Justification.Left);
         // Last() throws on an empty list, so at least one component must come back. Icons are
         // placed 1.5 times the height of "Wj" below it, a string with both a tall letter and a
         // descender.
         _iconLocation.Y = _summaryComponents.Last()._position.Y + _font.MeasureString("Wj").Y * 1.5f;
         _currentSelection = 0;
         _mode = Mode.SelectPiece;
         // Only a HUMAN winner gets the fanfare. Every other winner type triggers the defeat
         // track.
         if (_simulation.Winner.PlayerType == PlayerType.HUMAN)
         {
            TomlinCraftEngine.Sound.SoundManager.Instance().PlaySpecialMusicTrack(@"fanfare", false);
         }
         else
         {
            TomlinCraftEngine.Sound.SoundManager.Instance().PlaySpecialMusicTrack(@"defeat", false);
         }
      }

      public MicroHelpControl MicroHelp
      {
         get { return _microhelp; }
         set { _microhelp = value; }
      }
      /// <summary>
      /// Forwards to the help control only when one is attached. Otherwise the text is dropped
      /// silently.
      /// </summary>
      public void setText(GameTime gameTime, string text)
      {
         if (_microhelp != null)
         {
            _microhelp.setText(gameTime, text);
         }
      }
      #endregion support Control interface
      #region BeNotified

      public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
      {
         // Stamps the press time in total game seconds on each summary piece bound to this button.
         // The foreach throws if Activate has not yet built the list.
         foreach (MicroHelpControl.TextComponent comp in _summaryComponents)
         {
            if (comp._button == buttons)
            {
               comp._pressedAtTime = gameTime.TotalGameTime.TotalSeconds ;
            }
         }
      }
      #endregion // BeNotified

      public SpriteFont Font
      {
         get { return _font; }
         set { _font = value; }
      }
      #endregion // IGuiControl Interface
   }
}
