/*
 * Drives a player-controlled sentinel actor. It wraps the rendered Sentinel model and its optional
 * left and right arms in LogWeapon objects. Keyboard, mouse and gamepad input becomes torso and
 * arm aim, firing flags, zoom, and vehicle throttle and steering. ProcessInput only records intent
 * (WantsToFire, zoom direction, body input), and doUpdate later acts on it by firing weapons,
 * advancing zoom and periodically re-levelling the physics body. FixupSimManager must run after
 * arms are created or replaced, because it fills the range table that CloseWithEnemiesRange reads;
 * the research upgrade methods call it themselves after rebuilding the weapons.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using MultiTerrain.Render;
using TomlinCraftEngine.Common;
using MultiTerrain.PhysicsObjects.Vehicle;
using Jitter.LinearMath;

namespace MultiTerrain.Log
{
    /// <summary>
    /// An Actor whose body, arms and torso belong to a shared Sentinel model; this class owns the
    /// weapon wrappers and input state layered on top of it.
    /// </summary>
    public class LogSentinel : Actor
    {
        /// <summary>
        /// Which arms respond to the fire button; the two triggers switch between these modes only
        /// when both arms exist.
        /// </summary>
        public enum FiringMode
        {
            Linked,
            LeftOnly,
            RightOnly
        }

        private LogWeapon _leftArm;
        private LogWeapon _rightArm;
        private Random _random;
        /// <summary>
        /// Keyboard snapshots for edge detection: the Space release in ComputeMotionPhysics needs
        /// the previous frame's state, which ProcessInput saves at its very end.
        /// </summary>
        private KeyboardState _currentKeyState;
        private KeyboardState _previousKeyState;
        /// <summary>
        /// Baseline for mouse deltas. ProcessInput reads but does not store mouse state, so its
        /// deltas are measured from the snapshot taken in the constructor or in ResetMouseState.
        /// </summary>
        private MouseState _previousMouseState;
        private Sentinel _sentinel;
        private FiringMode _firingMode = FiringMode.Linked;

        /// <summary>
        /// Magnification level, kept in the range 0 to 1 by adjustZoom; 0 is fully zoomed out.
        /// </summary>
        public float Zoom
        {
            get
            {
                return _zoom;
            }
        }

        public FiringMode DesiredFiringMode
        {
            get
            {
                return _firingMode;
            }
        }

        private ZoomDirection _zoomDirection = ZoomDirection.ZoomOut;
        private enum ZoomDirection
        {
            Magnify,
            ZoomOut
        }

        private float _speed;

        /// <summary>
        /// Weapons are wrapped only for arms the sentinel actually has, so _leftArm or _rightArm
        /// may stay null. The range table is sized for the four ClosingDistanceType entries written
        /// by setClosingDistances; it holds zeros until FixupSimManager runs.
        /// </summary>
        public LogSentinel(Sentinel sentinel, Vector3 position, float leftRightRotation, ActorDefinition def) :
            base(sentinel, position, leftRightRotation, def)
        {
            _sentinel = sentinel;
            if (sentinel.HasLeftArm)
            {
                _leftArm = new LogWeapon(sentinel.LeftArm.Type, determineDamage(sentinel.LeftArm.Type), this, sentinel.LeftArm);
            }
            if (sentinel.HasRightArm)
            {
                _rightArm = new LogWeapon(sentinel.RightArm.Type, determineDamage(sentinel.RightArm.Type), this, sentinel.RightArm);
            }
            _random = new Random();
            _previousMouseState = Mouse.GetState();
            _closeWithEnemiesRange = new float[4];
            _zoom = 0.0f;
            _lastJiggleTime = 0.0;
        }

        private bool _braking;
        private bool _reverse;

        private PlayerIndex _playerIndex;
        public PlayerIndex PlayerIndex
        {
            get
            {
                return _playerIndex;
            }
            set
            {
                _playerIndex = value;
            }
        }

        /// <summary>
        /// Maps a weapon type to per-hit damage; shells of both kinds share 20, and any type not
        /// listed gets 100.
        /// </summary>
        private int determineDamage(Weapon.WeaponType weaponType)
        {
            switch (weaponType)
            {
                case Weapon.WeaponType.Chaingun:
                    return 2;
                case Weapon.WeaponType.MissileLauncher:
                    return 10;
                case Weapon.WeaponType.Shell:
                case Weapon.WeaponType.ShellShort:
                    return 20;
                case Weapon.WeaponType.Plasma:
                    return 4;
                case Weapon.WeaponType.FlameThrower:
                    return 2;
            }
            return 100;
        }

        /// <summary>
        /// Fills the closing-distance table from arm ranges. The single-weapon entry is the longest
        /// arm range, while the all-weapons entries use the shortest, since only that distance is
        /// in reach of every arm. With ranges 40 and 100 the entries are 100, 40, 20 and 10. With
        /// no arms, min stays float.MaxValue and max stays 0.
        /// </summary>
        private void setClosingDistances()
        {
            float minArmRange = float.MaxValue;
            float maxArmRange = 0;
            if ((_leftArm != null) && (_rightArm != null))
            {
                minArmRange = MathHelper.Min(MathHelper.Min(minArmRange, _leftArm.Range), _rightArm.Range);
                maxArmRange = MathHelper.Max(MathHelper.Max(maxArmRange, _leftArm.Range), _rightArm.Range);
            }
            else if (_leftArm != null)
            {
                minArmRange = MathHelper.Min(minArmRange, _leftArm.Range);
                maxArmRange = MathHelper.Max(maxArmRange, _leftArm.Range);
            }
            else if (_rightArm != null)
            {
                minArmRange = MathHelper.Min(minArmRange, _rightArm.Range);
                maxArmRange = MathHelper.Max(maxArmRange, _rightArm.Range);
            }
            _closeWithEnemiesRange[(int)ClosingDistanceType.MaximumSingleWeapon] = maxArmRange;
            _closeWithEnemiesRange[(int)ClosingDistanceType.MaximumAllWeapons] = minArmRange;
            _closeWithEnemiesRange[(int)ClosingDistanceType.FiftyPercentMaxAllWeapons] = minArmRange * 0.5f;
            _closeWithEnemiesRange[(int)ClosingDistanceType.TwentyFivePercentMaxAllWeapons] = minArmRange * 0.25f;
        }

        private float[] _closeWithEnemiesRange;

        private TimeSpan _nextDampBodyTime;

        /// <summary>
        /// Zoom advances even when inactive so ZoomChanged is reset. While active and alive, the
        /// actor dies if it sinks below a water layer, each arm updates and fires if input asked it
        /// to, and the body is re-levelled at most every 100 ms. Returns false once dead.
        /// </summary>
        protected override bool doUpdate(GameTime gameTime, bool active)
        {
            adjustZoom(gameTime, active);

            if (active && !isDead())
            {
                if (SimManager.Terrain.HasWaterLayer)
                {
                    if (Position.Y < SimManager.Terrain.WaterHeight)
                    {
                        die();
                    }
                }

                if (_leftArm != null)
                {
                    _leftArm.Update(gameTime, active);
                    if (_leftArm.WantsToFire)
                    {
                        _leftArm.fire(gameTime);
                    }
                }
                if (_rightArm != null)
                {
                    _rightArm.Update(gameTime, active);
                    if (_rightArm.WantsToFire)
                    {
                        _rightArm.fire(gameTime);
                    }
                }

                // _nextDampBodyTime starts at zero, so the first active update corrects
                // orientation immediately.
                if ((gameTime.TotalGameTime > _nextDampBodyTime) && HasBody)
                {
                    _nextDampBodyTime = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(100);
                    DefaultTank body = Body as DefaultTank;
                    DefaultHoverTank hover = Body as DefaultHoverTank;
                    if (body != null)
                    {
                        JMatrix mat = JMatrix.CreateRotationY(LeftRightRotation);
                        // Forces the tank to the actor's yaw only, removing accumulated pitch and
                        // roll.
                        body.CorrectMyOrientation(mat);

                        // Scrolls leg textures with wheel spin: rotation times pi/360 is wrapped
                        // to [-pi, pi], so the offset (5*wrapped + pi)/(64*pi) spans -1/16 to
                        // 6/64; a wheel rotation of 0 gives 1/64.
                        _sentinel.LegUVOffset(0, (5 * MathHelper.WrapAngle((body.Wheels[0].WheelRotation * MathHelper.Pi) / (360)) + MathHelper.Pi) / (64 * MathHelper.Pi));
                        _sentinel.LegUVOffset(1, (5 * MathHelper.WrapAngle((body.Wheels[1].WheelRotation * MathHelper.Pi) / (360)) + MathHelper.Pi) / (64 * MathHelper.Pi));
                    }
                    else if (hover != null)
                    {
                        JMatrix mat = JMatrix.CreateRotationY(LeftRightRotation);
                        hover.CorrectMyOrientation(mat);
                    }
                }
            }
            else
            {
                // While inactive or dead, the next correction time is pushed forward by the
                // elapsed time, so the 100 ms schedule pauses instead of firing at once on resume.
                _nextDampBodyTime += gameTime.ElapsedGameTime;
            }

            return (!isDead());
        }


        private double _lastJiggleTime;
        private float _zoom;

        public bool ZoomChanged { get; set; }

        /// <summary>
        /// Zoom moves linearly at one unit per second toward 1 while magnifying or toward 0
        /// otherwise, then is clamped; going from 0 to full magnification takes one second.
        /// ZoomChanged is true only when the clamped value actually moved.
        /// </summary>
        private void adjustZoom(GameTime gameTime, bool active)
        {
            if (active)
            {
                float startingZoom = _zoom;
                if (_zoomDirection == ZoomDirection.Magnify)
                {
                    _zoom += (float)gameTime.ElapsedGameTime.TotalSeconds;
                }
                else
                {
                    _zoom -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                }
                _zoom = MathHelper.Clamp(_zoom, 0.0f, 1.0f);
                ZoomChanged = (startingZoom != _zoom);
            }
            else
            {
                ZoomChanged = false;
            }
        }

        /// <summary>
        /// Runs once per frame with the frame time in amount. It aims torso and arms, updates the
        /// firing mode, sets fire flags and zoom direction, handles the upgrade button, then passes
        /// driving input to the physics body.
        /// </summary>
        internal void ProcessInput(float amount, InputState inputState)
        {
            PlayerIndex controllingPlayer;
            _currentKeyState = Keyboard.GetState();
            MouseState currentMouseState = Mouse.GetState();
            Vector2 look = inputState.PlayerThumbStickLookVector(_playerIndex);
            // A thumbstick look vector longer than 3 takes priority over the mouse; otherwise the
            // mouse delta is used, and only when the mouse state differs from the baseline.
            if ((currentMouseState != _previousMouseState) || (3 < System.Math.Abs(look.Length())))
            {
                float movementWeight = 4.0f;
                float lookWeight = 1.75f;

                float sx = look.X;
                // The stick is squared with its sign kept: multiplying sx by |sx|*4 turns look.X
                // of 4 into 64 and -4 into -64; Y uses weight 1.75, so look.Y of -4 gives -28 and,
                // negated, a yDiff of 28.
                sx *= System.Math.Sign(sx) * sx * movementWeight;
                float sy = look.Y;
                sy *= System.Math.Sign(sy) * sy * lookWeight;

                float xDiff = 3 < System.Math.Abs(look.Length()) ? sx : currentMouseState.X - _previousMouseState.X;
                float yDiff = 3 < System.Math.Abs(look.Length()) ? -sy : currentMouseState.Y - _previousMouseState.Y;

                // Sensitivity halves as zoom goes from 0 to 1. A 10-pixel mouse move with amount
                // 0.016 at zoom 0 gives 0.075*10*0.016*2 = 0.024 radians.
                float rotation = 0.075f * xDiff * amount * (2.0f - _zoom);

                _sentinel.TorsoLeftRightRotation -= rotation;
                // A turn over 0.174 radians in one frame clears both arms' override launch
                // directions but keeps their pitch.
                if (System.Math.Abs(rotation) > 0.174f)
                {
                    ResetArmUpDownRotation(SetAngularComponent.DoNotSetAngularComponent);
                }
                if (_sentinel.HasLeftArm)
                {
                    _sentinel.LeftArm.UpDownRotation -= 0.075f * yDiff * amount * (2.0f - _zoom);
                }
                if (_sentinel.HasRightArm)
                {
                    _sentinel.RightArm.UpDownRotation -= 0.075f * yDiff * amount * (2.0f - _zoom);
                }
            }



            if (_sentinel.HasLeftArm && _sentinel.HasRightArm)
            {
                // The left trigger moves Linked or LeftOnly to RightOnly and RightOnly back to
                // Linked; the right trigger mirrors this toward LeftOnly.
                if (inputState.IsButtonPressed(Buttons.LeftTrigger, _playerIndex, out controllingPlayer))
                {
                    switch (_firingMode)
                    {
                        case FiringMode.Linked:
                            _firingMode = FiringMode.RightOnly;
                            break;
                        case FiringMode.RightOnly:
                            _firingMode = FiringMode.Linked;
                            break;
                        case FiringMode.LeftOnly:
                            _firingMode = FiringMode.RightOnly;
                            break;
                    }
                }

                if (inputState.IsButtonPressed(Buttons.RightTrigger, _playerIndex, out controllingPlayer))
                {
                    switch (_firingMode)
                    {
                        case FiringMode.Linked:
                            _firingMode = FiringMode.LeftOnly;
                            break;
                        case FiringMode.LeftOnly:
                            _firingMode = FiringMode.Linked;
                            break;
                        case FiringMode.RightOnly:
                            _firingMode = FiringMode.LeftOnly;
                            break;
                    }
                }
            }

            // Mouse left button, A or X fires; both arms share one fire request, and the firing
            // mode decides which arm receives it.
            bool fireLeftArm = (currentMouseState.LeftButton == ButtonState.Pressed) || inputState.IsButtonDown(Buttons.A, _playerIndex, out controllingPlayer) || inputState.IsButtonDown(Buttons.X, _playerIndex, out controllingPlayer);
            bool fireRightArm = fireLeftArm;

            // Holding the right mouse button or B magnifies; releasing it zooms back out through
            // adjustZoom.
            _zoomDirection = (currentMouseState.RightButton == ButtonState.Pressed) || inputState.IsButtonDown(Buttons.B, _playerIndex, out controllingPlayer) ? ZoomDirection.Magnify : ZoomDirection.ZoomOut;
            switch (_firingMode)
            {
                case FiringMode.Linked:
                    // Guards test the model's HasLeftArm/HasRightArm, so each wrapper is only
                    // touched when the matching arm exists.
                    if (_sentinel.HasLeftArm)
                    {
                        _leftArm.WantsToFire = fireLeftArm;
                    }
                    if (_sentinel.HasRightArm)
                    {
                        _rightArm.WantsToFire = fireRightArm;
                    }
                    break;
                case FiringMode.LeftOnly:
                    if (_sentinel.HasLeftArm)
                    {
                        _leftArm.WantsToFire = fireLeftArm;
                    }
                    break;
                case FiringMode.RightOnly:
                    if (_sentinel.HasRightArm)
                    {
                        _rightArm.WantsToFire = fireRightArm;
                    }
                    break;
            }

            if (inputState.IsButtonPressed(Buttons.Y, _playerIndex, out controllingPlayer) || inputState.IsKeyPressed(Keys.Y, _playerIndex, out controllingPlayer))
            {
                Race.WantsUpgradeControl(true);
            }

            // Motion must run before the keyboard snapshot is saved, since its Space release check
            // compares the current keys with the previous frame.
            ComputeMotionPhysics(inputState);
            _previousKeyState = _currentKeyState;
        }

        /// <summary>
        /// Throttle is trigger value minus brake value. A move stick with squared length over 0.56
        /// steers up to 30 degrees either way and ignores WASD. Otherwise W sets full throttle,
        /// replacing the triggers, and S subtracts one, so W plus S gives 0. A and D likewise
        /// cancel to no turn.
        /// </summary>
        private void ComputeMotionPhysics(InputState inputState)
        {
            IDefaultVehicle body = Body as IDefaultVehicle;

            float throttle = 0.0f;
            float turn = 0.0f;

            Vector2 movementVector = inputState.PlayerThumbStickMoveVector(_playerIndex);

            throttle = inputState.ThrottleValue(_playerIndex) - inputState.BrakeValue(_playerIndex);
            bool turnWithThrottling = (0.56f < movementVector.LengthSquared());
            if (turnWithThrottling)
            {
                turn = -movementVector.X * MathHelper.ToRadians(30.0f);
            }
            else
            {
                if (_currentKeyState.IsKeyDown(Keys.W))
                    throttle = 1.0f;
                if (_currentKeyState.IsKeyDown(Keys.S))
                    throttle += -1.0f;
                if (_currentKeyState.IsKeyDown(Keys.A))
                    turn = MathHelper.ToRadians(30.0f);
                if (_currentKeyState.IsKeyDown(Keys.D))
                    turn += MathHelper.ToRadians(-30.0f);
            }

            PlayerIndex controllingPlayer;
            // Because && binds before ||, the 0.75 second cooldown applies only to Space being
            // released; pressing the right stick triggers the hop every time.
            if (((SimManager.GameTimeSeconds() - _lastJiggleTime) > .75)
                && _currentKeyState.IsKeyUp(Keys.Space) && _previousKeyState.IsKeyDown(Keys.Space) ||
                inputState.IsButtonPressed(Buttons.RightStick, _playerIndex, out controllingPlayer))
            {
                // Hop recovery: lifts the body 2 units, levels it to the current yaw, cuts linear
                // and angular velocity to a tenth, then applies an upward impulse equal to its
                // mass.
                JVector pos = this.Body.Position;
                pos.Y = pos.Y + 2;
                this.Body.Position = pos;
                this.Body.Orientation = JMatrix.CreateRotationY(LeftRightRotation);
                this.Body.LinearVelocity *= 0.1f;
                this.Body.AngularVelocity *= 0.1f;
                this.Body.ApplyImpulse(JVector.Up * this.Body.Mass);
                _lastJiggleTime = SimManager.GameTimeSeconds();
            }

            body.SetInput(throttle, turn);
        }

        /// <summary>
        /// Kinematic driving without a physics body. Speed is an unsigned magnitude, and _reverse
        /// chooses direction: W while reversing brakes and returns to forward. S while forward
        /// brakes, unless speed is under 1, in which case it switches straight to reverse
        /// acceleration.
        /// </summary>
        private void ComputeMotionNoPhysics(float amount)
        {
            float brake = 0.0f;
            float accelerate = 0.0f;
            Vector3 moveVector = Vector3.Zero;

            if (_currentKeyState.IsKeyDown(Keys.W))
            {
                if (_reverse)
                {
                    brake = 10.0f;
                    _braking = true;
                    _reverse = false;
                }
                else
                {
                    accelerate = powerCurve();
                }
            }

            if (_currentKeyState.IsKeyDown(Keys.S))
            {
                if (!_reverse && _speed < 1.0f)
                {
                    _reverse = true;
                }
                if (!_reverse)
                {
                    brake = 10.0f;
                    _braking = true;
                }
                else
                {
                    accelerate = powerCurve();
                    _reverse = true;
                    _braking = false;
                }
            }

            float extraFrictionQuadratic = 0.25f;
            float ramp = 1.0f;
            // Net deceleration along Z is drag (0.25*speed squared + speed) plus brake minus
            // power. Starting from speed 0 with W held and amount 0.1, power is 5, Z is -5,
            // velocity Z is -0.5, so speed becomes 0.5 and the step moves -0.05.
            Vector3 acceleration = new Vector3(0, 0, -accelerate + extraFrictionQuadratic * _speed * _speed + ramp * _speed + brake);

            int speedIsMotion = (_reverse) ? -1 : 1;
            Vector3 velocityVector = new Vector3(0, 0, (-_speed + (acceleration.Z * amount)) * speedIsMotion);
            _speed = velocityVector.Length();
            Vector3 motion = new Vector3(0, 0, velocityVector.Z * amount);

            float turningFactor = 0;
            float turningRate = MathHelper.PiOver2;
            if (_currentKeyState.IsKeyDown(Keys.A))
            {
                turningFactor -= turningRate * amount;
            }
            if (_currentKeyState.IsKeyDown(Keys.D))
            {
                turningFactor += turningRate * amount;
            }
            // Turning rate is pi/2 radians per second. The step is rotated by the heading minus
            // the turn, and the heading only changes if the move lands on acceptable ground;
            // multiplying by speedIsMotion inverts steering in reverse.
            Vector3 acrossMotion = Vector3.Transform(motion, Matrix.CreateRotationY(LeftRightRotation - turningFactor));

            if (TryToMoveTo(acrossMotion, amount))
            {
                SetLeftRightRotation(LeftRightRotation - (turningFactor * speedIsMotion));
            }
        }

        /// <summary>
        /// Power as a function of speed: speeds of 1 or below and from 5 to under 15 give speed+5,
        /// speeds between 1 and 5 give twice the speed, and 15 or more gives 20 - speed/4. For
        /// example, speed 3 gives 6, 10 gives 15 and 20 gives 15.
        /// </summary>
        private float powerCurve()
        {
            float accel = 1.1f;
            if ((_speed > 1.0f) && (_speed < 5.0f))
            {
                accel = _speed * 2.0f;
            }
            else if (_speed < 15.0f)
            {
                accel = _speed + 5;
            }
            else
            {
                accel = 20.0f - (_speed * 0.25f);
            }
            return accel;
        }

        public float TorsoLeftRightRotation
        {
            set
            {
                _sentinel.TorsoLeftRightRotation = value;
            }
            get
            {
                return _sentinel.TorsoLeftRightRotation;
            }
        }

        /// <summary>
        /// Samples terrain height and normal at the destination and accepts the move only when the
        /// angle between the normalized normal and Vector3.Down is under 45 degrees. On acceptance
        /// the actor snaps to the terrain height there; otherwise the position is left unchanged.
        /// </summary>
        private bool TryToMoveTo(Vector3 moveVector, float amount)
        {
            float mv = moveVector.Length();
            Vector3 modifiedMoveVector = moveVector;

            modifiedMoveVector.Normalize();
            modifiedMoveVector = modifiedMoveVector * (mv + 0.3f);
            Vector3 ourPos = Position;
            float pX = ourPos.X + moveVector.X;
            float pZ = ourPos.Z + moveVector.Z;
            Vector3 estimateNormal = Vector3.Zero;
            float estimateHeight = _sentinel.Terrain.HeightAt(pX, pZ, out estimateNormal);
            estimateNormal.Normalize();
            double normalAngle = System.Math.Acos(Vector3.Dot(estimateNormal, Vector3.Down));
            Vector3 estimateLocation = new Vector3(pX, estimateHeight, pZ);
            if (normalAngle * 180.0f / System.Math.PI < 45.0)
            {
                SetPosition(estimateLocation);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports the left arm's pitch when present, else the right arm's, else 0.
        /// </summary>
        public float UpDownRotation()
        {
            if (_sentinel.HasLeftArm)
            {
                return _sentinel.LeftArm.UpDownRotation;
            }
            else if (_sentinel.HasRightArm)
            {
                return _sentinel.RightArm.UpDownRotation;
            }
            return 0.0f;
        }

        public bool Visible
        {
            set
            {
                _sentinel.IsVisible = value;
            }
        }

        public LogWeapon LeftArm
        {
            get
            {
                return _leftArm;
            }
        }

        public LogWeapon RightArm
        {
            get
            {
                return _rightArm;
            }
        }

        /// <summary>
        /// Indexes the table built by setClosingDistances; it returns zeros until FixupSimManager
        /// has run.
        /// </summary>
        internal override float CloseWithEnemiesRange(ClosingDistanceType type)
        {
            return _closeWithEnemiesRange[(int)type];
        }


        /// <summary>
        /// Ranges must be determined before setClosingDistances reads them, and the base fixup runs
        /// last.
        /// </summary>
        internal override void FixupSimManager()
        {
            if (_leftArm != null)
            {
                _leftArm.DetermineRange();
            }
            if (_rightArm != null)
            {
                _rightArm.DetermineRange();
            }
            setClosingDistances();
            base.FixupSimManager();
        }

        /// <summary>
        /// Controls whether arm pitch is written: the first member writes it; the other two leave
        /// it alone, and the last also forces the override launch direction.
        /// </summary>
        public enum SetAngularComponent
        {
            SetAngularComponent,
            DoNotSetAngularComponent,
            DoNetSetAngularComponentForceSetOverrideLaunch
        }

        /// <summary>
        /// Aims one arm at a world point. Pitch is atan2 of the height difference over horizontal
        /// distance, so a target 10 units up and 10 away gives pi/4. The override launch direction
        /// is set when forced or when the desired direction lies within 10 degrees of the arm's
        /// base direction; otherwise it is cleared.
        /// </summary>
        public void SetSpecificArmUpDownRotation(Weapon arm, Vector3 targetPosition, SetAngularComponent sac)
        {
            Vector3 relativeTarget = arm.LaunchPosition[0] - targetPosition;
            float upDown = (float)System.Math.Atan2(-relativeTarget.Y, System.Math.Sqrt(relativeTarget.X * relativeTarget.X + relativeTarget.Z * relativeTarget.Z));
            if (sac == Log.LogSentinel.SetAngularComponent.SetAngularComponent)
            {
                arm.UpDownRotation = upDown;
            }
            Vector3 desiredLaunchDirection = new Vector3(-relativeTarget.X, -relativeTarget.Y, -relativeTarget.Z);
            desiredLaunchDirection.Normalize();
            Vector3 directionOnly = arm.BaseLaunchDirection;
            double differenceAngle = System.Math.Acos(Vector3.Dot(directionOnly, desiredLaunchDirection) / directionOnly.Length());
            if ((sac == Log.LogSentinel.SetAngularComponent.DoNetSetAngularComponentForceSetOverrideLaunch) || (differenceAngle < MathHelper.ToRadians(10.0f)))
            {
                arm.SetOverrideLaunchDirection(desiredLaunchDirection);
            }
            else
            {
                arm.ClearOverrideLaunchDirection();
            }
        }

        public void SetArmUpDownRotation(Vector3 targetPosition, SetAngularComponent sac)
        {
            if (_sentinel.HasLeftArm)
            {
                SetSpecificArmUpDownRotation(_sentinel.LeftArm, targetPosition, sac);
            }
            if (_sentinel.HasRightArm)
            {
                SetSpecificArmUpDownRotation(_sentinel.RightArm, targetPosition, sac);
            }
        }

        /// <summary>
        /// Always clears both arms' override directions; pitch returns to 0 only for
        /// SetAngularComponent.
        /// </summary>
        public void ResetArmUpDownRotation(SetAngularComponent sac)
        {
            if (_sentinel.HasLeftArm)
            {
                if (sac == SetAngularComponent.SetAngularComponent)
                {
                    _sentinel.LeftArm.UpDownRotation = 0.0f;
                }
                _sentinel.LeftArm.ClearOverrideLaunchDirection();
            }
            if (_sentinel.HasRightArm)
            {
                if (sac == SetAngularComponent.SetAngularComponent)
                {
                    _sentinel.RightArm.UpDownRotation = 0.0f;
                }
                _sentinel.RightArm.ClearOverrideLaunchDirection();
            }
        }

        /// <summary>
        /// Resets the mouse baseline so the next ProcessInput sees no delta from movement made
        /// before this call.
        /// </summary>
        public void ResetMouseState()
        {
            _previousMouseState = Mouse.GetState();
        }

        public Sentinel Physical
        {
            get
            {
                return _sentinel;
            }
        }

        /// <summary>
        /// Each replacement builds a fresh definition from the current actor, changes one part and
        /// stores it. For tanks, drive torque becomes 15 times the engine bonus times the body-type
        /// bonus, so bonuses of 1 and 1.2 give 18.
        /// </summary>
        public void ReplaceBodyType(ResearchTree.ResearchItem ri)
        {
            ActorDefinition def = CreateActorDefinition(1.0f, 1.0f);
            def.Sentinel.BodyType = (BodyType)ri.SubType;
            StoreNewSentinelDefinition(def.Sentinel);
            DefaultTank b = Body as DefaultTank;
            if (b != null)
                b.DriveTorque = 15 * def.EnginePowerBonus * ActorFactory.BodyTypeEnginePowerBonus(def.Sentinel.BodyType);
        }

        public void ReplaceTorsoType(ResearchTree.ResearchItem ri)
        {
            ActorDefinition def = CreateActorDefinition(1.0f, 1.0f);
            def.Sentinel.TorsoType = (TorsoType)ri.SubType;
            StoreNewSentinelDefinition(def.Sentinel);
        }

        /// <summary>
        /// The renderable is removed before the model reloads and re-added after. Both wrappers are
        /// rebuilt against the arm objects the sentinel holds after LoadContent, and
        /// FixupSimManager then recomputes ranges for the new weapon.
        /// </summary>
        public void ReplaceLeftWeapon(ResearchTree.ResearchItem ri)
        {
            SimManager.Terrain.RemoveRenderable(_sentinel);
            ActorDefinition def = CreateActorDefinition(1.0f, 1.0f);
            def.Sentinel.LeftWeapon = (Render.Weapon.WeaponType)ri.SubType;
            StoreNewSentinelDefinition(def.Sentinel);
            _sentinel.LoadContent(this.SimManager.ActorFactory.GlobalContent, def.Sentinel);
            _leftArm = new LogWeapon(def.Sentinel.LeftWeapon, determineDamage(def.Sentinel.LeftWeapon), this, _sentinel.LeftArm);
            if (_sentinel.HasRightArm)
            {
                _rightArm = new LogWeapon(def.Sentinel.RightWeapon, determineDamage(def.Sentinel.RightWeapon), this, _sentinel.RightArm);
            }
            FixupSimManager();
            SimManager.Terrain.AddRenderable(_sentinel);
        }

        public void ReplaceRightWeapon(ResearchTree.ResearchItem ri)
        {
            SimManager.Terrain.RemoveRenderable(_sentinel);
            ActorDefinition def = CreateActorDefinition(1.0f, 1.0f);
            def.Sentinel.RightWeapon = (Render.Weapon.WeaponType)ri.SubType;
            StoreNewSentinelDefinition(def.Sentinel);
            _sentinel.LoadContent(this.SimManager.ActorFactory.GlobalContent, def.Sentinel);
            if (_sentinel.HasLeftArm)
            {
                _leftArm = new LogWeapon(def.Sentinel.LeftWeapon, determineDamage(def.Sentinel.LeftWeapon), this, _sentinel.LeftArm);
            }
            _rightArm = new LogWeapon(def.Sentinel.RightWeapon, determineDamage(def.Sentinel.RightWeapon), this, _sentinel.RightArm);
            FixupSimManager();
            SimManager.Terrain.AddRenderable(_sentinel);
        }

        /// <summary>
        /// Only a hunter-seeker behaviour in passive target selection can take on a friend's
        /// attacker; short-circuiting means CheckAndSetTargetToHelpFriend, which may set the
        /// target, is not called otherwise.
        /// </summary>
        public virtual bool CanHelpFriendAgainst(Actor newTarget, Actor friendInTrouble)
        {
            BehaviourHunterSeeker bhs = _behaviour as BehaviourHunterSeeker;
            return ((bhs != null) && (bhs.isPassiveTargetSelection() && bhs.CheckAndSetTargetToHelpFriend(newTarget, friendInTrouble)));
        }
    }
}
