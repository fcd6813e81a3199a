/*
 * Shows the signed-in gamer's saved games as a scrolling, selectable list inside a target
 * rectangle. Font and Icons are set first; Activate clears the finished and cancelled flags and
 * lays out each save's text once, at absolute positions 80 px apart. Each frame
 * ProcessGamePadState moves the selection and the visible window of rows, and Draw shifts the
 * laid-out text up by the scrolled amount, marks the selected row and shows arrows when rows lie
 * outside the window. The caller polls IsFinished, Cancelled and SaveGame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using MultiTerrain.Render;
using TomlinCraftEngine.Common;

namespace TerrainTest.Gui
{
   class ScrollingListRenderHelper : IDisposable
   {
      #region Variables
      /// <summary>
      /// Row pitch in pixels, used both for layout and for how many rows fit.
      /// </summary>
      private const int yGap = 80; // Gap between each menu item

      private SpriteFont _font;
      private Rectangle _targetRectangle;

      private Rectangle _highlightRectangle;

      private Vector2 _menuPosition;
      private Vector2 _bigTextPosition;
      private int _currentSelection;
      /// <summary>
      /// The visible rows run from _startDisplay up to but not including _endDisplay.
      /// </summary>
      private int _startDisplay;
      private int _endDisplay;
      private Dictionary<string, Texture2D> _icons;
      private Texture2D _selectionButton;
      private Texture2D _highlight;
      private Texture2D _scrollDownArrow;
      private Texture2D _scrollUpArrow;
      private Vector2 _scrollUpPosition;
      private Vector2 _scrollDownPosition;
      private Color _selectedColour = Color.Goldenrod;
      private Color _disabledColour = Color.DarkOliveGreen;
      private Color _unselectedColour = Color.Gray;
      private Color _promptColour = Color.GhostWhite;
      private GamePadState _previousState;
      /// <summary>
      /// Repeat timer for held directions: a move is taken at most once every 0.2 s.
      /// </summary>
      private TimeSpan _lastUpdateTime;
      /// <summary>
      /// Scroll times feed the arrow flash in Draw.
      /// </summary>
      private TimeSpan _lastScrollUpTime;
      private TimeSpan _lastScrollDownTime;
      private bool _finished;
      private List<List<MicroHelpControl.TextComponent>> _textComponents;
      private bool _cancelled;
      private List<SaveGameData> _savedGames;
      #endregion // Variables
      #region controls properties and exposures

      public int CurrentSelection
      {
         get { return _currentSelection; }
      }
      public bool IsFinished
      {
         get { return _finished; }
      }
      /// <summary>
      /// Cancelled flag for finished state
      /// </summary>
      public bool Cancelled
      {
         get { return _cancelled; }
      }
      /// <summary>
      /// Valid only after a finished, uncancelled choice; it indexes the saved list by the current
      /// selection.
      /// </summary>
      public SaveGameData SaveGame
      {
         get { return _savedGames[_currentSelection]; }
      }
      public Rectangle TargetBackground
      {
         get { return _targetRectangle; }
         set { _targetRectangle = value; }
      }
      public SpriteFont Font
      {
         set { _font = value; }
      }
      public Dictionary<string, Texture2D> Icons
      {
         set { _icons = value; }
      }
      #endregion // controls properties and exposures

      #region Constructor
      public ScrollingListRenderHelper(Rectangle target, ContentManager content)
      {
         _targetRectangle = target;
         _currentSelection = 0;
         _startDisplay = 0;
         // A placeholder window of ten rows; buildTextComponents replaces it on Activate.
         _endDisplay = _startDisplay + 10;

         _selectionButton = content.Load<Texture2D>(@"textures/controls/selectionbutton");
         _highlight = content.Load<Texture2D>(@"textures/controls/highlight");
         _scrollUpArrow = content.Load<Texture2D>(@"textures/controls/scrolluparrow");
         _scrollDownArrow = content.Load<Texture2D>(@"textures/controls/scrolldownarrow");

         // A 64x32 window into the highlight texture, starting at x 96, that
         // moveHighlightRectangle slides down.
         _highlightRectangle = new Rectangle(96, 0, 64, 32);

         // positions of scroll arrows
         _scrollDownPosition = new Vector2(_targetRectangle.Right - 32, _targetRectangle.Bottom - 32);
         // Both arrows sit 32 px in from the right edge, one 32 px below the top and one 32 px
         // above the bottom.
         _scrollUpPosition = new Vector2(_targetRectangle.Right - 32, _targetRectangle.Top + 32);
      }
      #endregion // Constructor

      public void Activate()
      {
         _finished = false;
         _cancelled = false;
         buildTextComponents();
      }

      private void buildTextComponents()
      {
         // Rebuilt on every Activate, so the list reflects the saves at that moment.
         _textComponents = new List<List<MicroHelpControl.TextComponent>>(10);
         // Layout starts at the same 32 px inset that Draw uses for the selection bar.
         Vector2 tempPos = new Vector2(_targetRectangle.X + 32, _targetRectangle.Y + 32);
         _startDisplay = 0;
         _savedGames = StorageManager.Instance().signedInGamerSavedGames();
         if (_savedGames != null)
         {
            foreach (SaveGameData asg in _savedGames)
            {
               List<MicroHelpControl.TextComponent> lineComponents = new List<MicroHelpControl.TextComponent>();
               if (asg.InMenus)
               {
                  // Saves made in the menus are labelled as autosaves and show the map just
                  // beaten; only the last '/'-separated part of each settings path is shown.
                  MicroHelpControl.componentiseText(
                     string.Format("(Autosave) Campaign: {0} Just beaten Map: {1}\nSaved: {2} {3}",
                     asg.CampaignSettings.Split(new char[]{'/'}).Last(), asg.MapSettings.Split(new char[]{'/'}).Last(), asg.SaveTime.ToLongDateString(), asg.SaveTime.ToLongTimeString()),
                     _font, ref lineComponents, ref tempPos, _icons, MicroHelpControl.Justification.Left);
               }
               else
               {
                  MicroHelpControl.componentiseText(
                     string.Format("Campaign: {0} Map: {1} Turn: {4}\nSaved: {2} {3}",
                     asg.CampaignSettings.Split(new char[] { '/' }).Last(), asg.MapSettings.Split(new char[] { '/' }).Last(), asg.SaveTime.ToLongDateString(), asg.SaveTime.ToLongTimeString(), asg.TurnCount),
                     _font, ref lineComponents, ref tempPos, _icons, MicroHelpControl.Justification.Left);
               }
               // One entry per save, so _textComponents and _savedGames share indices.
               _textComponents.Add(lineComponents);
               tempPos.Y += yGap;
            }
            // Rows that fit are (Height - 32) / 80, capped by the save count; a 432 px high target
            // fits 5 rows, so 3 saves give a window of 0 to 3 and 8 saves 0 to 5.
            _endDisplay = _startDisplay + Math.Min((_targetRectangle.Height - 32) / yGap, _savedGames.Count);
         }
         else
         {
            // With no list, the window is empty for any target at least 32 px high.
            _endDisplay = _startDisplay + Math.Min((_targetRectangle.Height - 32) / yGap, 0);
         }
      }

      private bool buttonJustPressed(GamePadState gps, Buttons buttons)
      {
         // A button counts on release: up now, down in the last state this helper saw.
         if (gps.IsButtonUp(buttons) && _previousState.IsButtonDown(buttons))
         {
            return true;
         }
         return false;
      }

      private void checkAndMoveSelectedLine(int p, GameTime gametime)
      {
         // Moves that would leave the list are ignored, so the selection stays in range.
         int newCurrent = _currentSelection + p;
         if (newCurrent < 0)
         {
            return;
         }
         if (_savedGames == null)
         {
            return;
         }
         if (newCurrent >= _savedGames.Count)
         {
            return;
         }
         // Moving below the window slides it down by one row, and moving above slides it up,
         // keeping the selection visible.
         if (newCurrent >= _endDisplay)
         {
            _startDisplay++;
            _endDisplay++;
            _lastScrollDownTime = gametime.TotalGameTime;
         }
         if (newCurrent < _startDisplay)
         {
            _startDisplay--;
            _endDisplay--;
            _lastScrollUpTime = gametime.TotalGameTime;
         }
         _currentSelection = newCurrent;
      }

      #region Utilities

      /// <summary>
      /// Utility to handle input and selection
      /// </summary>
      /// <param name="gameTime">the game time</param>
      public void ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
      {
         // Held directions repeat each time this 0.2 s window passes; the timer restarts whether
         // or not a direction was held.
         if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2)
         {
            // The D-pad wins over the thumbstick, and the stick must pass 0.5 either way; pushing
            // up moves the selection up.
            if (current.IsButtonDown(Buttons.DPadUp))
            {
               checkAndMoveSelectedLine(-1, gameTime);
            }
            else if (current.IsButtonDown(Buttons.DPadDown))
            {
               checkAndMoveSelectedLine(1, gameTime);
            }
            else if (current.ThumbSticks.Left.Y > 0.5)
            {
               checkAndMoveSelectedLine(-1, gameTime);
            }
            else if (current.ThumbSticks.Left.Y < -0.5)
            {
               checkAndMoveSelectedLine(1, gameTime);
            }
            _lastUpdateTime = gameTime.TotalGameTime;
         }
         if (buttonJustPressed(current, Buttons.A))
         {
            _finished = true;
            // Confirming with no saves, or with a selection past the end, finishes as cancelled so
            // SaveGame is never read out of range.
            if (_savedGames == null || _savedGames.Count == 0)
            {
               _cancelled = true;
            }
            else if (_currentSelection >= _savedGames.Count)
            {
               _cancelled = true;
            }
         }
         if (buttonJustPressed(current, Buttons.B))
         {
            _finished = true;
            _cancelled = true;
         }
         // Kept here instead of using the previous parameter, so release detection follows this
         // helper's own polls.
         _previousState = current;
      }

      #endregion // Utilities
      #region Draw
      public void Dispose()
      {
         _font = null;
      }

      /// <summary>
      /// render the save game list
      /// </summary>
      /// <param name="gameTime">time since last update</param>
      /// <param name="spriteBatch">the spritebatch</param>
      internal void Draw(GameTime gameTime, SpriteBatch spriteBatch)
      {
         Vector2 pos = new Vector2(_targetRectangle.X + 32, _targetRectangle.Y + 32);
         // Text was laid out from row 0, so shifting it up by _startDisplay rows of 80 px puts the
         // first visible row at the top; at _startDisplay 2 the offset is -160.
         Vector2 originalTextOffsetVector = new Vector2(0, -_startDisplay * yGap);
         // Stops exactly at _endDisplay, which is never below _startDisplay.
         for (int i = _startDisplay; i != _endDisplay; i++)
         {
            Color shadow = Color.Black;
            MicroHelpControl.TextComponent.RenderShadow shadowState = MicroHelpControl.TextComponent.RenderShadow.DoNotRender;
            if (i == _currentSelection)
            {
               // The bar starts 12 px above the row and spans the target width less 32 px on each
               // side.
               Rectangle temprect = new Rectangle((int)pos.X, (int)pos.Y - 12, _targetRectangle.Width - 32 * 2, _selectionButton.Height);
               spriteBatch.Draw(_selectionButton, temprect, null, Color.White);
               spriteBatch.Draw(_highlight, temprect, _highlightRectangle, Color.White);
               // Advances once per frame the selected row is drawn, which animates the highlight.
               moveHighlightRectangle();
            }
            foreach (MicroHelpControl.TextComponent comp in _textComponents[i])
            {
               comp.DrawWithOffset(gameTime, spriteBatch, _font, shadow, Color.White, shadowState, originalTextOffsetVector);
            }
            pos.Y += yGap;
         }

         // With no list, no down arrow is shown.
         int total = _savedGames != null ? _savedGames.Count : 0;
         if (_endDisplay < total)
         {
            Color c = Color.Orange;
            TimeSpan timesinceLastScroll = gameTime.TotalGameTime - _lastScrollDownTime;
            // An arrow flashes cyan for 0.2 s after a scroll in its direction, otherwise it is
            // orange.
            if (timesinceLastScroll.TotalSeconds < 0.2)
            {
               c = Color.Cyan;
            }
            spriteBatch.Draw(_scrollDownArrow, _scrollDownPosition, c);
         }
         if (_startDisplay > 0)
         {
            Color c = Color.Orange;
            TimeSpan timesinceLastScroll = gameTime.TotalGameTime - _lastScrollUpTime;
            if (timesinceLastScroll.TotalSeconds < 0.2)
            {
               c = Color.Cyan;
            }
            spriteBatch.Draw(_scrollUpArrow, _scrollUpPosition, c);
         }
      }
      private void moveHighlightRectangle()
      {
         // Slides one pixel per call and wraps to the top once the window's bottom reaches the
         // texture's height.
         _highlightRectangle.Y++;
         if (_highlightRectangle.Bottom >= _highlight.Height)
         {
            _highlightRectangle.Y = 0;
         }
      }
      #endregion // Draw
   }
}
