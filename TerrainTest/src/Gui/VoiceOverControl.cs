/*
 * Runs a scripted tutorial one stage at a time. The constructor loads the script and mutes the
 * music. ProcessGamePadState is called every frame: it starts any pending stage, advances on
 * chosen buttons or timeouts, and reports whether the pad input should reach the game.
 * ManipulateCamera reads the same current stage to move and turn the caller's camera. _stage and
 * _startRequired are the shared state: advancing sets _startRequired, and the next
 * ProcessGamePadState call starts that stage, which plays its sound, fixes the timing used by both
 * the timeout and the camera blend, and switches the simulation on or off.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using TomlinCraftEngine.Sound;
using Microsoft.Xna.Framework.Audio;
using SentinelSettings;

namespace TerrainTest.Gui
{
    class VoiceOverControl : IDisposable
    {
        /// <summary>
        /// Only the constructor and Activate write most of these GUI fields; Draw only advances
        /// _rotation.
        /// </summary>
        bool _active;
        Vector2 _position;
        Texture2D _highlight;
        SpriteFont _font;
        MicroHelpControl _microhelp;
        IGuiControl _cameFrom;
        VoiceOverSettings _settings;
        /// <summary>
        /// Index into _settings.Script; it reaches Script.Count when the script is done, and every
        /// method checks it against Count before indexing.
        /// </summary>
        int _stage;
        GamePadState _current;
        GamePadState _previous;
        bool _controlsInitialised;
        /// <summary>
        /// True from an advance until the stage actually starts; while set, the camera is left
        /// alone and pad input is passed on.
        /// </summary>
        bool _startRequired;
        Vector2 _origin;
        float _rotation;
        /// <summary>
        /// Music volume saved before muting, restored when a stage advances, the script ends or the
        /// control is disposed.
        /// </summary>
        float _startingMusicVolume;
        MultiTerrain.Log.SimManager _simulation;
        SoundEffectInstance _currentSound;
        ContentManager _content;
        bool _enabled = true;

        /// <summary>
        /// _stageEndTime is when an auto-terminating stage ends; _stageStartTime and _stageLength
        /// give the blend fraction used for camera motion.
        /// </summary>
        TimeSpan _stageEndTime;
        TimeSpan _stageStartTime;
        TimeSpan _stageLength;

        /// <summary>
        /// Camera targets computed once per stage on the first ManipulateCamera call, then used for
        /// interpolation on later calls.
        /// </summary>
        Vector3 _endCameraPosition;
        Vector3 _cameraMoveVector;
        float _cameraMoveLength;

        float _endLeftRightRotation;
        float _endUpDownRotation;

        bool _needInitialiseCamera;

        public int Stage { get { return _stage; } }

        /// <summary>
        /// The script comes through the content pipeline by asset name, and startingStage lets the
        /// script be resumed part way through.
        /// </summary>
        public VoiceOverControl(GraphicsDevice graphics, ContentManager content, MultiTerrain.Log.SimManager sim, string scriptSettings, int startingStage) {
            _settings = content.Load<VoiceOverSettings>(scriptSettings);
            _stage = startingStage;
            _startRequired = true;

            _startingMusicVolume = SoundManager.Instance().MusicVolume();

            SoundManager.Instance().MusicVolume(0.0f);

            _content = content;

            setupCoordinates(graphics, content);
            _simulation = sim;

            _controlsInitialised = true;
        }

        private void setupCoordinates(GraphicsDevice graphics, ContentManager content) { }

        /// <summary>
        /// Runs when a stage begins: stops the previous stage's sound, plays this stage's sound,
        /// and sets the stage length to the longer of the sound and the camera duration. For
        /// example, a 4 s sound with a 6 s camera move gives a 6 s stage ending 6 s from now, while
        /// a 4 s sound with a 3 s camera move keeps the 4 s end time. _startRequired is cleared
        /// even past the end of the script.
        /// </summary>
        private void startNewStage(GameTime gameTime) {
            _needInitialiseCamera = true;

            _stageStartTime = gameTime.TotalGameTime;
            _stageLength = TimeSpan.Zero;

            if (_stage < _settings.Script.Count) {
                if (_stage > 0) {
                    // The previous stage's instance is stopped only if that stage listed a sound,
                    // so a silent stage leaves an earlier sound playing.
                    if (!String.IsNullOrEmpty(_settings.Script[_stage - 1].SoundToPlay) && _currentSound != null) {
                        _currentSound.Stop();
                        _currentSound.Dispose();
                    }
                }

                TimeSpan maxTimeThisStage = TimeSpan.Zero;

                if (!String.IsNullOrEmpty(_settings.Script[_stage].SoundToPlay)) {
                    SoundEffect startingSound = _content.Load<SoundEffect>(_settings.Script[_stage].SoundToPlay);
                    _currentSound = startingSound.CreateInstance();
                    _currentSound.Volume = SoundManager.Instance().SfxVolume();
                    _currentSound.Play();

                    _stageEndTime = gameTime.TotalGameTime + startingSound.Duration;

                    maxTimeThisStage = startingSound.Duration;
                }

                if (_settings.Script[_stage].Camera != null) {
                    TimeSpan spanTime = TimeSpan.FromSeconds(_settings.Script[_stage].Camera.Duration);

                    if (spanTime > maxTimeThisStage) {
                        maxTimeThisStage = spanTime;
                        _stageEndTime = gameTime.TotalGameTime + maxTimeThisStage;
                    }
                }

                _stageLength = maxTimeThisStage;

                // Each stage decides whether the simulation runs underneath the narration.
                _simulation.Active = _settings.Script[_stage].SimulationActive;
                setText(gameTime, _settings.Script[_stage].DisplayText);
            }

            _startRequired = false;
        }

        /// <summary>
        /// Draws the help panel with the stage's text until the script ends; a FullGui highlight
        /// only adds 0.01 radians to _rotation per call, so the spin rate follows the draw rate.
        /// </summary>
        public void Draw(GameTime gameTime, SpriteBatch spriteBatch) {
            if (_stage < _settings.Script.Count) {
                spriteBatch.Begin();
                _microhelp.Draw(gameTime, spriteBatch);
                spriteBatch.End();

                if (_settings.Script[_stage].HighlightControl) {
                    VoiceOverSettings.ScriptElement.ControlElementToHighlight toIlluminate = _settings.Script[_stage].Highlight;

                    if (toIlluminate == VoiceOverSettings.ScriptElement.ControlElementToHighlight.FullGui) {
                        _rotation += 0.01f;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the pad state should go on to the game. That is the case while a stage
        /// is waiting to start, once the script is finished, for stages that neither intercept
        /// buttons nor end on their own, on the frame a desired button advances the stage, and
        /// whenever a pass-through button is used. Otherwise it returns false, which holds the
        /// input.
        /// </summary>
        public bool ProcessGamePadState(GameTime gameTime, GamePadState current, GamePadState previous) {
            bool toReturn = !_controlsInitialised;

            _current = current;
            _previous = previous;

            // A stage started here still returns true for this frame, because _startRequired is
            // cleared before the second check.
            if (_startRequired) {
                checkForStageStartCondition(gameTime);
            }

            if (_startRequired) {
                toReturn = true;
            }

            if (!toReturn) {
                if (_stage >= _settings.Script.Count) {
                    toReturn = true;
                    // Runs on every call after the script ends, so the saved music volume is
                    // reapplied each frame.
                    SoundManager.Instance().MusicVolume(_startingMusicVolume);
                } else {
                    toReturn = !_settings.Script[_stage].InterceptButtons && !_settings.Script[_stage].StageAutoTerminates;

                    if (!toReturn) {
                        toReturn = checkForDesiredButton(gameTime);
                        toReturn |= checkForPassThroughButton();
                    }
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Advances at most one stage per call: the first matching desired button wins, and only
        /// then is the timeout checked. The timeout fires strictly after _stageEndTime.
        /// </summary>
        private bool checkForDesiredButton(GameTime gameTime) {
            bool toReturn = false;
            bool buttonInterpretsJoystick;

            foreach (Buttons possibleButton in _settings.Script[_stage].DesiredButton) {
                buttonInterpretsJoystick = false;

                // A stick counts on any deflection at all, every frame it is held, unlike buttons,
                // which count only on one edge.
                if (possibleButton == Buttons.LeftStick) {
                    if (_current.ThumbSticks.Left.LengthSquared() > 0.0f) {
                        buttonInterpretsJoystick = true;
                    }
                }

                if (possibleButton == Buttons.RightStick) {
                    if (_current.ThumbSticks.Right.LengthSquared() > 0.0f) {
                        buttonInterpretsJoystick = true;
                    }
                }

                if (buttonJustPressed(possibleButton) || buttonInterpretsJoystick) {
                    toReturn = true;
                    _stage++;
                    _startRequired = true;
                    
                    break;
                }
            }

            if (!toReturn && _settings.Script[_stage].StageAutoTerminates) {
                if (gameTime.TotalGameTime > _stageEndTime) {
                    toReturn = true;
                    _stage++;
                    _startRequired = true;
                }
            }

            // The restore happens only when this call advanced the stage.
            if (_startRequired) {
                SoundManager.Instance().MusicVolume(_startingMusicVolume);
            }

            return toReturn;
        }

        /// <summary>
        /// Unlike desired buttons, every listed button is checked and the stage never changes here,
        /// so a pass-through press only lets input reach the game.
        /// </summary>
        private bool checkForPassThroughButton() {
            bool toReturn = false;
            bool buttonInterpretsJoystick;

            if (_stage < _settings.Script.Count) {
                if (_settings.Script[_stage].PassThroughButton != null) {
                    foreach (Buttons possibleButton in _settings.Script[_stage].PassThroughButton) {
                        buttonInterpretsJoystick = false;

                        if (possibleButton == Buttons.LeftStick) {
                            if (_current.ThumbSticks.Left.LengthSquared() > 0.0f) {
                                buttonInterpretsJoystick = true;
                            }
                        }

                        if (possibleButton == Buttons.RightStick) {
                            if (_current.ThumbSticks.Right.LengthSquared() > 0.0f) {
                                buttonInterpretsJoystick = true;
                            }
                        }

                        if (buttonJustPressed(possibleButton) || buttonInterpretsJoystick) {
                            toReturn = true;
                        }
                    }
                }
            }

            return toReturn;
        }

        /// <summary>
        /// NewStageOnButtonPress and AlreadyStarted start at once. NewStageOnceFlagAvailable starts
        /// only when no actor matches ConditionActor. Any other trigger leaves the stage waiting,
        /// so input keeps passing through.
        /// </summary>
        private void checkForStageStartCondition(GameTime gameTime) {
           if (_stage < _settings.Script.Count) {
                switch (_settings.Script[_stage].Condition) {
                    case VoiceOverSettings.ScriptElement.Trigger.NewStageOnButtonPress:
                        startNewStage(gameTime);
                        return;

                    case VoiceOverSettings.ScriptElement.Trigger.AlreadyStarted:
                        startNewStage(gameTime);
                        return;

                    case VoiceOverSettings.ScriptElement.Trigger.NewStageOnceFlagAvailable:
                        break;

                    default:
                        return;
                }

                if (_simulation.MatchingActorByName(_settings.Script[_stage].ConditionActor) == null) {
                    startNewStage(gameTime);
                }
            }
        }

        /// <summary>
        /// True on the frame a button goes from down to up, so an action fires on release rather
        /// than on press.
        /// </summary>
        private bool buttonJustPressed(Buttons buttons) {
            return (_current.IsButtonUp(buttons) && _previous.IsButtonDown(buttons));
        }

        public bool IsEnabled() {
            return true;
        }

        public void Enable(bool newValue) {
            _enabled = newValue;
        }

        public Vector2 Position {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Releases the last stage's sound and gives the music back its volume, as the end of the
        /// script does.
        /// </summary>
        public void Dispose() {
            if (_currentSound != null) {
                _currentSound.Dispose();
            }
            SoundManager.Instance().MusicVolume(_startingMusicVolume);
        }

        public bool IsActive() {
            return false;
        }

        public void Activate(IGuiControl cameFrom) {
            _cameFrom = cameFrom;
        }

        public MicroHelpControl MicroHelp {
            get { return _microhelp; }
            set { _microhelp = value; }
        }

        public void setText(GameTime gameTime, string text) {
            _microhelp.setText(gameTime, text);
        }

        public SpriteFont Font { get { return _font; } set { _font = value; } }

        /// <summary>
        /// Returns true whenever the started current stage has camera settings, even when the
        /// target actor is missing. The first call of a stage stores the end pose, and later calls
        /// write the blended pose into the ref arguments. fixPosition takes priority over
        /// SetThenFollow movement.
        /// </summary>
        internal bool ManipulateCamera(GameTime gameTime, ref VoiceOverSettings.CameraType cameraType, ref Vector3 cameraPosition, ref float leftrightRot, ref float updownRot) {
            bool toReturn = false;

            if (_stage < _settings.Script.Count) {
                if (!_startRequired) {
                    VoiceOverSettings.ScriptElement.CameraSettings elem = _settings.Script[_stage].Camera;

                    if (elem != null) {
                        toReturn = true;

                        cameraType = elem.Type;

                        MultiTerrain.Log.Actor targetActor = _simulation.MatchingActorByName(elem.TargetActor);
                        
                        bool needAimLogic = ((elem.Action == VoiceOverSettings.ScriptElement.CameraSettings.ActionType.CameraMove) ||
                                (elem.Action == VoiceOverSettings.ScriptElement.CameraSettings.ActionType.SetThenFollow) ||
                                (elem.Action == VoiceOverSettings.ScriptElement.CameraSettings.ActionType.SetOnThenMove)) &&
                                (targetActor != null);

                        bool needMoveLogic = ((elem.Action == VoiceOverSettings.ScriptElement.CameraSettings.ActionType.SetThenFollow) &&
                                (targetActor != null));

                        bool fixPosition = (elem.Action == VoiceOverSettings.ScriptElement.CameraSettings.ActionType.SetCamera ||
                                (elem.Action == VoiceOverSettings.ScriptElement.CameraSettings.ActionType.SetOnThenMove)) &&
                                (targetActor != null);

                        if (_needInitialiseCamera) {
                            _needInitialiseCamera = false;

                            // The look-at matrix from the current camera position to the actor
                            // gives a backward axis. The stored end yaw comes from Atan2 of that
                            // axis's Z and X less a quarter turn, and the end pitch stays zero.
                            if (needAimLogic) {
                                Matrix lookat = Matrix.CreateLookAt(cameraPosition, targetActor.Position, Vector3.Up);
                                Vector3 lookAtBackward = lookat.Backward;

                                _endLeftRightRotation = (float)Math.Atan2(-lookAtBackward.Z, lookAtBackward.X) - (float)(Math.PI / 2.0) + (float)Math.PI;
                                _endLeftRightRotation = (float)Math.Atan2(lookAtBackward.Z, lookAtBackward.X) - (float)(Math.PI / 2.0);
                                _endUpDownRotation = (float)Math.Atan2(-lookAtBackward.Y, lookAtBackward.X);
                                _endUpDownRotation = (float)0.0;
                            }

                            if (fixPosition || needMoveLogic) {
                                // The end point lies 10 units short of the actor along the
                                // approach line, plus the script offset. For example, a camera at
                                // the origin and an actor at (0,0,100) give a direction of
                                // (0,0,1), a length of 100 and an end of (0,0,90) plus the offset.
                                _cameraMoveVector = targetActor.Position - cameraPosition;
                                _cameraMoveLength = _cameraMoveVector.Length();

                                _cameraMoveVector.Normalize();

                                _endCameraPosition = targetActor.Position - (_cameraMoveVector * 10) + elem.Offset;
                            }
                        } else {
                            if (needMoveLogic || fixPosition || needAimLogic) {
                                float percentage = stageTimePercentage(gameTime);

                                if (needAimLogic) {
                                    // SmoothStep blends from the caller's current angles rather
                                    // than the stage's starting angles, and XNA clamps the amount
                                    // to between 0 and 1.
                                    leftrightRot = MathHelper.SmoothStep(leftrightRot, _endLeftRightRotation, percentage);
                                    updownRot = MathHelper.SmoothStep(updownRot, _endUpDownRotation, percentage);
                                }

                                if (fixPosition) {
                                    cameraPosition = _endCameraPosition;
                                } else if (needMoveLogic) {
                                    // With the numbers above, a fraction of 0.5 gives (0,0,90)
                                    // minus 50 along the direction, which is (0,0,40) plus the
                                    // offset, and a fraction of 1 reaches the end point.
                                    cameraPosition = _endCameraPosition - (((float)(1.0 - percentage)) * _cameraMoveLength * _cameraMoveVector);
                                }
                            }
                        }
                    }
                }
            }

            return toReturn;
        }

        /// <summary>
        /// The fraction of the stage that has elapsed. For example, 3 s into a 6 s stage gives 0.5;
        /// it stays at 1 once the stage length has passed.
        /// </summary>
        private float stageTimePercentage(GameTime gameTime) {
            return MathHelper.Min(1f, (float)((gameTime.TotalGameTime - _stageStartTime).TotalSeconds / _stageLength.TotalSeconds));
        }
    }
}
