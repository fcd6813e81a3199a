/*
 * Turns marked-up help strings into drawable pieces and draws them over a background texture, as
 * one or two right-justified lines near the bottom right of the title-safe area. The text is split
 * on '\n' into lines and on '|' into chunks. Each chunk becomes a TextComponent that holds either
 * a controller or game icon from the icon dictionary, or a run of text with an optional colour.
 * setText and setTextLineTwo rebuild the piece lists through componentiseText, Draw renders them
 * each frame, and BeNotifiedButtonJustPressed stamps a time on matching button pieces so their
 * icon flashes briefly. The Font property must be assigned before any text is set, because the
 * constructor leaves _font null and componentiseText measures with it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace TerrainTest.Gui
{
    class MicroHelpControl : IGuiControl, IDisposable
    {
        #region FIELDS
        /// <summary>
        /// Stored and returned through Position only; nothing in this class reads it when laying
        /// out or drawing.
        /// </summary>
        private Vector2 _position;       
        private Vector2 _textPosition;
        /// <summary>
        /// Anchor for the second help line: X is the right edge that text ends at, and Y is one
        /// line height below the first line once setTextLineTwo has run.
        /// </summary>
        private Vector2 _textPosition2;

        private string _text;
        private string _text2;

        

        private Texture2D _microhelpbackground;
        private Rectangle _microhelpbackgroundRect;

        private SpriteFont _font;
        /// <summary>
        /// Right edge of the viewport's title-safe area, taken once in the constructor;
        /// right-justified lines are laid out to end exactly at this X.
        /// </summary>
        private float _xmax;

        /// <summary>
        /// Drawable pieces of the first help line; null until setText runs, and replaced by a new
        /// list on each call.
        /// </summary>
        private List<TextComponent> _components;
        private List<TextComponent> _components2;
        
        private Dictionary<string, Texture2D> _icons;
        public Dictionary<string, Texture2D> Icons
        {
            get { return _icons; }
        }

        /// <summary>
        /// Vertical gap between the first and second help lines; stays 32 until Font is set, which
        /// replaces it with the height of "Wj" in that font.
        /// </summary>
        private float _lineHeightOffset = 32;
        #endregion
        #region CONSTRUCTORS
        /// <summary>
        /// Loads the background and every stock icon up front, so the dictionary lookups in
        /// componentiseText find their keys. The rectangle passed in is both where the background
        /// is drawn and the Y the first text line starts at.
        /// </summary>
        public MicroHelpControl(GraphicsDevice graphics, ContentManager content, Rectangle rect, IStandardIconProvider sip)
        {
            _microhelpbackgroundRect = rect;
            _microhelpbackground = content.Load<Texture2D>("textures/controls/microhelpbackground");

            _icons = new Dictionary<string, Texture2D>(10);
            // The provider may add its own textures before the stock ones are loaded; a key that
            // appears twice makes Dictionary.Add throw here.
            addIconsToDictionary(content, _icons, sip);

            _xmax = graphics.Viewport.TitleSafeArea.Right;
        }
        #endregion
        #region IGUICONTROL
        public bool IsEnabled()
        {
            return true;
        }

        public void Enable(bool newValue)
        {
            // we are always enabled
        }

        public bool IsActive()
        {
            return false;
        }

        public void Activate(IGuiControl cameFrom)
        {
            // do nothing
        }

        public Vector2 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public MicroHelpControl MicroHelp
        {
            get { return this; }
            set { /* the help control is its own help */ }
        }

        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
            // do nothing
        }

        /// <summary>
        /// Returning itself rather than another control keeps the focus where it is, so gamepad
        /// input never moves to this control.
        /// </summary>
        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            // the help never takes the focus
            return this;
        }

        /// <summary>
        /// The background is drawn first so the text lands on top of it. Both lists are drawn with
        /// shadows turned off, and each list is skipped while it is still null, before any text has
        /// been set.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Draw(_microhelpbackground, _microhelpbackgroundRect, Color.White);

            if (_components != null)
                foreach (TextComponent tc in _components)
                    tc.Draw(gameTime, spriteBatch, _font, Color.WhiteSmoke, Color.DarkGray, TextComponent.RenderShadow.DoNotRender);

            if (_components2 != null)
                foreach (TextComponent tc in _components2)
                    tc.Draw(gameTime, spriteBatch, _font, Color.WhiteSmoke, Color.DarkGray, TextComponent.RenderShadow.DoNotRender);

        }
        #endregion

        #region PUBLIC MEMBERS

        /// <summary>
        /// Lays the text out like setText, from the same top Y, then moves every piece down by
        /// _lineHeightOffset so the second line sits directly under the first. For example, with a
        /// rectangle top of 600 and a font line height of 24, line-two pieces end up at Y 624.
        /// </summary>
        public void setTextLineTwo(GameTime gameTime, string text)
        {
            _text2 = text;

            _textPosition2.X = _xmax;
            _textPosition2.Y = _microhelpbackgroundRect.Y;

            // componentiseText only reads the anchor position; the shift below is applied to the
            // finished pieces instead.
            componentiseText(text, _font, ref _components2, ref _textPosition2, _icons, Justification.Right);

            // Every piece is shifted, including pieces from extra '\n' lines in the second text,
            // so the whole block moves down by one line height.
            foreach (TextComponent tc in _components2)
                tc._position.Y += _lineHeightOffset;

            _textPosition2.Y += _lineHeightOffset;


        }

        /// <summary>
        /// Rebuilds the first line from scratch, so any icon flash set by
        /// BeNotifiedButtonJustPressed on the old pieces is lost. Font must already be set.
        /// </summary>
        public void setText(GameTime gameTime, string text)
        {
            _text = text;

            _textPosition.X = _xmax;
            _textPosition.Y = _microhelpbackgroundRect.Y;

            componentiseText(text, _font, ref _components, ref _textPosition, _icons, Justification.Right);

        }

        /// <summary>
        /// Splits text into lines on '\n' and each line into chunks on '|'. Chunks that exactly
        /// match a known tag such as "(A)" or "(Gold)" become icon pieces, "(Color.Name)" changes
        /// the colour of later text, a lone "\t" jumps to the next tab stop, and anything else
        /// becomes a text piece. Lines stack downward from startPosition, which is read but never
        /// written back. A tag must be a whole chunk, as in "Press |(A)| to select"; any icon tag
        /// used needs its key in icons, or the indexer throws.
        /// </summary>
        public static void componentiseText(string text, SpriteFont font, ref List<TextComponent> components, ref Vector2 startPosition,
            Dictionary<string, Texture2D> icons, Justification justify)
        {
            Vector2 lineLength = font.MeasureString(text);
            Vector2 position = startPosition;

            // Declared outside the line loop, so a colour chosen on one line carries on to every
            // later text piece, including those on later lines, until another colour tag appears.
            Color? overrideLabelColor = null;

            // The caller's list is always replaced. For empty text it stays empty, and nothing is
            // laid out.
            components = new List<TextComponent>(10);

            if (text.Length > 0)
            {
                // The lines are laid out in order, and each one starts one line height below the
                // previous line.
                string[] lines = text.Split('\n');

                foreach (string line in lines)
                {
                    // Trimming runs before the '|' split, so a tab at the very start or end of a
                    // line is removed and never reaches the tab-stop branch.
                    string theLine = line.Trim();
                    lineLength = font.MeasureString(theLine);

                    // A blank line still advances Y by one font height, taken from "Wj", instead
                    // of collapsing to zero height.
                    if (lineLength == Vector2.Zero)
                        lineLength.Y = font.MeasureString("Wj").Y;


                    // This first guess at the start X uses the width of the raw line, markup
                    // included. The second switch corrects it once the real width of the pieces is
                    // known.
                    switch (justify)
                    {
                        case Justification.Left:
                            position.X = startPosition.X;
                            break;

                        // Centre starts from the same guess as Right; the two differ only in the
                        // correction applied after the chunks are laid out.
                        case Justification.Right:
                        case Justification.Centre:
                            position.X = startPosition.X - lineLength.X;
                            break;

                    }

                    
                    // The '|' signs are only separators and produce no pieces. Two bars in a row
                    // give an empty chunk, which becomes a zero-width text piece.
                    string[] chunks = theLine.Split('|');

                    // xtotal adds up the real drawn width of the line's pieces, icons at texture
                    // width and text at measured width, for the justification correction below.
                    float xtotal = 0;
                    var lineComponents = new List<TextComponent>(10);

                    foreach (string chunk in chunks)
                    {
                        // Each button tag makes a piece that keeps its Buttons value, so
                        // BeNotifiedButtonJustPressed can find it later. The icon is placed at the
                        // current X and takes the line's height.
                        if (chunk == "(A)")
                        {
                            Texture2D icon = icons["textures/buttons/buttona"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _button = Buttons.A, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(B)")
                        {
                            Texture2D icon = icons["textures/buttons/buttonb"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _button = Buttons.B, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(X)")
                        {
                            Texture2D icon = icons["textures/buttons/buttonx"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _button = Buttons.X, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Y)")
                        {
                            Texture2D icon = icons["textures/buttons/buttony"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _button = Buttons.Y, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(RB)")
                        {
                            Texture2D icon = icons["textures/buttons/buttonrb"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _button = Buttons.RightShoulder, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(LB)")
                        {
                            Texture2D icon = icons["textures/buttons/buttonlb"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _button = Buttons.LeftShoulder, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Back)")
                        {
                            Texture2D icon = icons["textures/buttons/buttonback"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _button = Buttons.Back, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Start)")
                        {
                            Texture2D icon = icons["textures/buttons/buttonstart"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _button = Buttons.Start, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Attack)")
                        {
                            // The game-symbol tags from here to "(Stack)" set no button, so a
                            // button press never makes them flash.
                            Texture2D icon = icons["textures/buttons/sword"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Defense)")
                        {
                            Texture2D icon = icons["textures/buttons/shield"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Movement)")
                        {
                            Texture2D icon = icons["textures/buttons/movement"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Gold)")
                        {
                            Texture2D icon = icons["textures/buttons/gold"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Men)")
                        {
                            Texture2D icon = icons["textures/buttons/men"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk == "(Stack)")
                        {
                            Texture2D icon = icons["textures/buttons/stack"];
                            lineComponents.Add(new TextComponent() { _icon = icon, _position = position, _text = string.Empty, _height = lineLength.Y, _width = icon.Width });
                            position.X += icon.Width;
                            xtotal += icon.Width;
                        }
                        else if (chunk.Length > 7  &&  chunk.Substring(0,7) == "(Color.")
                        {
                            // The "(Color." prefix and the last character are cut off, so
                            // "(Color.Red)" looks up "Red". The colour applies only to text pieces
                            // that follow; icons ignore it.
                            overrideLabelColor = ColorFromName(chunk.Substring(7, chunk.Length - 8 ));
                        }
                        else if (chunk == "\t")
                        {
                            // moves position to next tab stop ie multiple of width of a tab
                            Vector2 tabLength = font.MeasureString("\t");
                            // r is how far X sits past the last tab stop, truncated to a whole
                            // number. With a tab width of 32, X = 70 gives r = 6 and a 26-pixel
                            // step to 96. X = 64 gives r = 0, and a full 32-pixel step is taken.
                            int r = (int)(Math.Abs(position.X % tabLength.X));
                            if (r == 0)
                            {
                                position.X += tabLength.X;
                                xtotal += tabLength.X;
                            }
                            else
                            {
                                position.X += tabLength.X - r;
                                xtotal += tabLength.X - r;
                            }
                        }
                        else
                        {
                            // A plain text chunk keeps its surrounding spaces, because only the
                            // whole line was trimmed, so "Press " and " now" keep the gaps around
                            // an icon.
                            Vector2 chunkLength = font.MeasureString(chunk);
                            lineComponents.Add(new TextComponent() { 
                                _icon = null, 
                                _position = position, 
                                _text = chunk, 
                                _height = lineLength.Y, 
                                _width = chunkLength.X,
                                _overrideColor = overrideLabelColor
                            });
                            position.X += chunkLength.X;
                            xtotal += chunkLength.X;
                        }
                    }

                    // The pieces were placed from start - lineLength.X, where lineLength counts
                    // the markup. Adding lineLength.X - xtotal moves them so they start at start -
                    // xtotal. For example, with start 1000, raw width 260 and real width 200, they
                    // first begin at 740, then shift by 60 to 800 and end at 1000.
                    switch (justify)
                    {
                        case Justification.Right:
                            float xHack = lineLength.X - xtotal;
                            foreach (TextComponent tc in lineComponents)
                            {
                                tc._position.X += xHack;
                                components.Add(tc);
                            }
                            break;
                        case Justification.Centre:
                            // The right-justify shift plus half the real width puts the line's
                            // centre on the start X. With start 1000, raw width 260 and real width
                            // 200, the pieces shift by 160, from 740 to 900, and span 900 to 1100.
                            float xHack2 = (lineLength.X - xtotal) + xtotal / 2;
                            foreach (TextComponent tc in lineComponents)
                            {
                                tc._position.X += xHack2;
                                components.Add(tc);
                            }
                            break;
                        // Left-justified pieces were already placed from startPosition.X, so they
                        // need no correction.
                        case Justification.Left:
                            foreach (TextComponent tc in lineComponents)
                            {
                                components.Add(tc);
                            }
                            break;
                    }

                    // Line height comes from the measured line, or from "Wj" when the line is
                    // blank, so lines stack without overlap.
                    position.Y += lineLength.Y;
                }

            }

            // Shadow positions are taken from the final, justified positions. They must exist
            // before a piece is drawn with RenderShadow.Render.
            foreach (TextComponent tc in components)
                tc.generateShadowCoordinates();
        }

        /// <summary>
        /// Maps a colour name to the XNA Color of the same name. The match is exact and
        /// case-sensitive, so "red" or "Red " falls through to the default.
        /// </summary>
        private static Color? ColorFromName(string p)
        {
            
            switch(p)
            {
                case "AliceBlue": return Color.AliceBlue;
		        case "AntiqueWhite" : return Color.AntiqueWhite;
		        case "Aqua" : return Color.Aqua;
		        case "Aquamarine" : return Color.Aquamarine;
		        case "Azure" : return Color.Azure;
		        case "Beige" : return Color.Beige;
		        case "Bisque" : return Color.Bisque;
		        case "Black" : return Color.Black;
		        case "BlanchedAlmond" : return Color.BlanchedAlmond;
		        case "Blue" : return Color.Blue;
		        case "BlueViolet" : return Color.BlueViolet;
		        case "Brown" : return Color.Brown;
		        case "BurlyWood" : return Color.BurlyWood;
		        case "CadetBlue" : return Color.CadetBlue;
		        case "Chartreuse" : return Color.Chartreuse;
		        case "Chocolate" : return Color.Chocolate;
		        case "Coral" : return Color.Coral;
		        case "CornflowerBlue" : return Color.CornflowerBlue;
		        case "Cornsilk" : return Color.Cornsilk;
		        case "Crimson" : return Color.Crimson;
		        case "Cyan" : return Color.Cyan;
		        case "DarkBlue" : return Color.DarkBlue;
		        case "DarkCyan" : return Color.DarkCyan;
		        case "DarkGoldenrod" : return Color.DarkGoldenrod;
		        case "DarkGray" : return Color.DarkGray;
		        case "DarkGreen" : return Color.DarkGreen;
		        case "DarkKhaki" : return Color.DarkKhaki;
		        case "DarkMagenta" : return Color.DarkMagenta;
		        case "DarkOliveGreen" : return Color.DarkOliveGreen;
		        case "DarkOrange" : return Color.DarkOrange;
		        case "DarkOrchid" : return Color.DarkOrchid;
		        case "DarkRed" : return Color.DarkRed;
		        case "DarkSalmon" : return Color.DarkSalmon;
		        case "DarkSeaGreen" : return Color.DarkSeaGreen;
		        case "DarkSlateBlue" : return Color.DarkSlateBlue;
		        case "DarkSlateGray" : return Color.DarkSlateGray;
		        case "DarkTurquoise" : return Color.DarkTurquoise;
		        case "DarkViolet" : return Color.DarkViolet;
		        case "DeepPink" : return Color.DeepPink;
		        case "DeepSkyBlue" : return Color.DeepSkyBlue;
		        case "DimGray" : return Color.DimGray;
		        case "DodgerBlue" : return Color.DodgerBlue;
		        case "Firebrick" : return Color.Firebrick;
		        case "FloralWhite" : return Color.FloralWhite;
		        case "ForestGreen" : return Color.ForestGreen;
		        case "Fuchsia" : return Color.Fuchsia;
		        case "Gainsboro" : return Color.Gainsboro;
		        case "GhostWhite" : return Color.GhostWhite;
		        case "Gold" : return Color.Gold;
		        case "Goldenrod" : return Color.Goldenrod;
		        case "Gray" : return Color.Gray;
		        case "Green" : return Color.Green;
		        case "GreenYellow" : return Color.GreenYellow;
		        case "Honeydew" : return Color.Honeydew;
		        case "HotPink" : return Color.HotPink;
		        case "IndianRed" : return Color.IndianRed;
		        case "Indigo" : return Color.Indigo;
		        case "Ivory" : return Color.Ivory;
		        case "Khaki" : return Color.Khaki;
		        case "Lavender" : return Color.Lavender;
		        case "LavenderBlush" : return Color.LavenderBlush;
		        case "LawnGreen" : return Color.LawnGreen;
		        case "LemonChiffon" : return Color.LemonChiffon;
		        case "LightBlue" : return Color.LightBlue;
		        case "LightCoral" : return Color.LightCoral;
		        case "LightCyan" : return Color.LightCyan;
		        case "LightGoldenrodYellow" : return Color.LightGoldenrodYellow;
		        case "LightGray" : return Color.LightGray;
		        case "LightGreen" : return Color.LightGreen;
		        case "LightPink" : return Color.LightPink;
		        case "LightSalmon" : return Color.LightSalmon;
		        case "LightSeaGreen" : return Color.LightSeaGreen;
		        case "LightSkyBlue" : return Color.LightSkyBlue;
		        case "LightSlateGray" : return Color.LightSlateGray;
		        case "LightSteelBlue" : return Color.LightSteelBlue;
		        case "LightYellow" : return Color.LightYellow;
		        case "Lime" : return Color.Lime;
		        case "LimeGreen" : return Color.LimeGreen;
		        case "Linen" : return Color.Linen;
		        case "Magenta" : return Color.Magenta;
		        case "Maroon" : return Color.Maroon;
		        case "MediumAquamarine" : return Color.MediumAquamarine;
		        case "MediumBlue" : return Color.MediumBlue;
		        case "MediumOrchid" : return Color.MediumOrchid;
		        case "MediumPurple" : return Color.MediumPurple;
		        case "MediumSeaGreen" : return Color.MediumSeaGreen;
		        case "MediumSlateBlue" : return Color.MediumSlateBlue;
		        case "MediumSpringGreen" : return Color.MediumSpringGreen;
		        case "MediumTurquoise" : return Color.MediumTurquoise;
		        case "MediumVioletRed" : return Color.MediumVioletRed;
		        case "MidnightBlue" : return Color.MidnightBlue;
		        case "MintCream" : return Color.MintCream;
		        case "MistyRose" : return Color.MistyRose;
		        case "Moccasin" : return Color.Moccasin;
		        case "NavajoWhite" : return Color.NavajoWhite;
		        case "Navy" : return Color.Navy;
		        case "OldLace" : return Color.OldLace;
		        case "Olive" : return Color.Olive;
		        case "OliveDrab" : return Color.OliveDrab;
		        case "Orange" : return Color.Orange;
		        case "OrangeRed" : return Color.OrangeRed;
		        case "Orchid" : return Color.Orchid;
		        case "PaleGoldenrod" : return Color.PaleGoldenrod;
		        case "PaleGreen" : return Color.PaleGreen;
		        case "PaleTurquoise" : return Color.PaleTurquoise;
		        case "PaleVioletRed" : return Color.PaleVioletRed;
		        case "PapayaWhip" : return Color.PapayaWhip;
		        case "PeachPuff" : return Color.PeachPuff;
		        case "Peru" : return Color.Peru;
		        case "Pink" : return Color.Pink;
		        case "Plum" : return Color.Plum;
		        case "PowderBlue" : return Color.PowderBlue;
		        case "Purple" : return Color.Purple;
		        case "Red" : return Color.Red;
		        case "RosyBrown" : return Color.RosyBrown;
		        case "RoyalBlue" : return Color.RoyalBlue;
		        case "SaddleBrown" : return Color.SaddleBrown;
		        case "Salmon" : return Color.Salmon;
		        case "SandyBrown" : return Color.SandyBrown;
		        case "SeaGreen" : return Color.SeaGreen;
		        case "SeaShell" : return Color.SeaShell;
		        case "Sienna" : return Color.Sienna;
		        case "Silver" : return Color.Silver;
		        case "SkyBlue" : return Color.SkyBlue;
		        case "SlateBlue" : return Color.SlateBlue;
		        case "SlateGray" : return Color.SlateGray;
		        case "Snow" : return Color.Snow;
		        case "SpringGreen" : return Color.SpringGreen;
		        case "SteelBlue" : return Color.SteelBlue;
		        case "Tan" : return Color.Tan;
		        case "Teal" : return Color.Teal;
		        case "Thistle" : return Color.Thistle;
		        case "Tomato" : return Color.Tomato;
		        case "Transparent" : return Color.Transparent;
		        case "Turquoise" : return Color.Turquoise;
		        case "Violet" : return Color.Violet;
		        case "Wheat" : return Color.Wheat;
		        case "White" : return Color.White;
		        case "WhiteSmoke" : return Color.WhiteSmoke;
		        case "Yellow" : return Color.Yellow;
		        case "YellowGreen" : return Color.YellowGreen;
                // An unknown or empty name gives white rather than null, so a mistyped colour tag
                // still draws in a visible colour.
                default : 
            return Color.White;
            }
            
        }

        /// <summary>
        /// Only drops references. Textures loaded through a ContentManager stay owned by that
        /// manager and are freed when it unloads, not here.
        /// </summary>
        public void Dispose()
        {
            _microhelpbackground = null;
            _font = null;
            _icons = null;
            
        }

        /// <summary>
        /// One drawable piece of a laid-out line: an icon when _icon is set, otherwise a run of
        /// text. Fields are public so the layout code can shift _position after the piece is built.
        /// </summary>
        public class TextComponent
        {
            public Texture2D _icon;
            public string _text;
            public Vector2 _position;
            /// <summary>
            /// Three points one pixel below the text, at X - 1, X and X + 1. They are filled by
            /// generateShadowCoordinates and stay null until it is called.
            /// </summary>
            public Vector2[] _shadowPosition;
            public Buttons _button;
            /// <summary>
            /// Game time in seconds of the last matching button press. Icon pieces draw a cyan
            /// overlay for 0.1 seconds after it.
            /// </summary>
            public double _pressedAtTime;
            public float _height;
            public float _width;
            public Color? _overrideColor;

            /// <summary>
            /// Must be called again after _position changes, because the shadow points are copies
            /// taken from the position at that moment.
            /// </summary>
            public void generateShadowCoordinates()
            {
                _shadowPosition = new Vector2[3];
                _shadowPosition[0] = new Vector2(_position.X + 1, _position.Y + 1);
                _shadowPosition[1] = new Vector2(_position.X, _position.Y + 1);
                _shadowPosition[2] = new Vector2(_position.X - 1, _position.Y + 1);
            }

            public enum RenderShadow
            {
                Render,
                DoNotRender
            }

            internal void Draw(GameTime gameTime, SpriteBatch spriteBatch, SpriteFont font, Color mainColour, Color shadowColour, RenderShadow render)
            {
                DrawWithOffset(gameTime, spriteBatch, font, mainColour, shadowColour, render, Vector2.Zero);
            }

            /// <summary>
            /// Draws the piece moved by offset. Icons are drawn plain, with a second cyan pass
            /// during the flash window; text gets optional shadows first and then the main pass on
            /// top.
            /// </summary>
            internal void DrawWithOffset(GameTime gameTime, SpriteBatch spriteBatch, SpriteFont font, Color mainColour, Color shadowColour, RenderShadow render, Vector2 offset)
            {
                if (_icon != null)
                {
                    spriteBatch.Draw(_icon, _position + offset, Color.White);

                    // For example, with a press stamped at 12.00 seconds, the cyan pass is drawn
                    // on frames before 12.10 seconds and stops after that.
                    if (gameTime.TotalGameTime.TotalSeconds < _pressedAtTime + 0.1)
                    {
                        spriteBatch.Draw(_icon, _position + offset, Color.Cyan);
                    }
                }
                else
                {
                    // Shadows are drawn before the main text so the text covers them; this reads
                    // _shadowPosition, so it requires generateShadowCoordinates to have run.
                    if (render == RenderShadow.Render)
                        for (int i = 0; i != _shadowPosition.Length; ++i)
                            spriteBatch.DrawString(font, _text, _shadowPosition[i] + offset, shadowColour);

                    // A colour set by a "(Color.Name)" tag takes priority over the caller's main
                    // colour; the shadow colour is not affected.
                    if (_overrideColor != null)
                        spriteBatch.DrawString(font, _text, _position + offset, _overrideColor.Value);
                    else
                        spriteBatch.DrawString(font, _text, _position + offset, mainColour);
                }
            }
        }
        #endregion

        /// <summary>
        /// Stamps the current game time on every first-line piece whose Buttons value matches,
        /// which starts the icon's flash in DrawWithOffset. Only the first line is searched, and
        /// setText must have run first, since _components is null until then.
        /// </summary>
        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            foreach (TextComponent tc in _components)
            {
                if (tc._button == buttons)
                {
                    tc._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
                }
            }
        }

        /// <summary>
        /// Setting a font also sets the gap between the two help lines to that font's "Wj" height.
        /// Set it before setText or setTextLineTwo, because both lay text out with it.
        /// </summary>
        public SpriteFont Font
        {
            get { return _font; }
            set
            {
                _font = value;
                _lineHeightOffset = _font.MeasureString("Wj").Y;
            }
        }

        public enum Justification
        {
            Left,
            Right,
            Centre
        }

        /// <summary>
        /// Fits the background rectangle to the first line's pieces, keeping its right edge and top
        /// fixed. X moves left to the leftmost piece, and the height reaches down to the lowest
        /// piece Y plus one line height. For example, with Right 1200, Top 600, pieces starting at
        /// X 950 and the lowest at Y 624 with line height 24, the result is X 950, Y 600, width 250
        /// and height 48.
        /// </summary>
        internal void autoResizeRectangle()
        {
            // Both points start at the top-right corner. bottomRight stays fixed as that corner,
            // while topLeft collects the smallest X and the largest bottom Y.
            Vector2 topLeft = new Vector2(_microhelpbackgroundRect.Right, _microhelpbackgroundRect.Top);
            Vector2 bottomRight = new Vector2(_microhelpbackgroundRect.Right, _microhelpbackgroundRect.Top);

            // Only the first line's pieces are scanned, and the list must be non-null, so setText
            // has to have run first.
            foreach (TextComponent tc in _components)
            {
                if (tc._position.X < topLeft.X)
                    topLeft.X = tc._position.X;

                // A piece's bottom is taken as its Y plus the line-two gap, which equals one font
                // line height once Font has been set.
                if (tc._position.Y + _lineHeightOffset > topLeft.Y)
                    topLeft.Y = tc._position.Y + _lineHeightOffset;
            }

            // The float edges are cut to whole pixels when stored in the Rectangle.
            _microhelpbackgroundRect.X = (int)topLeft.X;
            _microhelpbackgroundRect.Y = (int)bottomRight.Y;
            _microhelpbackgroundRect.Width = (int)(bottomRight.X - topLeft.X);
            _microhelpbackgroundRect.Height = (int)(topLeft.Y - bottomRight.Y);
        }

        internal string lineTwoText()
        {
            return _text2;
        }

#region Non Standard (no Big version) icons
        /// <summary>
        /// Loads unit, building and other game textures into the given dictionary. Entries passed
        /// true also load a companion asset whose name has "_big" added; both keys must exist as
        /// content, or the load throws.
        /// </summary>
        internal static void addNonStandardIconsToDictionary(ContentManager content, Dictionary<string, Texture2D> icons, IStandardIconProvider sip)
        {

            addTextureToIcons(content, icons, "textures/icons/spearmen", true);
            addTextureToIcons(content, icons, "textures/icons/mountedknight", true);
            addTextureToIcons(content, icons, "textures/icons/levy", true);

            addTextureToIcons(content, icons, "textures/icons/monk", false);
            addTextureToIcons(content, icons, "textures/icons/tower", false);
            addTextureToIcons(content, icons, "textures/icons/village", true);
            addTextureToIcons(content, icons, "textures/icons/scouts", true);
            addTextureToIcons(content, icons, "textures/icons/zspearmen", true);
            addTextureToIcons(content, icons, "textures/icons/town", true);

            addTextureToIcons(content, icons, "textures/icons/wolves", true);
            addTextureToIcons(content, icons, "textures/icons/archers", true);
            addTextureToIcons(content, icons, "textures/icons/sarchers", true);
            addTextureToIcons(content, icons, "textures/icons/footknight", true);
            addTextureToIcons(content, icons, "textures/icons/wraith", true);
            addTextureToIcons(content, icons, "textures/icons/paladin", true);
            addTextureToIcons(content, icons, "textures/icons/spider", true);
            addTextureToIcons(content, icons, "textures/icons/bat", true);
            addTextureToIcons(content, icons, "textures/icons/vampire", true);

            addTextureToIcons(content, icons, "textures/icons/armourer", false);
            addTextureToIcons(content, icons, "textures/icons/castle", false);
            addTextureToIcons(content, icons, "textures/icons/church", false);
            addTextureToIcons(content, icons, "textures/icons/churchupgradeicon", false);
            addTextureToIcons(content, icons, "textures/icons/fletcher", false);
            addTextureToIcons(content, icons, "textures/icons/garrison", false);
            addTextureToIcons(content, icons, "textures/icons/monastery", false);
            addTextureToIcons(content, icons, "textures/icons/pallisade", false);
            addTextureToIcons(content, icons, "textures/icons/pallisadeupgradeicon", false);
            addTextureToIcons(content, icons, "textures/icons/cavalryyard", false);
            addTextureToIcons(content, icons, "textures/icons/stable", false);
            addTextureToIcons(content, icons, "textures/icons/tavern", false);
            addTextureToIcons(content, icons, "textures/icons/temple", false);
            addTextureToIcons(content, icons, "textures/icons/tavernupgradeicon", false);
            addTextureToIcons(content, icons, "textures/icons/windmill", false);
            addTextureToIcons(content, icons, "textures/icons/windmillupgradeicon", false);

            addTextureToIcons(content, icons, "textures/icons/blank", false);
            addTextureToIcons(content, icons, "textures/icons/arrow", false);
            addTextureToIcons(content, icons, "textures/icons/skull", false);
            addTextureToIcons(content, icons, "textures/icons/blood", false);

            addTextureToIcons(content, icons, "textures/controls/checked", false);
            addTextureToIcons(content, icons, "textures/controls/crossed", false);

            addTextureToIcons(content, icons, "textures/dice", false);

            addTextureToIcons(content, icons, "textures/controls/attackanimationbackground", false);
            addTextureToIcons(content, icons, "textures/controls/attackanimationbackgrounddesert", false);
            addTextureToIcons(content, icons, "textures/controls/attackanimationbackgroundforest", false);
            addTextureToIcons(content, icons, "textures/controls/attackanimationbackgroundbarrow", false);
        }
#endregion
#region Many standard stock icons (buttons etc)
        /// <summary>
        /// Fills the dictionary with the stock button and game-symbol textures that
        /// componentiseText looks up by exact key. Calling it twice on the same dictionary throws
        /// on the first repeated key.
        /// </summary>
        internal static void addIconsToDictionary(ContentManager content, Dictionary<string, Texture2D> icons, IStandardIconProvider sip)
        {
            // A null provider is allowed and simply adds nothing extra before the stock set.
            if (sip != null)
                sip.addTexturesToIconsCollection(content, icons);

            

            // These keys must match the strings used in componentiseText exactly; any tag there
            // whose texture is missing from this list throws when that tag is laid out.
            addTextureToIcons(content, icons, "textures/buttons/buttona", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonx", false);
            addTextureToIcons(content, icons, "textures/buttons/buttony", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonb", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonrb", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonlb", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonback", false);
            addTextureToIcons(content, icons, "textures/buttons/buttondpadleft", false);
            addTextureToIcons(content, icons, "textures/buttons/buttondpadright", false);
            addTextureToIcons(content, icons, "textures/buttons/buttondpadup", false);
            addTextureToIcons(content, icons, "textures/buttons/buttondpaddown", false);

            addTextureToIcons(content, icons, "textures/buttons/sword", false);
            addTextureToIcons(content, icons, "textures/buttons/shield", false);
            addTextureToIcons(content, icons, "textures/buttons/movement", false);
            addTextureToIcons(content, icons, "textures/buttons/buttonstart", false);
            addTextureToIcons(content, icons, "textures/buttons/gold", false);
            addTextureToIcons(content, icons, "textures/buttons/men", false);
            addTextureToIcons(content, icons, "textures/buttons/stack", false);

        }

        /// <summary>
        /// The asset name is also the dictionary key. Dictionary.Add throws if the key is already
        /// present, so each path may be added only once per dictionary.
        /// </summary>
        public static void addTextureToIcons(ContentManager content, Dictionary<string, Texture2D> icons, string p, bool addBigVersion)
        {
            icons.Add(p, content.Load<Texture2D>(p));
            // The big version's key is the same name with "_big" added, so callers look it up by
            // adding the same suffix to the base path.
            if (addBigVersion)
            {
                string key = p + "_big";
                icons.Add(key, content.Load<Texture2D>(key));
            }
        }
#endregion
    }
}
