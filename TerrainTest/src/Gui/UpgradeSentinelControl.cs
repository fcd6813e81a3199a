/*
 * Runs a modal upgrade screen for the local player's sentinel: four slots (two weapons, torso,
 * drive) on the left, a submenu of researched replacement parts, and purchases paid from the
 * global "BuildPoints" integer. Activate must run before Draw or input handling, because it
 * fetches the sentinel, fills _currentItem, and builds the summary text, possible-upgrade lists
 * and preview models that those paths index by slot. Font and Icons must be assigned before
 * Activate, since the text builders use them. Each frame, DrawCurrentItemRenderTarget and
 * DrawSentinelRenderTarget fill off-screen targets, and then Draw composes them with a sprite
 * batch. Activate pauses the simulation, and Enable(false) restores its saved activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

using TomlinCraftEngine.Sound;

using MultiTerrain.Render;
using MultiTerrain.Log;


namespace TerrainTest.Gui
{
    /// <summary>
    /// Slot-indexed arrays (_possibleUpgrades, _summaryComponents, _models, _currentItem,
    /// _possibleUpgradeTexture) all use index 0 for Weapon 1, 1 for Weapon 2, 2 for Torso and 3 for
    /// Drive, and _selectionIndex selects among them.
    /// </summary>
    class UpgradeSentinelControl : IGuiControl, IDisposable
    {
        /// <summary>
        /// MAX is not a selectable mode. It is the count that sizes _modeIcon, and it drives the
        /// loop that loads textures upgrade_mode_icon0 and upgrade_mode_icon1.
        /// </summary>
        public enum Mode
        {
            SelectUpgrades   = 0,
            SelectResearch   = 1,
            MAX              = 2
        };
        private const int yGap = 80;

        private bool   _enabled = true;
        private bool   _active;
        Vector2 _position;

        Vector2 _bannerLocation;
        Vector2 _sentinelRenderPosition;
        Vector2 _upgradeDisplayBasePosition, _submenuUpgradeDisplayBasePosition;
        Vector2 _iconLocation, _titleLocation;
        Vector2 _currentItemRenderPosition;
        /// <summary>
        /// _selectionIndex ranges 0..3 over the slots. _selectionSubIndex indexes
        /// _possibleUpgrades[_selectionIndex] while the submenu is open, and is -1 while focus is
        /// on the slot list.
        /// </summary>
        int _selectionIndex = 0, _selectionSubIndex = -1;
        /// <summary>
        /// True while the slot list has focus; false while the submenu of purchasable parts is
        /// open. It decides whether up/down moves the slot or the submenu row.
        /// </summary>
        bool _inLeftNavigation = true;

        /// <summary>
        /// Keyed by texture asset path; the draw code looks up "textures/buttons/buttona" and
        /// "textures/buttons/buttonx", so both keys must be present. The whole dictionary is also
        /// passed to componentiseText.
        /// </summary>
        public Dictionary<string, Texture2D> Icons
        {
            set { _icons = value; }
        }

        Texture2D _background, _submenuBackground;
        Texture2D _title;
        Texture2D _infoPane;
        Texture2D _highlight, _blank,_blankSelectionSurround, _healthBar;
        Texture2D _selectionButton;
        Texture2D[] _modeIcon;
        Texture2D[] _selectionZone;
        Rectangle _targetBackground, _submenuRectangle;
        Vector2 _targetBackgroundTitle;

        Vector2[] _selectionZonePosition;
        /// <summary>
        /// Measured from "Weapon 2:" in BuildSummaryComponents, and used as the fixed size of the
        /// slot highlight bar, so every slot's highlight has the same width.
        /// </summary>
        Vector2 _maxMenulineSize;


        /// <summary>
        /// Source window into the _highlight texture, slid down one pixel per frame by
        /// moveHighlightRectangle to animate the bar.
        /// </summary>
        Rectangle _highlightRectangle;
        SpriteFont _font;

        Color _selectionColor = Color.Gold;
        Color _errorColor     = Color.Salmon;
        Color _mainTextColor  = Color.LightGray;
        Color _promptColor    = Color.LightGray;

        /// <summary>
        /// Current and previous states are kept so buttonJustPressed and keyJustPressed can detect
        /// transitions rather than held buttons.
        /// </summary>
        GamePadState _current, _previous;
        KeyboardState _currentKeyState, _previousKeyState;

        MicroHelpControl _microhelp;
        IGuiControl _cameFrom;
        String _microHelpLineTwoText;
        /// <summary>
        /// One component list per slot, rebuilt by BuildSummaryComponents. Its Length of 4 is also
        /// the upper bound when moving the slot selection.
        /// </summary>
        List<MicroHelpControl.TextComponent>[] _summaryComponents;
        List<MicroHelpControl.TextComponent> _buildPointsComponents;

        MultiTerrain.Log.DesiredUserMessage _currentDesiredMessage;

        SoundEffect _sound;
        Dictionary<String, Texture2D> _icons;
        ContentManager _content;
        SimManager _simulation;

        /// <summary>
        /// Game time of the last directional poll. Up/down input is read at most once per 0.2
        /// seconds.
        /// </summary>
        TimeSpan _lastUpdateTime;

        // sound effects
        SoundEffect _menuHighlight, _menuSelect, _menuError, _menuPurchase;

        ResearchTree _researchTree;
        private Mode _mode;
        /// <summary>
        /// Per-slot lists of parts offered in the submenu, rebuilt from the research tree by
        /// ResetPossibleUpgrades after each Activate and purchase.
        /// </summary>
        List<ResearchTree.ResearchItem>[] _possibleUpgrades;
        /// <summary>
        /// Per-slot research item currently fitted, or null where no tree entry matches. It is
        /// filled as a side effect of BuildSummaryComponents, and loadCurrentItemModels reads it.
        /// </summary>
        List<ResearchTree.ResearchItem> _currentItem;
        /// <summary>
        /// One preview model per slot, with null entries kept so list positions stay aligned with
        /// _selectionIndex.
        /// </summary>
        List<SimpleModel> _models;
        /// <summary>
        /// Display textures parallel to _possibleUpgrades, so entry i of each list describes the
        /// same part.
        /// </summary>
        List<Texture2D>[] _possibleUpgradeTexture;
        /// <summary>
        /// Simulation Active flag saved by Activate, and written back when Enable(false) closes the
        /// screen.
        /// </summary>
        bool _simulationCurrentActivity;

        /// <summary>
        /// Both targets are 256x256 with a depth-stencil buffer so 3D models can be drawn into
        /// them; setupCoordinates reads their size for layout.
        /// </summary>
        private RenderTarget2D _sentinelRender, _currentItemRender;
        RenderTarget2D _shadowRenderTarget;
        GraphicsDevice _device;

        LogSentinel _sentinel;
               
        /// <summary>
        /// loadContent must run before setupCoordinates, because the layout reads the background,
        /// title, mode icon and render-target sizes that loadContent creates.
        /// </summary>
        public UpgradeSentinelControl(GraphicsDevice graphics, ContentManager content, SimManager sim)
        {
            _device = graphics;
            _simulation = sim;
            loadContent(content);
            setupCoordinates();

            _researchTree = new ResearchTree();

            _researchTree.BuildDefaultTree();
            // The simulation receives the default tree by ref and may adjust or replace it before
            // any menu uses it.
            sim.OverrideResearchTreeSettings(ref _researchTree);

            _mode = Mode.SelectUpgrades;
        }
        /// <summary>
        /// Lays out the screen around the title-safe centre. Example: with centre (640,360) and an
        /// 800x600 background, the background rectangle is (240,60,800,600), the banner sits at
        /// (272,92), and the sentinel preview sits at x = 240+800-256-32 = 752, y = 92+64 = 156.
        /// </summary>
        private void setupCoordinates()
        {
            _targetBackground = new Rectangle(
                _device.Viewport.TitleSafeArea.Center.X - _background.Width / 2,
                _device.Viewport.TitleSafeArea.Center.Y - _background.Height / 2,
                _background.Width,
                _background.Height);
            _submenuRectangle = new Rectangle(
                _device.Viewport.TitleSafeArea.Center.X - _submenuBackground.Width / 2,
                _device.Viewport.TitleSafeArea.Center.Y - _submenuBackground.Height / 2,
                _submenuBackground.Width,
                _submenuBackground.Height);
            // A 64x32 window into _highlight starting at x 96, y 0; only its Y changes afterwards.
            _highlightRectangle = new Rectangle(96, 0, 64, 32);
            _bannerLocation = new Vector2(_targetBackground.X + 32f, _targetBackground.Y + 32f);
            _sentinelRenderPosition = new Vector2((_targetBackground.Right - _sentinelRender.Width - 32f), _bannerLocation.Y + 64f);
            // The title texture sits above the background: its top is the background top minus the
            // title height minus 16 pixels.
            _targetBackgroundTitle = new Vector2(
                _targetBackground.X ,
                _targetBackground.Y - _title.Height - 16f);

            _iconLocation = new Vector2(
                _targetBackgroundTitle.X + 32,
                _targetBackgroundTitle.Y + 32);
            // Title text starts right of the mode icon; icon 0's width is used whatever the mode.
            _titleLocation = new Vector2(_iconLocation.X + _modeIcon[0].Width, _iconLocation.Y);

            // All four zone offsets are zero, so every zone texture is drawn at the sentinel
            // preview's top-left and the zones stack on the same spot.
            _selectionZonePosition = new Vector2[4];
            _selectionZonePosition[0] = new Vector2(0, 0);
            _selectionZonePosition[1] = new Vector2(0, 0);
            _selectionZonePosition[2] = new Vector2(0, 0);
            _selectionZonePosition[3] = new Vector2(0, 0);
            // The 256x256 item preview is centred on the title-safe area by subtracting half its
            // size (128) from each axis.
            _currentItemRenderPosition = new Vector2(_device.Viewport.TitleSafeArea.Center.X - 128, _device.Viewport.TitleSafeArea.Center.Y - 128);
            _submenuUpgradeDisplayBasePosition = new Vector2(
                _submenuRectangle.X + 32,
                _submenuRectangle.Y + 32);
        }
        /// <summary>
        /// Slides the highlight source window down one pixel per call and wraps to the top.
        /// Example: with a 128-pixel-tall texture, Y runs 0..95, and at Y = 96 the bottom reaches
        /// 128, so it resets to 0. It is called once per DrawUpgradeMenuItems, so the animation
        /// speed follows the frame rate.
        /// </summary>
        private void moveHighlightRectangle()
        {
            _highlightRectangle.Y += 1;
            if (_highlightRectangle.Bottom >= _highlight.Height)
                _highlightRectangle.Y = 0;
        }

        /// <summary>
        /// Loads every texture and sound the screen uses and creates its render targets. The
        /// ContentManager is kept for later model and upgrade-texture loads.
        /// </summary>
        private void loadContent(ContentManager content)
        {
            _content = content;
            _background = content.Load<Texture2D>("textures/controls/upgradebackground");
            _submenuBackground = content.Load<Texture2D>("textures/controls/submenubackground");
            _title = content.Load<Texture2D>("textures/controls/upgradebackgroundtitle");
            _infoPane = content.Load<Texture2D>("textures/controls/infopane");
            _highlight = content.Load<Texture2D>("textures/controls/highlight");
            _blank = content.Load<Texture2D>("textures/icons/blank");
            _blankSelectionSurround = content.Load<Texture2D>("textures/icons/blankselectionsurround");
            _selectionButton = content.Load<Texture2D>("textures/controls/selectionbutton");
            _healthBar = _blank;

            // One icon per mode, stored at the index equal to the mode's enum value, so
            // _modeIcon[(int)_mode] picks the current one.
            _modeIcon = new Texture2D[(int)Mode.MAX];
            for (int it = 0; it != (int)Mode.MAX; ++it)
                _modeIcon[it] = content.Load<Texture2D>(string.Format("textures/controls/upgrade_mode_icon{0}", it));

            // The four zone textures share index with the slots, so zone i is tinted when slot i
            // is selected.
            _selectionZone = new Texture2D[4];
            for (int it = 0; it != _selectionZone.Length; ++it)
                _selectionZone[it] = content.Load<Texture2D>(string.Format("textures/controls/upgrade_sentinel_zones{0}", it));

            _menuHighlight = content.Load<SoundEffect>("sounds/menu_highlight");
            _menuSelect    = content.Load<SoundEffect>("sounds/menu_select");
            _menuError     = content.Load<SoundEffect>("sounds/UI_Misc20");
            _menuPurchase  = content.Load<SoundEffect>("sounds/menu_purchase");

            _sentinelRender = new RenderTarget2D(_device, 256, 256, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            _currentItemRender = new RenderTarget2D(_device, 256, 256, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            // The shadow target uses a single-float surface; it is handed to each preview model
            // and cleared before the item preview draws.
            _shadowRenderTarget = new RenderTarget2D(_device, 256, 256, false, SurfaceFormat.Single, DepthFormat.Depth24);
        }


        /// <summary>
        /// Begins and ends its own sprite batch, so the caller must not already be inside
        /// Begin/End. The background is drawn first so everything else layers on top.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
        {
            spriteBatch.Begin();
            spriteBatch.Draw(_background, _targetBackground, Color.White);
            if (_mode == Mode.SelectUpgrades)
            {
                DrawUpgrades(gameTime, spriteBatch);
            }
            else
            {
                DrawResearch(gameTime, spriteBatch);
            }
            spriteBatch.End();
        }

        private void DrawResearch(GameTime gameTime, SpriteBatch spriteBatch)
        {
        }

        /// <summary>
        /// Reads BuildPoints fresh every frame, so affordability shown in the submenu follows any
        /// change to the stored value. Draw order sets layering: title, mode icon, build points,
        /// sentinel preview, zones, slot list, then the submenu on top.
        /// </summary>
        private void DrawUpgrades(GameTime gameTime, SpriteBatch spriteBatch)
        {
            Vector2 ypos = _bannerLocation;
            int money = MultiTerrain.Log.StorageManager.Instance().globalIntegerVariable("BuildPoints");

            spriteBatch.Draw(_title, _targetBackgroundTitle, Color.White);

            spriteBatch.Draw(_modeIcon[(int)_mode], _iconLocation, Color.White);
            spriteBatch.DrawString(_font, "Choose Upgrade", _titleLocation, Color.White);
            DrawBuildPoints(gameTime, spriteBatch);
            spriteBatch.Draw(_sentinelRender, _sentinelRenderPosition, Color.White);

            for (int it = 0; it < _selectionZone.Length; ++it)
            {
                // The selected slot's zone is tinted IndianRed; the rest are drawn untinted.
                spriteBatch.Draw(_selectionZone[it], _sentinelRenderPosition + _selectionZonePosition[it], _selectionIndex == it ? Color.IndianRed : Color.White);
            }
            
            ypos = DrawUpgradeMenuItems(gameTime, spriteBatch, ypos, money);
            if (!_inLeftNavigation)
            {
                DrawUpgradeSubMenuItems(gameTime, spriteBatch, money);
            }
        }

        /// <summary>
        /// Works in two passes over the selected slot's parts. The first finds the widest name so
        /// every description starts in the same column; the second draws the rows.
        /// </summary>
        private void DrawUpgradeSubMenuItems(GameTime gameTime, SpriteBatch spriteBatch, int money)
        {
            spriteBatch.Draw(_submenuBackground, _submenuRectangle, Color.White);
            Vector2 position = _submenuUpgradeDisplayBasePosition;
            Vector2 nameSelectedMaximum = Vector2.Zero;
            for (int it = 0; it != _possibleUpgrades[_selectionIndex].Count; ++it)
            {
                ResearchTree.ResearchItem ri = _possibleUpgrades[_selectionIndex][it];

                // Only compare for the name size
                Vector2 measure = _font.MeasureString(ri.Name);
                // Example: names of 50 and 110 pixels give a maximum X of 110, so the description
                // column starts 110+32 pixels right of the row start.
                if (measure.X > nameSelectedMaximum.X)
                {
                    nameSelectedMaximum.X = measure.X;
                }
                if (measure.Y > nameSelectedMaximum.Y)
                {
                    nameSelectedMaximum.Y = measure.Y;
                }
            }
            
            for (int it = 0; it != _possibleUpgrades[_selectionIndex].Count; ++it)
            {
                // Row start is saved because drawing the description moves position right and
                // down; it is restored after the row.
                Vector2 position2 = position;
                ResearchTree.ResearchItem ri = _possibleUpgrades[_selectionIndex][it];
                Vector2 rimeasure = Vector2.Zero;
                Vector2 measure = _font.MeasureString(ri.Name);
                Vector2 measure2 = measure;
                float lineHeight = measure.Y;

                Color whichColor = _mainTextColor;
                if (_selectionSubIndex == it)
                {
                    whichColor = _selectionColor;
                }
                
                spriteBatch.DrawString(_font, ri.Name, position, whichColor);
                position.X += nameSelectedMaximum.X + 32.0f;

                // Only the selected row shows its description panel. The panel height is the
                // description height plus 16 padding plus one name line for the cost text.
                // Example: a 40-pixel description with 20-pixel lines gives a 76-pixel panel.
                if (_selectionSubIndex == it)
                {
                    measure = _font.MeasureString(ri.Description);
                    Rectangle targetBackground = new Rectangle((int)(position.X - 16), (int)(position.Y - 8), (int)(measure.X + 32), (int)(measure.Y + 16 + lineHeight));
                    spriteBatch.Draw(_submenuBackground, targetBackground, Color.Azure);

                    spriteBatch.DrawString(_font, ri.Description, position, _mainTextColor);
                    rimeasure += measure;

                    position.Y += measure.Y;

                    // Uses the same money >= cost test as checkAndPurchaseSubMenuItem. Affordable
                    // parts show the cost and the X button icon 16 pixels after it; otherwise the
                    // price is shown in the error colour.
                    if (ri.BuildCost <= money)
                    {
                        string ss = string.Format("Cost {0}", ri.BuildCost);
                        spriteBatch.DrawString(_font, ss, position, Color.Gold);
                        measure = _font.MeasureString(ss);
                        spriteBatch.Draw(_icons["textures/buttons/buttonx"], new Vector2(position.X + measure.X + 16, position.Y), Color.White);
                    }
                    else
                    {
                        spriteBatch.DrawString(_font, string.Format("Too expensive ({0})", ri.BuildCost), position, _errorColor);
                    }
                    // Render the selection
                    if (!_inLeftNavigation)
                    {
                        // The highlight is sized to the name text (measure2), not the description,
                        // so it covers only the selected name.
                        Rectangle targetHighlight = new Rectangle((int)position2.X, (int)position2.Y, (int)measure2.X, (int)measure2.Y);
                        spriteBatch.Draw(_highlight, targetHighlight, _highlightRectangle, Color.White);
                    }
                }
                // Each row advances by one name line, whatever the description's height, because
                // the description sits in the right-hand column.
                position = position2;
                position.Y += lineHeight;
            }

            // With an empty list, the message is drawn at _upgradeDisplayBasePosition, which
            // BuildSummaryComponents sets beside the banner.
            if(_possibleUpgrades[_selectionIndex].Count == 0)
            {
                spriteBatch.DrawString(_font, "No upgrade available", _upgradeDisplayBasePosition, _errorColor);
            }
        }

        /// <summary>
        /// Draws the four fixed slot labels one line apart, in slot order, so label i is slot i. It
        /// returns the position below the last label.
        /// </summary>
        private Vector2 DrawUpgradeMenuItems(GameTime gameTime, SpriteBatch spriteBatch, Vector2 position, int money)
        {
            string[] lines = { "Weapon 1", "Weapon 2", "Torso", "Drive" };
            Color lineStandard = Color.Wheat;

            for (int it = 0; it != lines.Length; ++it)
            {
                Vector2 measure = _font.MeasureString(lines[it]);
                
                spriteBatch.DrawString(_font, lines[it], position, lineStandard);
                if (_selectionIndex == it)
                {
                    // The selected label is drawn again in gold over its wheat copy, so it appears
                    // gold.
                    spriteBatch.DrawString(_font, lines[it], position, Color.Gold);

                    if (_inLeftNavigation)
                    {
                        // Render the highlight is we are in left navigation mode
                        Rectangle targetHighlight = new Rectangle((int)position.X, (int)position.Y, (int)_maxMenulineSize.X, (int)_maxMenulineSize.Y);
                        spriteBatch.Draw(_highlight, targetHighlight, _highlightRectangle, Color.White);
                        // The prompt matches the input rule: A only opens the submenu when this
                        // slot has parts to offer.
                        if (_possibleUpgrades[it].Count > 0)
                        {
                            Vector2 startButtonA = new Vector2(targetHighlight.Right, targetHighlight.Top);
                            string strButtonA = "See Upgrades ";
                            spriteBatch.DrawString(_font, strButtonA, startButtonA, _promptColor);
                            measure = _font.MeasureString(strButtonA);
                            spriteBatch.Draw(_icons["textures/buttons/buttona"], new Vector2(startButtonA.X + measure.X + 16, startButtonA.Y), Color.White);
                        }
                        else
                        {
                            Vector2 startButtonA = new Vector2(targetHighlight.Right, targetHighlight.Top);
                            string strButtonA = "No Upgrades Available";
                            spriteBatch.DrawString(_font, strButtonA, startButtonA, _errorColor);
                        }
                    }

                    // Draw the turret we have selected
                    spriteBatch.Draw(_currentItemRender, _currentItemRenderPosition, Color.White);
                    DrawInfo(gameTime, spriteBatch, _summaryComponents[it]);
                }
                measure = _font.MeasureString(lines[it]);
                position.Y += measure.Y;
            }
            // Advances the highlight animation once per frame that draws the slot list.
            moveHighlightRectangle();
            return position;
        }
        /// <summary>
        /// Draws each text component in list order, in the main text colour with black as the
        /// second colour and no shadow.
        /// </summary>
        private void DrawInfo(GameTime gameTime, SpriteBatch spriteBatch, IEnumerable<MicroHelpControl.TextComponent> components)
        {
            foreach (MicroHelpControl.TextComponent comp in components)
            {
                comp.Draw(gameTime, spriteBatch, _font, _mainTextColor, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
            }
        }
        /// <summary>
        /// Draws the build-points line built by BuildBuildPointsComponents; it is rebuilt after
        /// each purchase to show the new balance.
        /// </summary>
        private void DrawBuildPoints(GameTime gameTime, SpriteBatch spriteBatch)
        {
            foreach (MicroHelpControl.TextComponent comp in _buildPointsComponents)
            {
                comp.Draw(gameTime, spriteBatch, _font, _mainTextColor, Color.Black, MicroHelpControl.TextComponent.RenderShadow.DoNotRender);
            }
        }
        /// <summary>
        /// Action buttons fire on release: the button is up now and was down on the previous state.
        /// The keyboard is polled here, so key edges compare against the state read on the previous
        /// call. A, X and B are each checked in the same call, so several can act in one frame.
        /// Up/down is level-triggered and throttled: when 0.2 seconds have passed, one step is
        /// taken and the timer resets, so holding Down for one second moves about five lines. The
        /// method always returns this control.
        /// </summary>
        public IGuiControl ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous)
        {
            IGuiControl desiredReturn = this;

            _current = current;
            _previous = previous;
            _previousKeyState = _currentKeyState;
            _currentKeyState = Keyboard.GetState();

            if (buttonJustPressed(Buttons.A) || keyJustPressed(Keys.Enter))
            {
                // A/Enter opens the submenu only when the slot has parts, so the submenu is never
                // entered with an empty list.
                if (_possibleUpgrades[_selectionIndex].Count > 0)
                    checkAndMoveRight();
            }

            if (buttonJustPressed(Buttons.X) || keyJustPressed(Keys.Space))
            {
                // X/Space buys only while the submenu is open on a non-empty list, so
                // _selectionSubIndex indexes a real part.
                if (_possibleUpgrades[_selectionIndex].Count > 0 && !_inLeftNavigation)
                    checkAndPurchaseSubMenuItem();
            }

            if (buttonJustPressed(Buttons.B) || keyJustPressed(Keys.Escape))
            {
                // B/Escape backs out one level: from the submenu to the slot list, or from the
                // slot list out of the screen.
                checkAndMoveLeft();
            }

            if ((gameTime.TotalGameTime - _lastUpdateTime).TotalSeconds > 0.2f)
            {
                // D-pad and arrow keys take priority; the left thumbstick counts only beyond half
                // deflection (0.5) and only when neither is held.
                if (_current.IsButtonDown(Buttons.DPadUp) || _currentKeyState.IsKeyDown(Keys.Up))
                {
                    checkAndMoveSelectedLine(-1);
                }
                else if (_current.IsButtonDown(Buttons.DPadDown) || _currentKeyState.IsKeyDown(Keys.Down))
                {
                    checkAndMoveSelectedLine(1);
                }
                else
                {
                    if (_current.ThumbSticks.Left.Y > 0.5f)
                    {
                        checkAndMoveSelectedLine(-1);
                    }
                    else if (_current.ThumbSticks.Left.Y < -0.5f)
                    {
                        checkAndMoveSelectedLine(1);
                    }
                }
                // Reset whenever the interval has elapsed, even with no input, so a new press may
                // wait up to 0.2 seconds.
                _lastUpdateTime = gameTime.TotalGameTime;
            }
            return desiredReturn;
        }

        /// <summary>
        /// Charges the part's cost and fits it to the slot chosen by _selectionIndex. Example: 500
        /// points and a 300-point part store 200. With too few points, only the error sound plays
        /// and the submenu stays open.
        /// </summary>
        private void checkAndPurchaseSubMenuItem()
        {
            if (!_inLeftNavigation)
            {
                int money = MultiTerrain.Log.StorageManager.Instance().globalIntegerVariable("BuildPoints");
                var item = _possibleUpgrades[_selectionIndex][_selectionSubIndex];
                if (money >= item.BuildCost)
                {
                    MultiTerrain.Log.StorageManager.Instance().setGlobalIntegerVariable("BuildPoints", money - item.BuildCost);
                    switch (_selectionIndex)
                    {
                        case 0:
                            _sentinel.ReplaceLeftWeapon(item);
                            break;
                        case 1:
                            _sentinel.ReplaceRightWeapon(item);
                            break;
                        case 2:
                            _sentinel.ReplaceTorsoType(item);
                            break;
                        case 3:
                            _sentinel.ReplaceBodyType(item);
                            break;
                    }

                    _sentinel.ResetArmUpDownRotation(LogSentinel.SetAngularComponent.SetAngularComponent);

                    // The rebuild order matters. BuildSummaryComponents refreshes _currentItem
                    // from the changed sentinel, and loadCurrentItemModels then loads models from
                    // it. ResetPossibleUpgrades recomputes the offers, so the newly fitted weapon
                    // type is no longer listed for that arm.
                    BuildSummaryComponents();
                    BuildBuildPointsComponents();
                    ResetPossibleUpgrades();
                    loadCurrentItemModels();

                    _menuPurchase.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);
                    // After a purchase, focus returns to the slot list, which also resets
                    // _selectionSubIndex to -1.
                    checkAndMoveLeft();
                }
                else
                {
                    _menuError.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);
                }
            }
        }

        /// <summary>
        /// From the submenu it returns to the slot list. From the slot list it marks the control
        /// inactive and disables it, and Enable(false) restores the simulation's saved activity.
        /// </summary>
        private void checkAndMoveLeft()
        {
            if (!_inLeftNavigation)
            {
                _inLeftNavigation = true;
                _selectionSubIndex = -1;
                _menuHighlight.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);
            }
            else
            {
                _active = false;
                Enable(false);
            }
        }

        /// <summary>
        /// Enters the submenu at its first row; it does nothing when the submenu is already open.
        /// </summary>
        private void checkAndMoveRight()
        {
            if (_inLeftNavigation)
            {
                _inLeftNavigation = false;
                _selectionSubIndex = 0;
                _menuSelect.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);
            }
        }
        /// <summary>
        /// p is -1 for up and +1 for down. Moves within the submenu or the slot list depending on
        /// focus, clamping without wrapping; the sound plays only when the index changes. Example:
        /// at submenu row 0, up gives -1, which is rejected.
        /// </summary>
        private void checkAndMoveSelectedLine(int p)
        {
            if (!_inLeftNavigation)
            {
                int newSelectionIndex = _selectionSubIndex + p;
                if (newSelectionIndex >= 0 && newSelectionIndex < _possibleUpgrades[_selectionIndex].Count)
                {
                    _menuHighlight.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);
                    _selectionSubIndex = newSelectionIndex;
                }
            }
            else
            {
                // Move the whole body selection
                int newSelectionIndex = _selectionIndex + p;
                if (newSelectionIndex >= 0 && newSelectionIndex < _summaryComponents.Length)
                {
                    _menuHighlight.Play(SoundManager.Instance().SfxVolume(), 0.0f, 0.0f);
                    _selectionIndex = newSelectionIndex;
                }
            }
        }

        private void setTextOnMode(GameTime gameTime)
        {
            setText(gameTime, "|(A)| dismiss message");
        }

        /// <summary>
        /// Release edge: true only when the button was down last state and is up now. A held button
        /// gives false on every frame after the first.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons)
        {
            if (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons))
                return true;
            return false;
        }
        /// <summary>
        /// Same release-edge test for the keyboard states captured in ProcessGamePadState.
        /// </summary>
        private bool keyJustPressed(Keys key)
        {
            if (_currentKeyState.IsKeyUp(key) && _previousKeyState.IsKeyDown(key))
                return true;
            return false;
        }
            
        public bool IsEnabled()
        {
            return _enabled;
        }
        /// <summary>
        /// Disabling restores the simulation activity saved by Activate. Enabling does not pause
        /// the simulation; only Activate does.
        /// </summary>
        public void Enable(bool newValue)
        {
            _enabled = newValue;
            if (!newValue)
            {
                // Resume to previous
                _simulation.Active = _simulationCurrentActivity;
            }
        }
        public void ProcessClick(GameTime gameTime, Vector2 position)
        {
        }

        public Vector2 Position
        {
            get { return _position; }
            set { _position = value;  }
        }

        /// <summary>
        /// Drops texture and helper references, and disposes the render targets and any preview
        /// models. The upgrade texture lists are cleared for the four slots that
        /// ResetPossibleUpgrades creates.
        /// </summary>
        public void Dispose()
        {
            _background = null;
            _font = null;
            _infoPane = null;
            _microhelp = null;
            _highlight = null; _blank = null; _simulation = null;
            for (int it = 0; it != (int)Mode.MAX; ++it)
            {
                _modeIcon[it] = null;
            }
            _sentinelRender.Dispose();
            _device = null;

            _currentItemRender.Dispose();

            _shadowRenderTarget.Dispose();
            if (_models != null)
            {
                foreach (SimpleModel model in _models)
                {
                    if (model != null)
                        model.Dispose();
                }
            }
            if (_possibleUpgradeTexture != null)
            {
                for (int it = 0; it != 4; ++it)
                {
                    _possibleUpgradeTexture[it].Clear();
                    _possibleUpgradeTexture[it] = null;
                }
            }
        }
        public bool IsActive()
        {
            return _active;
        }
        /// <summary>
        /// The sentinel must be fetched first, because the summary, the possible upgrades and the
        /// models all read it. _selectionIndex is not reset, so reopening keeps the previously
        /// selected slot.
        /// </summary>
        public void Activate(IGuiControl cameFrom)
        {
            _sentinel = _simulation.LocalPlayerSentinel;
            _active = true;
            _enabled = true;
            _cameFrom = cameFrom;

            setText(null, "|(B)| to close menu");

            if (_microhelp != null)
            {
                // The micro-help's second line is saved into _microHelpLineTwoText and then
                // cleared while the screen is open.
                _microHelpLineTwoText = _microhelp.lineTwoText();
                _microhelp.setTextLineTwo(null, string.Empty);
            }

            // Four nulls so BuildSummaryComponents can assign by index 0..3; a List with only
            // capacity set would throw on index assignment.
            this._currentItem = new List<ResearchTree.ResearchItem>(4) {null, null, null, null} ;

            BuildSummaryComponents();
            BuildBuildPointsComponents();

            // The current activity is saved before pausing, so Enable(false) restores whatever it
            // was rather than forcing it on.
            _simulationCurrentActivity = _simulation.Active;
            _simulation.Active = false;
            ResetPossibleUpgrades();
            
            loadCurrentItemModels();
        }

        /// <summary>
        /// Both weapon slots draw offers from the same Weapon tree, each filtered against its own
        /// arm's weapon. Slot 2 (Torso) uses the Body tree and slot 3 (Drive) uses the Engine tree.
        /// </summary>
        private void ResetPossibleUpgrades()
        {
            _possibleUpgrades = new List<ResearchTree.ResearchItem>[4];
            _possibleUpgradeTexture = new List<Texture2D>[4];

            _possibleUpgrades[0] = new List<ResearchTree.ResearchItem>(4);
            _possibleUpgradeTexture[0] = new List<Texture2D>(4);
            AddPossibleWeaponUpgrades(_sentinel.LeftArm, _researchTree.TreeForResearchType(ResearchTree.ResearchItem.ResearchType.Weapon), _possibleUpgrades[0], _possibleUpgradeTexture[0]);

            _possibleUpgrades[1] = new List<ResearchTree.ResearchItem>(4);
            _possibleUpgradeTexture[1] = new List<Texture2D>(4);
            AddPossibleWeaponUpgrades(_sentinel.RightArm, _researchTree.TreeForResearchType(ResearchTree.ResearchItem.ResearchType.Weapon), _possibleUpgrades[1], _possibleUpgradeTexture[1]);

            _possibleUpgrades[2] = new List<ResearchTree.ResearchItem>(4);
            _possibleUpgradeTexture[2] = new List<Texture2D>(4);
            AddPossibleUpgrades(_researchTree.TreeForResearchType(ResearchTree.ResearchItem.ResearchType.Body), _possibleUpgrades[2], _possibleUpgradeTexture[2]);

            _possibleUpgrades[3] = new List<ResearchTree.ResearchItem>(4);
            _possibleUpgradeTexture[3] = new List<Texture2D>(4);
            AddPossibleUpgrades(_researchTree.TreeForResearchType(ResearchTree.ResearchItem.ResearchType.Engine), _possibleUpgrades[3], _possibleUpgradeTexture[3]);

        }

        /// <summary>
        /// Places the build-points line below the title text, lowered by half the mode icon's
        /// height. The money value follows a |(Gold)| token in the string passed to
        /// componentiseText.
        /// </summary>
        private void BuildBuildPointsComponents()
        {
            _buildPointsComponents = new List<MicroHelpControl.TextComponent>(10);
            int money = MultiTerrain.Log.StorageManager.Instance().globalIntegerVariable("BuildPoints");
            Vector2 position = new Vector2(_titleLocation.X, _titleLocation.Y + (_modeIcon[0].Height / 2));
            string str = string.Format("Build points available|(Gold)|{0}", money);
            MicroHelpControl.componentiseText(str, _font, ref _buildPointsComponents, ref position, _icons, MicroHelpControl.Justification.Left);
        }

        /// <summary>
        /// Disposes the previous preview models and loads one per slot from _currentItem, so it
        /// must run after BuildSummaryComponents. Each model skips meshes whose names begin with
        /// "launch", shares the control's shadow target and gets a BlueViolet override colour.
        /// </summary>
        private void loadCurrentItemModels()
        {
            if (_models != null)
            {
                foreach (SimpleModel model in _models)
                {
                    if(model != null)
                        model.Dispose();
                }
                _models.Clear();
            }
            _models = new List<SimpleModel>(4);
            for (int it = 0; it != 4; ++it)
            {
                SimpleModel mdl = null;
                if (_currentItem[it] != null)
                {
                    mdl = new SimpleModel(Matrix.Identity, null);
                    mdl.LoadContent(_content, _currentItem[it].Model);

                    mdl.SetDontDrawOnMeshesBeginningWith("launch");
                    mdl.ShadowRenderTarget = _shadowRenderTarget;
                    mdl.AddOverrideColour(Color.BlueViolet);
                }
                _models.Add(mdl);
            }
        }
        /// <summary>
        /// Finds the tree entry for the fitted weapon: first the root, then its direct children
        /// only, with the last matching child winning. The entry stays null when there is no weapon
        /// or no match. Example: weapon type 3 under a root of subtype 0 with a child of subtype 3
        /// yields that child.
        /// </summary>
        private void SetWeaponResearchItem(LogWeapon logWeapon, ResearchTree.ResearchItem parentItem, ref List<ResearchTree.ResearchItem> item, int index)
        {
            item[index] = null;
            if (logWeapon != null)
            {
                if ((int)logWeapon.WeaponType == parentItem.SubType)
                {
                    item[index] = parentItem;
                }
                else
                {
                    foreach (ResearchTree.ResearchItem child in parentItem.Children)
                    {
                        if ((int)logWeapon.WeaponType == child.SubType)
                            item[index] = child;
                    }
                }
            }
        }
        /// <summary>
        /// Same lookup as SetWeaponResearchItem but for a plain integer subtype, used for torso and
        /// drive. The slot stays null when neither the root nor a direct child matches.
        /// </summary>
        private void SetResearchItem(int subType, ResearchTree.ResearchItem parentItem, ref List<ResearchTree.ResearchItem> item, int index)
        {
            item[index] = null;
            if (subType == parentItem.SubType)
            {
                item[index] = parentItem;
            }
            else
            {
                foreach (ResearchTree.ResearchItem child in parentItem.Children)
                {
                    if (subType == child.SubType)
                        item[index] = child;
                }
            }
        }
        /// <summary>
        /// Offers only direct children that the local player has researched; the root is never
        /// offered, and the fitted part is not filtered out. Textures load after the list is
        /// complete, so texture i matches item i.
        /// </summary>
        private void AddPossibleUpgrades(ResearchTree.ResearchItem researchItem, List<ResearchTree.ResearchItem> list, List<Texture2D> textures)
        {
            foreach (ResearchTree.ResearchItem child in researchItem.Children)
            {
                // Check to see if it's researched
                if (child.ResearchedByLocalPlayer)
                {
                    list.Add(child);
                }
            }
            foreach (ResearchTree.ResearchItem child in list)
            {
                textures.Add(_content.Load<Texture2D>(child.DisplayTexture));
            }
        }
        /// <summary>
        /// The root weapon is offered unless it is the fitted type. A child is offered when
        /// researched and not the fitted type. Example: fitted subtype 2, root subtype 0, children
        /// 1 and 2 researched and 3 not, gives root then child 1.
        /// </summary>
        private void AddPossibleWeaponUpgrades(LogWeapon logWeapon, ResearchTree.ResearchItem researchItem, List<ResearchTree.ResearchItem> list, List<Texture2D> textures)
        {
            if (logWeapon == null)
            {
                list.Add(researchItem);
            }
            else if ((int)logWeapon.WeaponType != researchItem.SubType)
            {
                list.Add(researchItem);
            }

            foreach(ResearchTree.ResearchItem child in researchItem.Children)
            {
                // Check to see if it's researched and if it's the right type
                if (child.ResearchedByLocalPlayer)
                {
                    if (logWeapon == null)
                    {
                        list.Add(child);
                    }
                    else if(logWeapon != null && (int)logWeapon.WeaponType != child.SubType)
                    {
                        list.Add(child);
                    }
                }
            }
            foreach (ResearchTree.ResearchItem child in list)
            {
                textures.Add(_content.Load<Texture2D>(child.DisplayTexture));
            }
        }

        /// <summary>
        /// Rebuilds the four per-slot summary lists, and as a side effect sets _currentItem[0..3],
        /// _maxMenulineSize and _upgradeDisplayBasePosition. The summary starts six label heights
        /// below the banner, below the four slot labels. Example: 20-pixel lines start it 120
        /// pixels down. positionNext is reset before each slot, so all four summaries occupy the
        /// same area and only the selected one is drawn.
        /// </summary>
        private void BuildSummaryComponents()
        {
            _summaryComponents = new List<MicroHelpControl.TextComponent>[4];
            for (int it = 0; it != _summaryComponents.Length; ++it)
            {
                _summaryComponents[it] = new List<MicroHelpControl.TextComponent>(10);
            }
            _maxMenulineSize = _font.MeasureString("Weapon 2:");
            Vector2 summaryStartPosition = new Vector2(_bannerLocation.X, _bannerLocation.Y + (_maxMenulineSize.Y * 6));
            Vector2 positionNext = summaryStartPosition;


            _upgradeDisplayBasePosition = new Vector2(
                _bannerLocation.X + _maxMenulineSize.X,
                _bannerLocation.Y);

            // Capacity 256 with a maximum of 512 characters. Setting Length to 0 between slots
            // empties it, so each slot's text counts separately against that maximum.
            StringBuilder sb = new StringBuilder(256, 512);
            
            BuildWeaponStringBuilder(sb, _sentinel.LeftArm, ref _currentItem, 0);
            MicroHelpControl.componentiseText(sb.ToString(), _font, ref _summaryComponents[0], ref positionNext, _icons, MicroHelpControl.Justification.Left);
            sb.Length = 0;

            positionNext = summaryStartPosition;
            BuildWeaponStringBuilder(sb, _sentinel.RightArm, ref _currentItem, 1);
            MicroHelpControl.componentiseText(sb.ToString(), _font, ref _summaryComponents[1], ref positionNext, _icons, MicroHelpControl.Justification.Left);
            sb.Length = 0;

            positionNext = summaryStartPosition;
            BuildTorsoStringBuilder(sb);
            MicroHelpControl.componentiseText(sb.ToString(), _font, ref _summaryComponents[2], ref positionNext, _icons, MicroHelpControl.Justification.Left);
            sb.Length = 0;

            positionNext = summaryStartPosition;
            BuildDriveStringBuilder(sb);
            MicroHelpControl.componentiseText(sb.ToString(), _font, ref _summaryComponents[3], ref positionNext, _icons, MicroHelpControl.Justification.Left);
        }

        /// <summary>
        /// Sets _currentItem[index] before formatting. When a weapon is fitted and its type is not
        /// None, item[index] is dereferenced, so that weapon's type must match the tree root or a
        /// direct child. The |(...)| tokens in the text are passed unchanged to componentiseText.
        /// </summary>
        private void BuildWeaponStringBuilder(StringBuilder sb, LogWeapon logWeapon, ref List<ResearchTree.ResearchItem> item, int index)
        {
            SetWeaponResearchItem(logWeapon, _researchTree.TreeForResearchType(ResearchTree.ResearchItem.ResearchType.Weapon), ref item, index);
            if (logWeapon != null && logWeapon.WeaponType != Weapon.WeaponType.None)
            {
                sb.AppendFormat("|(Color.DarkGray)|Current|(Color.LightGray)|\t||\t||\t|{0}", item[index].Name);
                sb.AppendFormat("\n|(Color.LightGray)|{0}", item[index].Description);
                sb.AppendFormat("\n|(Color.DarkGray)|Damage|(Color.LightGray)||\t||\t||\t||(Attack)|{0}", logWeapon.Damage());
                sb.AppendFormat("\n|(Color.DarkGray)|Range|(Color.LightGray)||\t||\t||\t||(Movement)|{0}", logWeapon.Range);
                sb.AppendFormat("\n|(Color.DarkGray)|Rounds per minute|(Color.LightGray)||\t||(Stack)|{0}", logWeapon.RoundsPerMinute());
                sb.AppendFormat("\n|(Color.DarkGray)|Cooling rate|(Color.LightGray)||\t||\t||(Men)|{0}", logWeapon.CoolingRate);
            }
            else
            {
                sb.Append("No current weapon");
            }
        }

        /// <summary>
        /// Reads the torso type from an actor definition built from the sentinel, stores the
        /// matching Body-tree entry in slot 2, and reports its name with the definition's HP. A
        /// match must exist, since _currentItem[2].Name is read.
        /// </summary>
        private void BuildTorsoStringBuilder(StringBuilder sb)
        {
            ActorDefinition actorDef = _sentinel.CreateActorDefinition(1.0f, 1.0f);
            SetResearchItem((int)actorDef.Sentinel.TorsoType, _researchTree.TreeForResearchType(ResearchTree.ResearchItem.ResearchType.Body), ref _currentItem, 2);

            sb.AppendFormat("|(Color.DarkGray)|Current|(Color.LightGray)||\t||\t|{0}", _currentItem[2].Name);
            sb.AppendFormat("\n|(Color.DarkGray)|Max HP|(Color.LightGray)||\t||\t|{0}", actorDef.HP);
        }

        /// <summary>
        /// Stores the Engine-tree entry matching the actor definition's body type in slot 3. It
        /// reports the body's mass as weight and its bounding-box maximum X as size.
        /// </summary>
        private void BuildDriveStringBuilder(StringBuilder sb)
        {
            ActorDefinition actorDef = _sentinel.CreateActorDefinition(1.0f, 1.0f);
            SetResearchItem((int)actorDef.Sentinel.BodyType, _researchTree.TreeForResearchType(ResearchTree.ResearchItem.ResearchType.Engine), ref _currentItem, 3);
            sb.AppendFormat("|(Color.DarkGray)|Current|(Color.LightGray)||\t||\t|{0}", _currentItem[3].Name);
            sb.AppendFormat("\n|(Color.DarkGray)|Weight|(Color.LightGray)||\t||\t|{0}", _sentinel.Body.Mass);
            sb.AppendFormat("\n|(Color.DarkGray)|Size|(Color.LightGray)||\t||\t|{0}", _sentinel.Body.Shape.BoundingBox.Max.X);
        }
        #region MicroHelp stuff

        public MicroHelpControl MicroHelp
        {
            get { return _microhelp; }
            set { _microhelp = value; }
        }

        /// <summary>
        /// Forwards text to the micro-help when one is assigned; with none, the text is dropped.
        /// </summary>
        public void setText(GameTime gameTime, string text)
        {
            if (_microhelp != null)
            {
                _microhelp.setText(gameTime, text);
            }
        }

        /// <summary>
        /// Records the press time on every summary component bound to the given button across all
        /// four slots. The build-points components are not touched.
        /// </summary>
        public void BeNotifiedButtonJustPressed(Buttons buttons, GameTime gameTime)
        {
            for (int it = 0; it != _summaryComponents.Length; ++it)
            {
                foreach (var comp in _summaryComponents[it])
                {
                    if (comp._button == buttons)
                    {
                        comp._pressedAtTime = gameTime.TotalGameTime.TotalSeconds;
                    }
                }
            }
        }

        #endregion
        public SpriteFont Font
        {
            get { return _font; }
            set { _font = value; }
        }

        /// <summary>
        /// Must run before Draw, outside any sprite batch, because it switches render targets. The
        /// model turns one radian per second, so it completes a turn about every 6.28 seconds. The
        /// camera at (0,0,6) looks toward (0,1,0). Aspect 1 matches the square target, with near
        /// 0.1 and far 15. The projection is also passed in the light-matrix position.
        /// </summary>
        public void DrawCurrentItemRenderTarget(GameTime gameTime)
        {
            Matrix rot = Matrix.CreateRotationY((float)gameTime.TotalGameTime.TotalSeconds);
            var view = Matrix.CreateLookAt(Vector3.Backward * 6, Vector3.Up, Vector3.Up);
            var projection = Matrix.CreatePerspectiveFieldOfView(MathHelper.PiOver4, 1, 0.1f, 15);
            _device.SetRenderTarget(_shadowRenderTarget);
            // The shadow target is cleared to black on its own before switching to the item
            // target, so the model sees an empty shadow map.
            _device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer , Color.Black, 1.0f, 0);

            _device.SetRenderTarget(_currentItemRender);
            _device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 1.0f, 0);
            _device.DepthStencilState = DepthStencilState.Default;
            _device.BlendState = BlendState.Opaque;

            // A null model (nothing fitted in that slot) leaves the target cleared to transparent,
            // so Draw shows nothing there.
            if (_models[_selectionIndex] != null)
            {
                _models[_selectionIndex].LocalTransform = rot;
                _models[_selectionIndex].Draw(_device, gameTime, view, projection, projection, false);
            }
            // Restores the back buffer so later drawing goes to the screen.
            _device.SetRenderTarget(null);
        }
        /// <summary>
        /// The caller supplies the camera and light matrices. It draws nothing when no sentinel has
        /// been fetched yet (before the first Activate) or the sentinel is dead, leaving the target
        /// transparent.
        /// </summary>
        public void DrawSentinelRenderTarget(GameTime gameTime, Matrix view, Matrix projection, Matrix lightViewProjection)
        {
            _device.SetRenderTarget(_sentinelRender);
            _device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.Transparent, 1.0f, 0);
            _device.DepthStencilState = DepthStencilState.Default;
            _device.BlendState = BlendState.Opaque;

            if (_sentinel != null && !_sentinel.isDead())
            {
                // Visibility is forced on for this draw and then restored, so the sentinel's
                // visibility elsewhere is unchanged.
                bool savedVisible = _sentinel.Renderable.IsVisible;
                _sentinel.Renderable.IsVisible = true;
                _sentinel.Renderable.Draw(_device, gameTime, view, projection, lightViewProjection, false);
                _sentinel.Renderable.IsVisible = savedVisible;
            }
            _device.SetRenderTarget(null);
        }
    }
}
