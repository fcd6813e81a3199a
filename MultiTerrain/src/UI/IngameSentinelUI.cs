/*
 * Draws the in-game HUD for one sentinel: two corner panels, per-arm weapon state with aim circles
 * and heat scales, two sliding bearing strips with a rotating diagram, a speed readout, a
 * countdown clock, controller help icons, and world-space markers with health bars for actors. The
 * constructor loads every texture and works out most screen positions from the viewport once, so
 * per-frame drawing mostly reuses stored rectangles, vectors and cached strings. The class
 * observes its sentinel through AssignSentinel, and BeNotified clears that reference when the
 * sentinel announces it is about to be removed, after which Draw and DrawDamageMonitor skip their
 * sentinel drawing. World positions are projected with the matrices last passed to
 * UpdateCameraViewWorld and UpdateCameraProjection, so those must be set before Draw.
 * DrawDamageMonitor renders into the off-screen target that Draw then copies to the screen, so it
 * should run before Draw in a frame.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using MultiTerrain.Log;
#endregion

namespace MultiTerrain.UI
{
    /// <summary>
    /// Acts as an observer of a LogSentinel and owns the SpriteBatch and render target it creates,
    /// which Dispose releases along with the loaded textures.
    /// </summary>
    public class IngameSentinelUI : IDisposable, IObserver
    {
        /// <summary>
        /// Per-arm ammo icon cycle: Loaded moves to Firing when the arm reports HasFired, Firing
        /// moves to Loading once the slide amount passes 1, and Loading returns to Loaded when the
        /// arm's reload fraction reaches zero or below.
        /// </summary>
        enum AmmoAnimation
        {
            Loaded,
            Firing,
            Loading
        };

        /* Attributes */
        private LogSentinel _sentinel;
        private SpriteBatch _spriteBatch;
        private Texture2D[] _background;
        private Texture2D _leftWeaponNone;
        /// <summary>
        /// Left-panel positions are fixed pixel coordinates rather than values derived from the
        /// viewport width.
        /// </summary>
        private Vector2 _leftWeaponIconPosition = new Vector2(327, 32);
        private Vector2 _leftWeaponAmmoPosition = new Vector2(256, 32);
        private Vector2 _leftWeaponAmmoRechargePosition = new Vector2(260, 64);
        private Vector2 _leftWeaponActiveIndicatorPosition = new Vector2(300, 32);
        private Texture2D _rightWeaponNone;
        /// <summary>
        /// The constructor shifts this left by the width of weapon icon 0, and Draw later resets X
        /// to 952 minus the current weapon's icon width, so the icon's right edge sits at 952.
        /// </summary>
        private Vector2 _rightWeaponIconPosition = new Vector2(952, 32);
        private Texture2D _leftWeaponActive;
        private Texture2D _leftWeaponOverheat;
        private Vector2 _leftWeaponOverheatScalePosition = new Vector2(327, 108);
        /// <summary>
        /// The width of this source window follows the left arm's heat, so only the left part of
        /// the scale texture is shown; the constructor gives it the texture height and zero width.
        /// </summary>
        private Rectangle _leftWeaponOverheatSourceRectangle = new Rectangle(0, 0, 0, 0);
        /// <summary>
        /// Heat value used for the last source-rectangle update; the rectangle is recomputed only
        /// when the heat differs from it.
        /// </summary>
        private float _lastLeftWeaponHeat;
        private Vector2 _rightWeaponOverheatScalePosition = new Vector2(952, 108);
        /// <summary>
        /// Right edge anchor for the right heat scale; the draw position is recomputed from it
        /// whenever the heat changes, so the bar grows leftward.
        /// </summary>
        private Vector2 _rightWeaponOverheatScaleOriginalPosition;
        /// <summary>
        /// Starts at X equal to the texture width with zero width, revealing the right heat texture
        /// from its right edge inwards.
        /// </summary>
        private Rectangle _rightWeaponOverheatSourceRectangle = new Rectangle(0, 0, 0, 0);
        private float _lastRightWeaponHeat;
        private Texture2D _rightWeaponActive;
        private Texture2D _rightWeaponOverheat;
        private Vector2 _rightWeaponAmmoPosition = new Vector2(960, 32);
        private Vector2 _rightWeaponAmmoRechargePosition = new Vector2(964, 64);
        private Vector2 _rightWeaponActiveIndicatorPosition = new Vector2(925, 32);
        /// <summary>
        /// Screen rectangles for the body and torso bearing strips; _bearingSlidingRectangle is the
        /// source window whose X is moved each frame to scroll the strip texture.
        /// </summary>
        private Rectangle _bearingTargetRectangle;
        private Rectangle _bearingTorsoTargetRectangle;
        private Rectangle _bearingSlidingRectangle;
        private Vector2 _bearingDiagramPosition;
        private Vector2 _countdownClockPosition;
        private Vector2 _bearingDiagramOrigin;
        private Vector2 _speedPosition;
        private Rectangle _speedRect;
        private Texture2D[] _weaponIcon;
        private Texture2D[] _ammoIcon;
        private Texture2D[] _weaponActiveIcon;
        private Texture2D _bearing;
        private Texture2D _bearingTorso;
        private Texture2D _targetCircle;
        private Texture2D _targetCross;
        private Texture2D _overheatIcon;
        private Texture2D _bearingDiagramBody;
        private Texture2D _bearingDiagramTorso;
        private Texture2D _healthTexture;
        private Texture2D _healthOutlineTexture;
        private Vector2 _inworldHUDIconOrigin;
        private Texture2D[] _inworldHUDIcon;
        private Texture2D[] _controllerHelpIcon;
        private Vector2[] _controllerHelpIconPosition;
        /// <summary>
        /// Index 0 holds the left arm's aim circle, index 1 the right arm's, and index 2 the fixed
        /// centre cross.
        /// </summary>
        private Vector2[] _targetCirclePosition = new Vector2[3];
        private Vector2 _targetCircleOrigin;
        private Rectangle[] _backgroundDestination;
        private Rectangle[] _weaponDestination;
        private Texture2D _speedBackground;
        /// <summary>
        /// Animation phase and slide progress per arm, advanced only inside DrawLeftAmmoAnimation
        /// and DrawRightAmmoAnimation.
        /// </summary>
        private AmmoAnimation _leftAnimationPhase;
        private AmmoAnimation _rightAnimationPhase;
        private float _leftAmmoAnimationAmount;
        private float _rightAmmoAnimationAmount;
        /// <summary>
        /// Off-screen 256x256 target that DrawDamageMonitor renders the tinted sentinel into and
        /// Draw copies onto the HUD.
        /// </summary>
        private RenderTarget2D _damageMonitor;
        private Rectangle _damageDestination;
        private GraphicsDevice _device;
        private Matrix _projection;
        private Matrix _view;
        private Matrix _world;
        private SpriteFont _hudText;
        /// <summary>
        /// Prebuilt "0%" to "99%" strings so the reload text reuses existing strings instead of
        /// concatenating one every frame.
        /// </summary>
        private string[] _percentage;
        private bool _wantsHelpIcons;
        /// <summary>
        /// Digit strings "0" to "9", indexed by each decimal digit of the speed readout.
        /// </summary>
        private string[] _number;

        public IngameSentinelUI(LogSentinel sentinel,
                                GraphicsDevice graphicsDevice,
                                ContentManager content)
        {
            /* Properties */
            _device = graphicsDevice;
            // Registers this UI as an observer of the given sentinel before any drawing happens.
            AssignSentinel(sentinel);

            /* UI */
            _spriteBatch = new SpriteBatch(graphicsDevice);
            _hudText = content.Load<SpriteFont>("fonts/quartzms14");

            // background
            _background = new Texture2D[2];
            _background[0] = content.Load<Texture2D>("textures/ui/ui_background_left");
            _background[1] = content.Load<Texture2D>("textures/ui/ui_background_right");

            _weaponDestination = new Rectangle[2];

            _leftWeaponNone = content.Load<Texture2D>("textures/ui/ui_left_weapon_none");
            _leftWeaponActive = content.Load<Texture2D>("textures/ui/ui_left_weapon_active");
            _leftWeaponOverheat = content.Load<Texture2D>("textures/ui/left_overheat_scale");

            _rightWeaponNone = content.Load<Texture2D>("textures/ui/ui_right_weapon_none");
            _rightWeaponActive = content.Load<Texture2D>("textures/ui/ui_right_weapon_active");
            _rightWeaponOverheat = content.Load<Texture2D>("textures/ui/right_overheat_scale");

            _bearingDiagramBody = content.Load<Texture2D>("textures/ui/bearing_diagram_body");
            _bearingDiagramTorso = content.Load<Texture2D>("textures/ui/bearing_diagram_torso");

            // Centre of the body diagram, used as the rotation pivot and placement origin for both
            // diagram textures.
            _bearingDiagramOrigin.X = _bearingDiagramBody.Width / 2;
            _bearingDiagramOrigin.Y = _bearingDiagramBody.Height / 2;
            
            // Zero width means no heat bar is visible until the first heat value that differs from
            // zero.
            _leftWeaponOverheatSourceRectangle = new Rectangle(0, 0, 0, _leftWeaponOverheat.Height);
            _rightWeaponOverheatSourceRectangle = new Rectangle(_rightWeaponOverheat.Width, 0, 0, _rightWeaponOverheat.Height);

            // Keeps the unshifted right scale position, because the working position is moved left
            // as the heat grows.
            _rightWeaponOverheatScaleOriginalPosition = _rightWeaponOverheatScalePosition;

            // Both arrays are indexed by the numeric WeaponType value, and their assets are loaded
            // by appending that index to the asset name.
            _weaponIcon = new Texture2D[(int)Render.Weapon.WeaponType.MAX];
            _ammoIcon = new Texture2D[(int)Render.Weapon.WeaponType.MAX];
            for (int i = 0; i != (int)Render.Weapon.WeaponType.MAX; i++)
            {
                _weaponIcon[i] = content.Load<Texture2D>("textures/ui/weapon_icon" + i);
                _ammoIcon[i] = content.Load<Texture2D>("textures/ui/weapon_ammo" + i);
            }
            _overheatIcon = content.Load<Texture2D>("textures/ui/weapon_overheat_icon");

            // Moves the right weapon icon left by one icon width so it ends at its configured X.
            _rightWeaponIconPosition.X -= _weaponIcon[0].Width;

            _bearing = content.Load<Texture2D>("textures/ui/bearing");
            _bearingTorso = content.Load<Texture2D>("textures/ui/bearing_torso");

            // Viewport centre, the default spot for the aim circles and the fixed cross.
            Vector2 center = new Vector2(graphicsDevice.Viewport.Width * (1.0f / 2.0f),
                                         graphicsDevice.Viewport.Height * (1.0f / 2.0f));
            float scale = 1.0f;
            float textureScale = 2.0f;
            // Source window into the bearing texture, 160 by 18 scaled by 2, giving 320 by 36
            // pixels.
            _bearingSlidingRectangle = new Rectangle(0, 0, (int)(160 * textureScale), (int)(18 * textureScale));

            // Centres the strip horizontally and centres it vertically on the title-safe height;
            // with a 1280-wide viewport, X = 640 - 320/2 = 480, and Y = TitleSafeArea.Height - 18.
            _bearingTargetRectangle = new Rectangle((int)(center.X - _bearingSlidingRectangle.Width * scale / 2),
                                                    (int)(graphicsDevice.Viewport.TitleSafeArea.Height - _bearingSlidingRectangle.Height * scale / 2), 
                                                    (int)(_bearingSlidingRectangle.Width * scale),
                                                    (int)(_bearingSlidingRectangle.Height * scale));

            // The torso strip has the same size and sits one strip height above the body strip.
            _bearingTorsoTargetRectangle = _bearingTargetRectangle;
            _bearingTorsoTargetRectangle.Y -= (int)(_bearingSlidingRectangle.Height * scale);

            // Places the diagram one body width right of the strip, with its centre half a body
            // height below the torso strip's top.
            _bearingDiagramPosition = new Vector2(_bearingTargetRectangle.Right + _bearingDiagramBody.Width,
                                                  _bearingTorsoTargetRectangle.Top + _bearingDiagramOrigin.Y);

            // Speed readout starts one diagram width further right, level with the diagram centre.
            _speedPosition = new Vector2(_bearingDiagramPosition.X + _bearingDiagramBody.Width,
                                         _bearingDiagramPosition.Y);

        
            var str = _hudText.MeasureString("Time Remaining: 00:00   ");
            // Clock sits at the viewport's left X and a fixed Y of 370.
            _countdownClockPosition = new Vector2(graphicsDevice.Viewport.X,
                                                  370);



            _targetCircle = content.Load<Texture2D>("textures/ui/target_circle");
            _targetCross = content.Load<Texture2D>("textures/ui/target_cross");
            // All three markers start at the centre; the left and right circles are pushed 50
            // pixels apart, and both are replaced each frame by projected aim points whenever the
            // arm exists.
            _targetCirclePosition[0] = center;
            _targetCirclePosition[1] = center;
            _targetCirclePosition[2] = center;
            _targetCirclePosition[1].X += 50;
            _targetCirclePosition[0].X -= 50;
            // Centre origin, so circles and the cross are drawn centred on their positions at any
            // scale.
            _targetCircleOrigin = new Vector2(_targetCircle.Width / 2, _targetCircle.Height / 2);

            _backgroundDestination = new Rectangle[2];
            // Left background is anchored top-left, and the right one is anchored so its right
            // edge meets the viewport's right edge.
            _backgroundDestination[0] = new Rectangle(0, 0, _background[0].Width, _background[0].Height);
            _backgroundDestination[1] = new Rectangle(graphicsDevice.Viewport.Width - _background[1].Width, 0, _background[1].Width, _background[1].Height);


            // The left weapon panel starts where the left background ends, and the right panel
            // starts where the left panel ends.
            _weaponDestination[0] = new Rectangle(_backgroundDestination[0].Width, 0,
                _leftWeaponNone.Width,
                _leftWeaponNone.Height);
            _weaponDestination[1] = new Rectangle(_weaponDestination[0].Right, 0,
                _rightWeaponNone.Width,
                _rightWeaponNone.Height);
            // A depth-stencil buffer is included so the 3D model drawn into this target can
            // depth-test; the on-screen destination is 184 by 198 at (35, 37), so the 256-pixel
            // image is scaled when copied.
            _damageMonitor = new RenderTarget2D(graphicsDevice, 256, 256, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8);
            _damageDestination = new Rectangle(35,
                37,
                184,
                198);
            
            // Entry i holds i followed by a percent sign, for i from 0 to 99.
            _percentage = new string[100];
            for (int i = 0; i != 100; i++)
            {
                _percentage[i] = i.ToString() + "%";
            }

            _number = new string[10];
            for(int i = 0; i != 10; i++)
            {
                _number[i] = i.ToString();
            }

            
            // Sized by IngameHUDIconType.MAX, but only Waypoint, Friend and Enemy are loaded; the
            // remaining slots stay null, which Dispose checks before disposing.
            _inworldHUDIcon = new Texture2D[(int)IngameHUDIconType.MAX];
            _inworldHUDIcon[(int)IngameHUDIconType.Waypoint] = content.Load<Texture2D>("textures/ui/blue_waypoint");
            _inworldHUDIcon[(int)IngameHUDIconType.Friend] = content.Load<Texture2D>("textures/ui/friend_waypoint");
            _inworldHUDIcon[(int)IngameHUDIconType.Enemy] = content.Load<Texture2D>("textures/ui/enemy_waypoint");
            // Bottom-centre of the waypoint icon, so an icon stands above its projected point; the
            // same origin is used for all three icon types and for the health bars.
            _inworldHUDIconOrigin = new Vector2(_inworldHUDIcon[(int)IngameHUDIconType.Waypoint].Width / 2, _inworldHUDIcon[(int)IngameHUDIconType.Waypoint].Height);
            _healthTexture = content.Load<Texture2D>("textures/ui/health_texture");
            _healthOutlineTexture = content.Load<Texture2D>("textures/ui/health_texture_outline");

            _speedBackground = content.Load<Texture2D>("textures/menubackground");


            // Eight help icons are stacked in rows upward from two icon-0 heights above the
            // bearing strip: 0 and 1 form the first row on the left and right, then 2/3, 4/5 and
            // 6/7 each form a row above the previous one, alternating which side is computed
            // first.
            _controllerHelpIconPosition = new Vector2[8];
            _controllerHelpIcon = new Texture2D[8];
            for(int i = 0; i != 8; i++)
            {
                _controllerHelpIcon[i] = content.Load<Texture2D>("textures/ui/controls_help" + i);
            }
            _controllerHelpIconPosition[0] = new Vector2(0, _bearingTargetRectangle.Top - _controllerHelpIcon[0].Height * 2);
            _controllerHelpIconPosition[1] = new Vector2(graphicsDevice.Viewport.Width - _controllerHelpIcon[1].Width, _controllerHelpIconPosition[0].Y);
            _controllerHelpIconPosition[2] = new Vector2(_controllerHelpIconPosition[1].X, _controllerHelpIconPosition[1].Y - _controllerHelpIcon[2].Height);
            _controllerHelpIconPosition[3] = new Vector2(0, _controllerHelpIconPosition[2].Y);
            _controllerHelpIconPosition[4] = new Vector2(0, _controllerHelpIconPosition[3].Y - _controllerHelpIcon[4].Height);
            _controllerHelpIconPosition[5] = new Vector2(_controllerHelpIconPosition[1].X, _controllerHelpIconPosition[4].Y);
            _controllerHelpIconPosition[6] = new Vector2(_controllerHelpIconPosition[1].X, _controllerHelpIconPosition[5].Y - _controllerHelpIcon[6].Height);
            _controllerHelpIconPosition[7] = new Vector2(_controllerHelpIconPosition[0].X, _controllerHelpIconPosition[6].Y);

            // Help icons start out visible; ToggleShowHideHelpIcons flips this.
            _wantsHelpIcons = true;
            
            // Slot 0 is the active indicator and slot 1 the inactive one, selected per arm in
            // Draw.
            _weaponActiveIcon = new Texture2D[2];
            _weaponActiveIcon[0] = content.Load<Texture2D>("textures/ui/weapon_active");
            _weaponActiveIcon[1] = content.Load<Texture2D>("textures/ui/weapon_inactive");

            // Background rectangle for the speed readout, sized to the text "Speed:88888 MPH" so
            // it spans a full readout.
            _speedRect.X = (int)_speedPosition.X;
            _speedRect.Y = (int)_speedPosition.Y;
            _speedRect.Width = (int)_hudText.MeasureString("Speed:88888 MPH").X;
            _speedRect.Height = (int)_hudText.MeasureString("Speed:88888 MPH").Y;
        }

        /* Attempt to assign a sentinel to the UI.
         * @param s The sentinel to set.
         */
        public void AssignSentinel(LogSentinel s)
        {
            // Reassigning the current sentinel does nothing, which avoids registering the same
            // observer twice.
            if (_sentinel == s)
                return;

            // Detaches from the previous sentinel first, so only the current one notifies this UI.
            if (_sentinel != null)
                _sentinel.RemoveObserver(this);

            _sentinel = s;
            _sentinel.AddObserver(this);
        }

        /// <summary>
        /// Stored matrices are used by every world-to-screen projection in Draw and DrawHUDIcon
        /// until replaced.
        /// </summary>
        public void UpdateCameraViewWorld(Matrix v, Matrix w)
        {
            _view = v;
            _world = w;
        }

        public void UpdateCameraProjection(Matrix p)
        {
            _projection = p;
        }

        /// <summary>
        /// Draws the whole HUD in two sprite batches: a default batch whose draw order puts world
        /// markers under the panels, followed by an opaque batch that copies the damage monitor
        /// image on top.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            // Nothing is drawn once BeNotified has cleared the sentinel.
            if (_sentinel != null)
            {
                _spriteBatch.Begin();
                {
                    // World markers are drawn first so that the backgrounds and panels drawn
                    // afterwards in the same batch appear over them.
                    DrawAllHUDIcons();
                    _spriteBatch.Draw(_background[0], _backgroundDestination[0], Color.White);
                    _spriteBatch.Draw(_background[1], _backgroundDestination[1], Color.White);
                    DrawBearingInfo();
                    DrawSpeedDisplay();
                    DrawCountdownClock();
                    DrawHelpIcons();

                    // weapons disabled
                    if (_sentinel == null)
                    {
                        _spriteBatch.Draw(_leftWeaponNone, _weaponDestination[0], Color.White);
                        _spriteBatch.Draw(_rightWeaponNone, _weaponDestination[1], Color.White);
                    }
                    else
                    {
                        // left weapon
                        if(_sentinel.LeftArm == null)
                        {
                            _spriteBatch.Draw(_leftWeaponNone, _weaponDestination[0], Color.White);
                        }
                        else
                        {
                            // Aim point is 100 units along the normalised launch direction from
                            // launch position 0, projected to screen coordinates with identity
                            // world, since the point is already in world space.
                            Vector3 dir = _sentinel.LeftArm.LaunchDirection;
                            dir.Normalize();
                            dir = dir * 100;

                            Vector3 targetPosition = _sentinel.LeftArm.LaunchPosition(0) + dir;
                            
                            Viewport port = _device.Viewport;
                            Vector3 targetScreenPos = port.Project( targetPosition, 
                                                                    _projection, 
                                                                    _view, 
                                                                    Matrix.Identity);
                            _targetCirclePosition[0].X = targetScreenPos.X;
                            _targetCirclePosition[0].Y = targetScreenPos.Y;
                            // Circle size follows heat but never drops below 0.1, so it stays
                            // visible when cold; heat 0.5 draws it at half texture size.
                            float scale = MathHelper.Max(0.1f, _sentinel.LeftArm.Heat);
                            _spriteBatch.Draw(_targetCircle, _targetCirclePosition[0], null, Color.White, 0, _targetCircleOrigin, scale, SpriteEffects.None, 0);

                            // Example: a 200-pixel-wide scale texture at heat 0.5 shows a
                            // 100-pixel-wide source window.
                            scale = _sentinel.LeftArm.Heat;
                            if(scale != _lastLeftWeaponHeat)
                            {
                                _leftWeaponOverheatSourceRectangle.Width = (int)(_leftWeaponOverheat.Width * scale);
                                _lastLeftWeaponHeat = scale;
                            }

                            // Called before the panel is drawn, so the panel is layered over the
                            // ammo animation.
                            DrawLeftAmmoAnimation();

                            _spriteBatch.Draw(_leftWeaponActive, _weaponDestination[0], Color.White);
                            _spriteBatch.Draw(_weaponIcon[(int)_sentinel.LeftArm.WeaponType], _leftWeaponIconPosition, Color.White);

                            // Checked after DrawLeftAmmoAnimation, which may already have switched
                            // the phase to Firing during this frame.
                            if (_leftAnimationPhase == AmmoAnimation.Loaded)
                            {
                                _spriteBatch.Draw(_ammoIcon[(int)_sentinel.LeftArm.WeaponType], _leftWeaponAmmoPosition, Color.White);
                            }

                            if (_sentinel.LeftArm.IsOverheated)
                            {
                                _spriteBatch.Draw(_overheatIcon, _leftWeaponIconPosition, Color.White);
                            }

                            _spriteBatch.Draw(_leftWeaponOverheat, _leftWeaponOverheatScalePosition, _leftWeaponOverheatSourceRectangle, Color.White);

                            // The indicator shows inactive when the firing mode is right-only or
                            // the left arm is overheated.
                            if (_sentinel.DesiredFiringMode == LogSentinel.FiringMode.RightOnly
                                || _sentinel.LeftArm.IsOverheated)
                            {
                                _spriteBatch.Draw(_weaponActiveIcon[1], _leftWeaponActiveIndicatorPosition, Color.White);
                            }
                            else
                            {
                                _spriteBatch.Draw(_weaponActiveIcon[0], _leftWeaponActiveIndicatorPosition, Color.White);
                            }
                        }

                        // right weapon
                        if(_sentinel.RightArm == null)
                        {
                            _spriteBatch.Draw(_rightWeaponNone, _weaponDestination[1], Color.White);
                        }
                        else
                        {
                            Vector3 dir = _sentinel.RightArm.LaunchDirection;
                            dir.Normalize();
                            dir = dir * 100;
                        
                            Vector3 targetPosition = _sentinel.RightArm.LaunchPosition(0) + dir;
                            Vector3 targetScreenPos = _device.Viewport.Project( targetPosition, 
                                                                            _projection, 
                                                                            _view, 
                                                                            Matrix.Identity);
                            _targetCirclePosition[1].X = targetScreenPos.X;
                            _targetCirclePosition[1].Y = targetScreenPos.Y;
                            float scale = MathHelper.Max(0.1f, _sentinel.RightArm.Heat);
                            _spriteBatch.Draw(_targetCircle, _targetCirclePosition[1], null, Color.White, 0, _targetCircleOrigin, scale, SpriteEffects.None, 0);

                            scale = _sentinel.RightArm.Heat;
                            if(scale != _lastRightWeaponHeat)
                            {
                                // Right scale grows leftward: with a 200-pixel texture at heat
                                // 0.25, the width is 50, the source X is 150 so the rightmost 50
                                // pixels are shown, and the draw X is 952 - 50 = 902, keeping the
                                // right edge at 952.
                                _rightWeaponOverheatSourceRectangle.Width = (int)(_rightWeaponOverheat.Width * scale);
                                _rightWeaponOverheatSourceRectangle.X = _rightWeaponOverheat.Width - _rightWeaponOverheatSourceRectangle.Width;
                                _rightWeaponOverheatScalePosition.X = _rightWeaponOverheatScaleOriginalPosition.X - _rightWeaponOverheatSourceRectangle.Width;
                                _lastRightWeaponHeat = scale;
                            }

                            DrawRightAmmoAnimation();

                            _spriteBatch.Draw(_rightWeaponActive, _weaponDestination[1], Color.White);
                            // Recomputed every frame from the current weapon's icon width, then
                            // drawn mirrored so the icon faces the left panel's.
                            _rightWeaponIconPosition.X = 952-_weaponIcon[(int)_sentinel.RightArm.WeaponType].Width;
                            _spriteBatch.Draw(  _weaponIcon[(int)_sentinel.RightArm.WeaponType], _rightWeaponIconPosition, 
                                                null, 
                                                Color.White, 0, 
                                                Vector2.Zero, 
                                                1.0f, 
                                                SpriteEffects.FlipHorizontally, 
                                                0);
                            if (_sentinel.RightArm.IsOverheated)
                            {
                                _spriteBatch.Draw(_overheatIcon, _rightWeaponIconPosition, Color.White);
                            }

                            _spriteBatch.Draw(_rightWeaponOverheat, _rightWeaponOverheatScalePosition, _rightWeaponOverheatSourceRectangle, Color.White);

                            // The indicator shows inactive when the firing mode is left-only or
                            // the right arm is overheated.
                            if (_sentinel.DesiredFiringMode == LogSentinel.FiringMode.LeftOnly
                                || _sentinel.RightArm.IsOverheated)
                            {
                                _spriteBatch.Draw(_weaponActiveIcon[1], _rightWeaponActiveIndicatorPosition, Color.White);
                            }
                            else
                            {
                                _spriteBatch.Draw(_weaponActiveIcon[0], _rightWeaponActiveIndicatorPosition, Color.White);
                            }
                        }
                    }
                }

                _spriteBatch.End();
                // Opaque blending ignores alpha, so the monitor's dark grey clear colour fully
                // covers its destination rectangle.
                _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque);
                _spriteBatch.Draw(_damageMonitor, _damageDestination, Color.White);
                _spriteBatch.End();
            }
        }

        /// <summary>
        /// Draws icons 0 to 5 only while help is enabled, icon 6 only when both arms exist as well,
        /// and icon 7 on every call regardless of the toggle.
        /// </summary>
        private void DrawHelpIcons()
        {
            if(_wantsHelpIcons == true)
            {
                for(int i = 0; i != 6; i++)
                {
                _spriteBatch.Draw(_controllerHelpIcon[i], _controllerHelpIconPosition[i], Color.White);
                }
                
                if(_sentinel != null
                    && _sentinel.LeftArm != null
                    && _sentinel.RightArm != null)
                {
                    _spriteBatch.Draw(_controllerHelpIcon[6], _controllerHelpIconPosition[6], Color.White);
                }
            }

            _spriteBatch.Draw(_controllerHelpIcon[7], _controllerHelpIconPosition[7], Color.White);
                        
        }

        private void DrawCountdownClock()
        {
            // The clock is omitted whenever the simulation manager returns no countdown clock.
            CountdownClock cc = _sentinel.SimManager.CountdownClock();
            if(cc != null)
            {
                float fr = cc.FractionRemaining();
                // While more than 0.983 of the time remains, the text is enlarged by (fr - 0.983)
                // * 500, floored at 1: fr = 1.0 gives 8.5x, and from fr = 0.985 downward it is
                // normal size.
                if(fr > 0.983f)
                {
                    float scale = MathHelper.Max(1.0f, ((fr - 0.983f) * 500));
                    _spriteBatch.DrawString(_hudText, cc.Text, _countdownClockPosition, Color.Aquamarine, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
                }
                else
                {
                    _spriteBatch.DrawString(_hudText, cc.Text, _countdownClockPosition, Color.Aquamarine);
                }
            }
        }

        private void DrawSpeedDisplay()
        {
            // Multiplies the body's velocity magnitude by 2.2369, the metres-per-second to
            // miles-per-hour ratio, and truncates toward zero.
            int mph = (int)(_sentinel.Body.LinearVelocity.Length() * 2.2369f);

            // Clamps at 9999 so that each of the four digits below stays within the ten cached
            // digit strings.
            if(mph >= 10000)
            {
                mph = 9999;
            }
            // Splits into four decimal digits, e.g. 1234 gives 1, 2, 3, 4, and 42 gives 0, 0, 4,
            // 2, so leading zeros are shown.
            int thousand = mph / 1000;
            int hundred = (mph - thousand * 1000) / 100;
            int ten = (mph - thousand * 1000 - hundred * 100) / 10;
            int one = mph - thousand * 1000 - hundred * 100 - ten * 10;

            _spriteBatch.Draw(_speedBackground, _speedRect, Color.White);
            Vector2 pos = _speedPosition;
            // Each piece is drawn at a position advanced by the measured width of the previous
            // piece, because the font's digits need not share one width.
            _spriteBatch.DrawString(_hudText, "Speed:", pos, Color.Aquamarine);
            
            Vector2 size = _hudText.MeasureString("Speed:");
            pos.X += size.X;
            _spriteBatch.DrawString(_hudText, _number[thousand], pos, Color.Aquamarine);
            size = _hudText.MeasureString(_number[thousand]);
            pos.X += size.X;
            _spriteBatch.DrawString(_hudText, _number[hundred], pos, Color.Aquamarine);
            size = _hudText.MeasureString(_number[hundred]);
            pos.X += size.X;
            _spriteBatch.DrawString(_hudText, _number[ten], pos, Color.Aquamarine);
            size = _hudText.MeasureString(_number[ten]);
            pos.X += size.X;
            _spriteBatch.DrawString(_hudText, _number[one], pos, Color.Aquamarine);
            size = _hudText.MeasureString(_number[one]);
            // Leaves a gap twice the width of the last digit before the unit text.
            pos.X += size.X*2;
            _spriteBatch.DrawString(_hudText, "MPH", pos, Color.Aquamarine);
        }

        /// <summary>
        /// Scrolls the body strip by the sentinel's rotation and the torso strip by the body
        /// rotation plus the torso rotation, then draws the centre cross and a diagram whose body
        /// part turns with the torso rotation.
        /// </summary>
        private void DrawBearingInfo()
        {
            float bearing = _sentinel.LeftRightRotation;
            // Angles below -pi/2 are shifted up by 2 pi, so the source window's X keeps increasing
            // with the angle across that range.
            if(bearing < -MathHelper.PiOver2)
            {
                bearing += MathHelper.TwoPi;
            }
            // Maps the angle to a texture X at 642 pixels per full turn, offset by 832: angle 0
            // gives X 832, pi gives 1153, and -pi/2 gives 671.
            _bearingSlidingRectangle.X = (int)(((bearing) / MathHelper.TwoPi) * 642.0f + 832.0f);
            _spriteBatch.Draw(  _bearing, _bearingTargetRectangle, 
                                _bearingSlidingRectangle,
                                Color.White);
            
            bearing = _sentinel.TorsoLeftRightRotation + _sentinel.LeftRightRotation;
            if(bearing < -MathHelper.PiOver2)
            {
                bearing += MathHelper.TwoPi;
            }
            _bearingSlidingRectangle.X = (int)(((bearing) / MathHelper.TwoPi) * 642.0f + 832.0f);
            _spriteBatch.Draw(  _bearingTorso,
                                _bearingTorsoTargetRectangle,
                                _bearingSlidingRectangle,
                                Color.White);

            // Centre cross at a quarter of the target texture's size, always at the viewport
            // centre.
            _spriteBatch.Draw(_targetCross, _targetCirclePosition[2], null, Color.White, 0, _targetCircleOrigin, 0.25f, SpriteEffects.None, 0);

            // Body diagram rotates by the torso rotation alone while the torso diagram stays
            // upright, both about the same centre.
            _spriteBatch.Draw(_bearingDiagramBody, _bearingDiagramPosition, null, Color.White, _sentinel.TorsoLeftRightRotation, _bearingDiagramOrigin, 1.0f, SpriteEffects.None, 0);
            _spriteBatch.Draw(_bearingDiagramTorso, _bearingDiagramPosition, null, Color.White, 0, _bearingDiagramOrigin, 1.0f, SpriteEffects.None, 0);

            
        }

        private void DrawAllHUDIcons()
        {
            // Each actor supplies its own icon type and health fraction; actors reporting None are
            // skipped in DrawHUDIcon.
            foreach (var it in _sentinel.SimManager.Actors)
            {
                IngameHUDIconType type = it.WantsIngameHUDIcon();
                Vector3 pos = it.Position;
                DrawHUDIcon(type, pos, it.HealthFraction());
            }

            foreach (var it in _sentinel.SimManager.AdditionalHUDMarkers())
            {
                // Extra markers pass health 0, so a Friend or Enemy marker from this list would
                // get a zero-width health bar.
                DrawHUDIcon(it.IngameHUDIconType, it.Position, 0);
            }
        }

        /// <summary>
        /// Projects a world position to the screen and draws the icon for its type; Friend and
        /// Enemy also get a health bar tinted between red and green with a full-width outline over
        /// it.
        /// </summary>
        private void DrawHUDIcon(IngameHUDIconType type, Vector3 pos, float health)
        {
            if(type == IngameHUDIconType.None)
                return;

            Viewport port = _device.Viewport;
            Vector3 screenPos = port.Project(   pos,
                                                _projection,
                                                _view,
                                                Matrix.Identity);
            Vector2 position = Vector2.Zero;
            position.X = screenPos.X;
            position.Y = screenPos.Y;

            Rectangle rect = Rectangle.Empty;
            rect.X = (int)position.X;
            rect.Y = (int)(position.Y - _inworldHUDIconOrigin.Y);
            // Bar width scales the icon width by health, so 0.5 on a 64-pixel icon gives a
            // 32-pixel bar of height 16.
            rect.Width = (int)(_inworldHUDIcon[(int)type].Width * health);
            rect.Height = 16;
            switch(type)
            {
                case IngameHUDIconType.Waypoint:
                    // Only points with projected depth below 1 are drawn, leaving out positions at
                    // or beyond the far plane.
                    if(screenPos.Z < 1)
                    {
                        _spriteBatch.Draw(_inworldHUDIcon[(int)type], position, null, Color.White, 0, _inworldHUDIconOrigin, 1.0f, SpriteEffects.None, 0);
                    }
                    break;
                case IngameHUDIconType.Friend:
                case IngameHUDIconType.Enemy:
                    if(screenPos.Z < 1)
                    {
                        _spriteBatch.Draw(_inworldHUDIcon[(int)type], position, null, Color.White, 0, _inworldHUDIconOrigin, 1.0f, SpriteEffects.None, 0);
                        // Colour moves from red at health 0 to green at health 1; health 0.5 gives
                        // an even mix.
                        _spriteBatch.Draw(_healthTexture, rect, null, Color.Lerp(Color.Red, Color.Green, health), 0, _inworldHUDIconOrigin, SpriteEffects.None, 0);
                        // The outline uses the full icon width so the bar's missing portion stays
                        // visible against it.
                        rect.Width = _inworldHUDIcon[(int)type].Width;
                        _spriteBatch.Draw(_healthOutlineTexture, rect, null, Color.White, 0, _inworldHUDIconOrigin, SpriteEffects.None, 0);
                    }
                    break;
            }
        }

        /// <summary>
        /// Advances and draws the right arm's ammo animation; progress is counted per call rather
        /// than per elapsed time.
        /// </summary>
        private void DrawRightAmmoAnimation()
        {
            float percentComplete = _sentinel.RightArm.ReloadFraction();
            switch (_rightAnimationPhase)
            {
                case AmmoAnimation.Loaded:
                    _spriteBatch.Draw(_ammoIcon[(int)_sentinel.RightArm.WeaponType], _rightWeaponAmmoPosition, Color.White);
                    // Clears the arm's HasFired flag here, so each shot starts exactly one Firing
                    // animation.
                    if (_sentinel.RightArm.HasFired)
                    {
                        _sentinel.RightArm.HasFired = false;
                        _rightAnimationPhase = AmmoAnimation.Firing;
                        _rightAmmoAnimationAmount = 0;
                    }
                    break;

                case AmmoAnimation.Firing:
                    Vector2 pos = _rightWeaponAmmoPosition;
                    // Slides the icon upward by the progress times the icon height, one full
                    // height by the end.
                    pos.Y -= _rightAmmoAnimationAmount * _ammoIcon[(int)_sentinel.RightArm.WeaponType].Height;
                    _spriteBatch.Draw(_ammoIcon[(int)_sentinel.RightArm.WeaponType], pos, Color.White);

                    // Steps of 0.2 end the slide after about five or six calls, depending on float
                    // rounding at the 1.0 comparison.
                    _rightAmmoAnimationAmount += 0.2f;

                    if (_rightAmmoAnimationAmount > 1.0f)
                    {
                        _rightAnimationPhase = AmmoAnimation.Loading;
                    }
                    break;

                case AmmoAnimation.Loading:
                    Color col = Color.Lerp(Color.White, Color.Transparent, percentComplete);
                    
                    // A red icon marks the arm as reloading while the percentage text is shown
                    // beside it.
                    _spriteBatch.Draw(_ammoIcon[(int)_sentinel.RightArm.WeaponType], _rightWeaponAmmoPosition, Color.Red);

                    _spriteBatch.DrawString(  _hudText,
                                                percentageString(_sentinel.RightArm.ReloadPercentage()),
                                                _rightWeaponAmmoRechargePosition,
                                                Color.Aquamarine);
                    
                    // A reload fraction of zero or below ends the reload and restores the loaded
                    // icon.
                    if (percentComplete <= 0)
                    {
                        _rightAnimationPhase = AmmoAnimation.Loaded;
                    }
                    break;
            }
        }

        /// <summary>
        /// Mirrors DrawRightAmmoAnimation for the left arm, using the left phase, progress, and
        /// positions.
        /// </summary>
        private void DrawLeftAmmoAnimation()
        {
            float percentComplete = _sentinel.LeftArm.ReloadFraction();
            switch (_leftAnimationPhase)
            {
                case AmmoAnimation.Loaded:
                    _spriteBatch.Draw(_ammoIcon[(int)_sentinel.LeftArm.WeaponType], _leftWeaponAmmoPosition, Color.White);

                    // Consumes the left arm's HasFired flag, so each shot triggers a single Firing
                    // animation.
                    if (_sentinel.LeftArm.HasFired)
                    {
                        _sentinel.LeftArm.HasFired = false;
                        _leftAnimationPhase = AmmoAnimation.Firing;
                        _leftAmmoAnimationAmount = 0;
                    }
                    break;

                case AmmoAnimation.Firing:
                    Vector2 pos = _leftWeaponAmmoPosition;
                    pos.Y -= _leftAmmoAnimationAmount * _ammoIcon[(int)_sentinel.LeftArm.WeaponType].Height;
                    
                    _spriteBatch.Draw(_ammoIcon[(int)_sentinel.LeftArm.WeaponType], pos, Color.White);

                    _leftAmmoAnimationAmount += 0.2f;

                    if (_leftAmmoAnimationAmount > 1.0f)
                    {
                        _leftAnimationPhase = AmmoAnimation.Loading;
                    }
                    break;

                case AmmoAnimation.Loading:
                    Color col = Color.Lerp(Color.White, Color.Transparent, percentComplete);
                    
                    _spriteBatch.Draw(_ammoIcon[(int)_sentinel.LeftArm.WeaponType], _leftWeaponAmmoPosition, Color.Red);

                    _spriteBatch.DrawString(  _hudText,
                                                percentageString(_sentinel.LeftArm.ReloadPercentage()),
                                                _leftWeaponAmmoRechargePosition,
                                                Color.Aquamarine);
                    

                    if (percentComplete <= 0)
                    {
                        _leftAnimationPhase = AmmoAnimation.Loaded;
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps p to the cached string for 100 - p, so p = 30 gives "70%"; p of 0 or less gives
        /// "100%", p of 100 or more gives "0%", and indices stay within 1 to 99.
        /// </summary>
        private string percentageString(int p)
        {
            if(p <= 0)
            {
                return "100%";
            }
            if(p >= 100)
            {
                return "0%";
            }

            return _percentage[100 - p];
        }

        /// <summary>
        /// Releases the sprite batch, render target and textures; the HUD must not be drawn
        /// afterward.
        /// </summary>
        public void Dispose()
        {
            _spriteBatch.Dispose();
            _background[0].Dispose();
            _background[1].Dispose();
            _leftWeaponNone.Dispose();
            _leftWeaponActive.Dispose();
            _rightWeaponActive.Dispose();
            _rightWeaponNone.Dispose();
            _leftWeaponOverheat.Dispose();
            _rightWeaponOverheat.Dispose();
            for (int i = 0; i != (int)Render.Weapon.WeaponType.MAX; i++)
            {
                _weaponIcon[i].Dispose();
                _ammoIcon[i].Dispose();
            }
            _overheatIcon.Dispose();
            _bearing.Dispose();
            _bearingTorso.Dispose();
            _targetCircle.Dispose();
            _damageMonitor.Dispose();
            _targetCross.Dispose();
            _bearingDiagramBody.Dispose();
            _bearingDiagramTorso.Dispose();
            _healthTexture.Dispose();
            
            // Only slots that were loaded are disposed, because the unloaded HUD icon slots are
            // null.
            for (int i = 0; i != (int)IngameHUDIconType.MAX; i++)
            {
                if(_inworldHUDIcon[i] != null)
                {
                    _inworldHUDIcon[i].Dispose();
                }
            }

            _healthOutlineTexture.Dispose();
            _speedBackground.Dispose();
        }

        /* Draw a representation of the Sentinel with damage indicators.
         * @param gameTime The current game time.
         * @param view The camera's view matrix.
         * @param projection The camera's projection matrix.
         * @param lightViewProjection The view projection matrix of the Sentinel's light.
         */
        public void DrawDamageMonitor(  GameTime gameTime, 
                                        Matrix view,
                                        Matrix projection,
                                        Matrix lightViewProjection)
        {
            // Redirects rendering to the monitor target and clears colour and depth, so each call
            // starts from a blank dark grey image.
            _device.SetRenderTarget(_damageMonitor);
            _device.Clear(ClearOptions.Target | ClearOptions.DepthBuffer, Color.DarkGray, 1.0f, 0);
            // Resets depth and blend state, since sprite batches change them, and the 3D model
            // needs depth testing and opaque blending.
            _device.DepthStencilState = DepthStencilState.Default;
            _device.BlendState = BlendState.Opaque;

            if (_sentinel != null)
            {
                if (!_sentinel.isDead())
                {
                    // Forces the renderable visible and adds the damage tint only for this draw,
                    // then removes the tint and restores the previous visibility so the main scene
                    // is unaffected.
                    bool isVisible = _sentinel.Renderable.IsVisible;
                    _sentinel.Renderable.IsVisible = true;
                    _sentinel.Renderable.AddOverrideColour(_sentinel.DamageIndicator());
                    _sentinel.Renderable.Draw(  _device, 
                                                gameTime, 
                                                view, 
                                                projection,
                                                lightViewProjection,
                                                false);
                    _sentinel.Renderable.RemoveOverrideColour();
                    _sentinel.Renderable.IsVisible = isVisible;
                }
            }
            // Returns rendering to the back buffer even when no sentinel was drawn.
            _device.SetRenderTarget(null);
        }

        /// <summary>
        /// Returns false only when the observed sentinel reports AboutToBeRemoved, after dropping
        /// the reference so no drawing touches a removed actor; every other event returns true.
        /// </summary>
        public bool BeNotified(Actor subject, Actor.Events e, object clientData)
        {
            LogSentinel sentinel = subject as LogSentinel;
            if (sentinel == _sentinel)
            {
                if (e == Actor.Events.AboutToBeRemoved)
                {
                    _sentinel = null;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True only while a sentinel is assigned and not dead.
        /// </summary>
        public bool SentinelAlive
        {
            get { return (_sentinel != null && !_sentinel.isDead()); }
        }

        /// <summary>
        /// Affects only help icons 0 to 6; icon 7 is drawn either way.
        /// </summary>
        public void ToggleShowHideHelpIcons()
        {
            _wantsHelpIcons = !_wantsHelpIcons;
        }
    }
}
