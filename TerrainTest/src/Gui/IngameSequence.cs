/*
 * Runs one in-game match of a campaign map: it loads the map, shows progress until the simulation
 * has loaded, then drives input, camera, simulation updates and drawing each frame. startSequence
 * loads settings, fonts and effects, asks the campaign for the map and its simulation, and builds
 * the overlay controls. Update advances loading until the simulation reports Loaded, then
 * CreateControlsPostSimulationLoad builds the terrain-dependent state and sets _loaded. From then
 * on ProcessInput and UpdateWhenLoaded run every frame, branching into paused, playing or finished
 * handling. DrawLoaded renders the terrain into an offscreen target, applies four bloom passes and
 * draws the overlays on top. HasFinished and Next choose the sequence that follows.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MultiTerrain.Log;
using MultiTerrain.Render;
using Gui;
using TomlinCraftEngine.Common;
using TomlinCraftEngine.Sound;

namespace TerrainTest.Gui
{
	public class IngameSequence : IGuiSequence, IDisposable
	{
		/// <summary>
		/// Scales the per-frame mouse or thumbstick delta of the free camera into radians of
		/// rotation.
		/// </summary>
		const float rotationSpeed = 0.2f;
		/// <summary>
		/// Free-camera movement in world units per second; AddToCameraPosition multiplies the
		/// frame-scaled move vector by it.
		/// </summary>
		const float moveSpeed = 30f;

		/// <summary>
		/// After a first- or third-person frame that takes the UpdateHitPosition path, ProcessInput
		/// moves _nextUpdateHitPosition this far ahead of the current game time.
		/// </summary>
		const int UpdateHitDelayMilliseconds = 300;
		
		SentinelSettings.SequenceSettings _settings;
		/// <summary>
		/// Set by startSequence and reported by HasStarted.
		/// </summary>
		bool _hasStarted = false;
		/// <summary>
		/// Becomes true when the simulation has a winner or terminate is called; from then on input
		/// is ignored and UpdateWhenLoaded runs its finished branch.
		/// </summary>
		bool _finished = false;
		/// <summary>
		/// Set once the player dismisses the winner display; HasFinished needs both this flag and
		/// _finished.
		/// </summary>
		bool _finishedDisplayOfWinner = false;
		GuiSequencer _sequencer;
		Rectangle _rectangle;
		/// <summary>
		/// Non-null once terminateWithLoadGame is called; it makes HasFinished true, and Next then
		/// unloads the level and opens a sequence for this save.
		/// </summary>
		SaveGameData _desiredSaveGame;
		Log.Campaign _campaign;
		
		MessageDisplayControl _messageDisplayControl;
		GameSummaryControl _gameSummaryControl;
		UpgradeSentinelControl _chooseUpgradeControl;
		SentinelSettings.MenuSettings.FlowControl _flow;

		/// <summary>
		/// Gamepad state from the previous Update, paired with the current state so controls and
		/// the winner screen can detect button presses and releases.
		/// </summary>
		GamePadState _previousState;
		
		VoiceOverControl _voiceOverControl;
		IngameMenuControl _ingameMenuControl;

		MicroHelpControl _microHelp;

		SpriteFont _controlFont;
		SpriteFont _smallFont;
		SpriteFont _largeFont;

		/// <summary>
		/// Total game seconds before which the winner display cannot be dismissed. It is refreshed
		/// to now + 2 s on every unpaused frame, so on the frame a winner appears it holds that
		/// frame's time plus two seconds.
		/// </summary>
		double _finishDisplayOfWinnerTime;
		
		InputState _inputState;

		/// <summary>
		/// Selects the camera mode. It starts in first person, drops to Free when the sentinel dies
		/// or the match finishes, and F1, F2 and F3 switch it.
		/// </summary>
		SentinelSettings.VoiceOverSettings.CameraType _cameraType;
		/// <summary>
		/// Starts at TimeSpan.Zero, so the first sentinel-camera frame already finds it in the
		/// past.
		/// </summary>
		TimeSpan _nextUpdateHitPosition;

		MultiTerrain.UI.IngameSentinelUI _sentinelUI;

		/// <summary>
		/// Captured after the mouse is moved to the viewport centre. The free camera reads its
		/// deltas against this state because the cursor is moved back to the centre after every
		/// reading.
		/// </summary>
		MouseState _originalMouseState;
		MouseState _previousMouseState;

		/// <summary>
		/// ProcessInput chooses UpdateHitPosition once _nextUpdateHitPosition has passed and then
		/// schedules the next one.
		/// </summary>
		enum UpdateLogSentinelHitPosition { UpdateHitPosition, DoNotUpdateHitPosition };

		/// <summary>
		/// Starting camera position. Sentinel modes overwrite it every frame, and it is passed to
		/// the simulation on every update.
		/// </summary>
		Vector3 cameraPosition = new Vector3(20.0f, 30.0f, 100.0f);
		
		float leftrightRot = MathHelper.PiOver2*3;  // 270 degrees
		float updownRot = -MathHelper.Pi / 10.0f;   // -18 degrees

		/// <summary>
		/// Rebuilt from view × projection in UpdateViewMatrix; its corners bound the shadow
		/// projection.
		/// </summary>
		BoundingFrustum _cameraFrustum = new BoundingFrustum(Matrix.Identity);

		Terrain _terrain;
		
		Matrix _viewMatrix;
		
		Matrix _projectionMatrix;
		/// <summary>
		/// Fixed 45° projection used for the damage monitor, so sentinel zoom never affects it.
		/// </summary>
		Matrix _projectionMatrixNoZoom;
		/// <summary>
		/// Same as the no-zoom projection but with 0.75 of its field of view, giving the upgrade
		/// screen's sentinel view a tighter framing.
		/// </summary>
		Matrix _projectionMatrixNoZoomUpgradeControl;

		/// <summary>
		/// View from the camera mirrored below the water plane, handed to the terrain for
		/// reflections.
		/// </summary>
		Matrix _reflectionViewMatrix;
		/// <summary>
		/// Orthographic light view-projection fitted around the camera frustum, shared by the
		/// terrain, the damage monitor and the upgrade preview.
		/// </summary>
		Matrix _lightViewProjection;

		/// <summary>
		/// Taken from the campaign by setCampaignMapOnFlow; nearly every update and draw path reads
		/// it.
		/// </summary>
		SimManager _simulation = null;

		public SimManager Simulation
		{
			get { return _simulation; }
		}

		GraphicsDevice _device;
		ContentManager _sharedContent;

		/// <summary>
		/// Gates input handling and the full draw path. CreateControlsPostSimulationLoad sets it as
		/// its last step; startSequence and setCampaignMapOnFlow clear it.
		/// </summary>
		bool _loaded;

		/// <summary>
		/// Voice-over script returned when the map is set; an empty or null script means no
		/// voice-over or micro help control is created.
		/// </summary>
		string _voiceOverScript;

		/// <summary>
		/// True while a user message is shown or a voice-over drives the camera; ProcessInput then
		/// skips all camera and control input, and DrawLoaded skips the sentinel-camera work and
		/// the sentinel UI.
		/// </summary>
		bool _cameraScriptControlled;

		public DebugDrawer DebugDrawer { get; private set; }
		
		// The various Effect objects we are going to use to do our offscreen rendering.
		Effect _bloomExtractEffect;
		Effect _bloomCombineEffect;
		Effect _gaussianBlurEffect;

		// Offscreen surfaces we use to store our different passes.
		RenderTarget2D _sceneRenderTarget;
		RenderTarget2D _renderTarget1;
		RenderTarget2D _renderTarget2;

		SoundEffect _menuSelect;

		RasterizerState _wireFrameRasterizer;
		RasterizerState _originalRasterizer;

		/// <summary>
		/// Incremented on every UpdateViewMatrix call.
		/// </summary>
		int uvmCount;
		int uvmIntersect;

		// Choose what debug display mode to use.
		public IntermediateBuffer ShowBuffer
		{
			get { return showBuffer; }
			set { showBuffer = value; }
		}
		/// <summary>
		/// The default FinalResult is the last enum value, so no bloom pass has its effect dropped.
		/// </summary>
		IntermediateBuffer showBuffer = IntermediateBuffer.FinalResult;

		/// <summary>
		/// Cached strings for 0 to 99, filled in by the constructor and read by numberString.
		/// </summary>
		string[] _numberString;

		/// <summary>
		/// Set by the Start button or the Paused property; ProcessInput copies it into the
		/// simulation's ExternalPause every frame.
		/// </summary>
		bool _paused;

		/// <summary>
		/// The declaration order matters: DrawFullscreenQuad drops the shader of any pass that
		/// comes after the selected buffer.
		/// </summary>
		public enum IntermediateBuffer
		{
			PreBloom,
			BlurredHorizontally,
			BlurredBothWays,
			FinalResult,
		}

		/// <summary>
		/// Only stores the flow and campaign and fills the number cache; device, content and
		/// simulation setup waits for startSequence.
		/// </summary>
		public IngameSequence(SentinelSettings.MenuSettings.FlowControl flow, Log.Campaign campaign)
		{
			_flow = flow;
			_campaign = campaign;

			_numberString = new string[100];

			// Fills indices 0 to 99 with their decimal text, for example index 7 holds "7".
			for (int i = 0; i != 100; ++i)
				_numberString[i] = String.Format("{0}",i);
		}

		public IngameSequence(SaveGameData sgd)
		{
		}

		// Inhertied from IGuiSequence
		public void startSequence (GameTime gt, GuiSequencer sequencer, GraphicsDevice graphics, ContentManager content)
		{
			// Resetting these flags lets a sequence object be started again from a clean state.
			_hasStarted = true;
			_finished = false;
			_sequencer = sequencer;
			_sharedContent = content;

			// The settings asset supplies the content names of the three fonts loaded here.
			_settings = content.Load<SentinelSettings.SequenceSettings>("sequence/IngameSequence");
			_controlFont = content.Load<SpriteFont>(_settings.ControlFont);
			_smallFont = content.Load<SpriteFont>(_settings.SmallFont);

			_bloomExtractEffect = content.Load<Effect>("shared/BloomExtract");
        	_bloomCombineEffect = content.Load<Effect>("shared/BloomCombine");
			_gaussianBlurEffect = content.Load<Effect>("shared/GaussianBlur");

			_largeFont = content.Load<SpriteFont>(_settings.LargeFont);

			// Full-viewport rectangle whose centre positions the loading text.
			_rectangle = new Rectangle (0, 0, graphics.Viewport.Width, graphics.Viewport.Height);

			_previousState = new GamePadState ();

			_voiceOverScript = string.Empty;
			
			// Sets the campaign map and picks up its simulation; this must come before
			// buildCommonControls, because the upgrade control is built with _simulation.
			_voiceOverScript = setCampaignMapOnFlow(content);
			_cameraType = SentinelSettings.VoiceOverSettings.CameraType.Sentinel1stPerson;

			_inputState = new InputState();

			// All four gamepads get the same thumbstick mapping, so any of them can drive the
			// stick-based input.
			_inputState.CreateThumbStickMappings(PlayerIndex.One, InputState.ThumbStickMappingType.ToggleWS);
			_inputState.CreateThumbStickMappings(PlayerIndex.Two, InputState.ThumbStickMappingType.ToggleWS);
			_inputState.CreateThumbStickMappings(PlayerIndex.Three, InputState.ThumbStickMappingType.ToggleWS);
			_inputState.CreateThumbStickMappings(PlayerIndex.Four, InputState.ThumbStickMappingType.ToggleWS);

			{
				var vp = graphics.Viewport;
				// Centres the cursor before the baseline mouse state below is captured, so
				// free-camera deltas are measured from the centre.
				Mouse.SetPosition(vp.Width/2,graphics.Viewport.Height/2);
			}
			_originalMouseState = Mouse.GetState();
			_previousMouseState = Mouse.GetState();

			_device = graphics;
			_cameraScriptControlled = false;
			_loaded = false;
			
			// Needs _device, assigned just above, to read the back-buffer size.
			CreateBloomRenderTargets();

			// Must follow the font loads and the InputState creation, because the controls receive
			// both.
			buildCommonControls(graphics, content);

			_originalRasterizer = _device.RasterizerState;
			_wireFrameRasterizer = new RasterizerState ();
			_wireFrameRasterizer.FillMode = FillMode.WireFrame;

			DebugDrawer = new DebugDrawer (_device);
			DebugDrawer.Color = Color.Wheat;
			DebugDrawer.Visible = true;

			_menuSelect = content.Load<SoundEffect> ("sounds/menu_select");

			// Copies the persisted build points into the working BuildPoints for this map. Next
			// writes them back only when the local race has won, so spending on a lost map is not
			// kept.
			var pbp = StorageManager.Instance().globalIntegerVariable("PersistedBuildPoints");
			StorageManager.Instance().setGlobalIntegerVariable("BuildPoints", pbp);

			_paused = false;
		}

		/// <summary>
		/// Allocates one full-resolution scene target with depth and stencil for the terrain pass
		/// and two half-size targets without depth that the blur passes swap between; a 1280×720
		/// back buffer gives 640×360 blur targets.
		/// </summary>
		private void CreateBloomRenderTargets()
		{
			// Determine the dimensions to use for our offscreen surface.
			PresentationParameters pp = _device.PresentationParameters;

			int width = pp.BackBufferWidth;
			int height = pp.BackBufferHeight;

			SurfaceFormat format = pp.BackBufferFormat;

			// Create a full resolution surface to render the scene into.
			_sceneRenderTarget = new RenderTarget2D(_device, width, height, false, format, DepthFormat.Depth24Stencil8, 
				pp.MultiSampleCount, RenderTargetUsage.DiscardContents);

			// Create half resolution surfaces for rendering the bloom.
			width /= 2;
			height /= 2;

			_renderTarget1 = new RenderTarget2D(_device, width, height, false, format, DepthFormat.None);
			_renderTarget2 = new RenderTarget2D(_device, width, height, false, format, DepthFormat.None);
		}

		private void UpdateViewMatrix(UpdateLogSentinelHitPosition uhp)
		{
			// Counts every rebuild of the view matrix.
			uvmCount++;

			// Pitch is applied first, then yaw; the rotation turns the base forward (−Z) and up
			// (+Y) vectors into the camera's orientation.
			Matrix cameraRotation = Matrix.CreateRotationX(updownRot) 
				* Matrix.CreateRotationY(leftrightRot);

			var cameraOriginalTarget = new Vector3(0, 0, -1);
			var cameraOriginalUpDirection = new Vector3(0, 1, 0);

			Vector3 cameraLookAtVector =
				Vector3.Transform(cameraOriginalTarget, cameraRotation);
			Vector3 cameraLookAt = cameraPosition + cameraLookAtVector;
			Vector3 cameraUpVector =
				Vector3.Transform(cameraOriginalUpDirection, cameraRotation);

			// In any mode except Free, the sentinel's arm is aimed at a point 100 units along the
			// look direction from the sentinel's top.
			if (_cameraType != SentinelSettings.VoiceOverSettings.CameraType.Free &&
			    _simulation.LocalPlayerSentinel != null)
			{
				var lookAt = (100 * cameraLookAtVector) + _simulation.LocalPlayerSentinel.TopPosition;
				_simulation.LocalPlayerSentinel.SetArmUpDownRotation(lookAt, LogSentinel.SetAngularComponent.DoNetSetAngularComponentForceSetOverrideLaunch);
			}

			// Construct the view matrix
			_viewMatrix = Matrix.CreateLookAt(
				cameraPosition,
				cameraLookAt,
				cameraUpVector);


			// The terrain receives the new view and eye position before the reflection and shadow
			// matrices are built from the same camera.
			_terrain.viewMatrix(_viewMatrix, cameraPosition);

			var cameraPos = cameraPosition;
			// Mirrors the eye height across the water plane: y' = 2h − y, so with water at 10 a
			// camera at 30 becomes −10.
			cameraPos.Y = -cameraPosition.Y + (_terrain.WaterHeight * 2.0f);

			var cameraLook = cameraLookAt;
			cameraLook.Y = -cameraLookAt.Y + (_terrain.WaterHeight * 2.0f);

			var objectVectorXZ = Vector3.Transform(new Vector3(1, 0, 0), cameraRotation);
			// The reflected up vector is perpendicular to both the camera's rotated right axis and
			// the mirrored look direction.
			var upVector = Vector3.Cross(objectVectorXZ, cameraLook - cameraPos);

			_reflectionViewMatrix =
				Matrix.CreateLookAt(cameraPos, cameraLook, upVector);

			_terrain.reflectionViewMatrix(_reflectionViewMatrix);

			// Uses whatever _projectionMatrix holds now. UpdateProjectionMatrix does not rebuild
			// the frustum, so a zoom change reaches the frustum and the light matrix on the next
			// view update.
			_cameraFrustum.Matrix = _viewMatrix * _projectionMatrix;

			// Must follow the frustum update, because the light box is fitted to the frustum's
			// corners.
			_lightViewProjection = CreateLightViewProjectionMatrix();
			
			_terrain.lightViewProjection(_lightViewProjection);

			// Gives the sentinel UI the view and a world matrix translated to the camera position.
			_sentinelUI.UpdateCameraViewWorld(_viewMatrix, Matrix.CreateTranslation(cameraPosition));
		}

		/// <summary>
		/// Rotates the eight frustum corners into light space, fits an axis-aligned box around
		/// them, and places an orthographic light on the box's near face looking along the sun
		/// direction, so the shadow map covers exactly what the camera sees.
		/// </summary>
		private Matrix CreateLightViewProjectionMatrix()
		{
		    // Matrix with that will rotate in points the direction of the light
		    Matrix lightRotation = Matrix.CreateLookAt(Vector3.Zero,
		        _terrain.SunDirection,
		        Vector3.Up);

		    // Get the corners of the frustum
		    Vector3[] frustumCorners = _cameraFrustum.GetCorners();

		    // Transform the coners in lightspace
		    for (int i = 0; i < frustumCorners.Length; i++)
		    {
		        frustumCorners[i] = Vector3.Transform(frustumCorners[i],
		                                        lightRotation);
		    }

		    // Find the smallest box around the points
		    BoundingBox lightBox =
		        BoundingBox.CreateFromPoints(frustumCorners);

		    // Box extents set the orthographic width (X) and height (Y); the depth range spans −Z
		    // to +Z around the light position.
		    Vector3 boxSize = lightBox.Max - lightBox.Min;
		    Vector3 halfBoxSize = boxSize * 0.5f;

		    // The position of the light should be in the center of the back
		    // pannel of the box.
		    Vector3 lightPosition = lightBox.Min + halfBoxSize;
		    // Centre of the face at the box's minimum Z, where the light sits before being rotated
		    // back into world space.
		    lightPosition.Z = lightBox.Min.Z;

		    // We need the position back in world coordinates so we transform 
		    // the light position by the inverse of the lights rotation
		    lightPosition = Vector3.Transform(lightPosition,
		                                Matrix.Invert(lightRotation));

		    // Create the view matrix for the light
		    Matrix lightView = Matrix.CreateLookAt(lightPosition,
		                                           lightPosition + _terrain.SunDirection,
		                                           Vector3.Up);

		    // Create the projection matrix for the light
		    // The projection is orthographic since we are using a directional light
		    Matrix lightProjection = Matrix.CreateOrthographic(boxSize.X, boxSize.Y,
		                                                       -boxSize.Z,
		                                                       boxSize.Z);

		    return lightView * lightProjection;
		}
		
		/// <summary>
		/// Clears _loaded because a new map has to load again, then replaces _simulation with the
		/// campaign's simulation for the map chosen by the flow, and returns the voice-over script.
		/// </summary>
		string setCampaignMapOnFlow (ContentManager content)
		{
			_loaded = false;

			var voiceover =  _campaign.setMapOnFlow(_flow, content);

			_simulation = _campaign.Simulation;
			
			return voiceover;
		}

		/// <summary>
		/// Creates every overlay control disabled; the summary, upgrade and menu controls share a
		/// single icon dictionary.
		/// </summary>
		private void buildCommonControls(GraphicsDevice graphics, ContentManager content)
		{
		    _messageDisplayControl = new MessageDisplayControl(graphics, content);
            _messageDisplayControl.Font = _controlFont;
		    _messageDisplayControl.Enable(false);

            _gameSummaryControl =  new GameSummaryControl(graphics, content, _campaign);
			var icons = new Dictionary<string,Texture2D>(15);

			MicroHelpControl.addIconsToDictionary (content, icons, null);

			_gameSummaryControl.Icons = icons;
			_gameSummaryControl.Font = _smallFont;
			_gameSummaryControl.Enable(false);
			_gameSummaryControl.InputState = _inputState;

			// Receives the current _simulation, so setCampaignMapOnFlow must already have run.
			_chooseUpgradeControl = new UpgradeSentinelControl(graphics, content, _simulation);
            _chooseUpgradeControl.Icons = icons;
			_chooseUpgradeControl.Font = _controlFont;
            _chooseUpgradeControl.Enable(false);

			// The menu control receives this sequence itself.
			_ingameMenuControl = new IngameMenuControl(graphics, content, this);
			_ingameMenuControl.Icons = icons;
			_ingameMenuControl.Font = _smallFont;
			_ingameMenuControl.Enable(false);
			_ingameMenuControl.InputState = _inputState;
		}

		/// <summary>
		/// Before loading completes it only clears the screen to wheat and centres the loading
		/// status text; the +1 shifts it one pixel, so with a centre of 640 and text 200 wide it is
		/// drawn at x = 541.
		/// </summary>
		public void Draw(GameTime gameTime, SpriteBatch spriteBatch)
		{
			if (_loaded)
			{
				DrawLoaded(gameTime, spriteBatch, null);
				return;
			}

			var status = string.Format("Loading status: {0}", _simulation.LoadingStatus);
			var size = _largeFont.MeasureString(status);
			_device.Clear(Color.Wheat);

			spriteBatch.Begin();

			spriteBatch.DrawString(_largeFont, status,
			                       new Vector2 (_rectangle.Center.X - size.X / 2 + 1,
			                             _rectangle.Center.Y - size.Y / 2 + 1), Color.Black);

			spriteBatch.End();
		}

		/// <summary>
		/// Same loading screen, drawn into the given target; afterwards the back buffer is restored
		/// as the target.
		/// </summary>
		public void Draw(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D renderTarget)
		{
			if (_loaded)
			{
				DrawLoaded(gameTime, spriteBatch, renderTarget);
				return;
			}

			_device.SetRenderTarget(renderTarget);

			var status = string.Format("Loading status: {0}", _simulation.LoadingStatus);
			var size = _largeFont.MeasureString(status);
			_device.Clear(Color.Wheat);

			spriteBatch.Begin();

			spriteBatch.DrawString(_largeFont, status,
			                       new Vector2 (_rectangle.Center.X - size.X / 2 + 1,
			                             _rectangle.Center.Y - size.Y / 2 + 1), Color.Black);

			spriteBatch.End();

			_device.SetRenderTarget(null);
		}

		public void DrawLoaded(GameTime gameTime, SpriteBatch spriteBatch, RenderTarget2D renderTarget)
		{
			var totalGameTimeInPartSecond =
				(float) gameTime.TotalGameTime.TotalMilliseconds / 100f;

			if (!_cameraScriptControlled)
			{
				// Sentinel modes draw the damage monitor from a camera 1.5 up and 7 along −Z from
				// the sentinel, rotated by its yaw, looking at a point two units below the camera
				// position.
				if (_cameraType == SentinelSettings.VoiceOverSettings.CameraType.Sentinel1stPerson ||
				    _cameraType == SentinelSettings.VoiceOverSettings.CameraType.Sentinel3rdPerson)
				{
					var cameraRotation = Matrix.CreateRotationY(leftrightRot);
					var insideCameraPosition = new Vector3(0, 1.5f, -7f);
					var cameraOriginalUpDirection = new Vector3(0, 1, 0);

					// this provides the illusion of the camera being outside the sentinel
					var cameraPos = Vector3.Transform(insideCameraPosition, cameraRotation);
					// add this to the actual camera position in order to get an initial camera pos
					var absoluteCamPos = cameraPosition + cameraPos;

					var camLookAtVector = cameraPosition - Vector3.Up - Vector3.Up;

					var cameraUpVector =
						Vector3.Transform(cameraOriginalUpDirection, cameraRotation);

					var viewMatrix = Matrix.CreateLookAt(
						absoluteCamPos,
						camLookAtVector,
						cameraUpVector);
					_sentinelUI.DrawDamageMonitor(gameTime, viewMatrix, _projectionMatrixNoZoom, _lightViewProjection);

					// While the upgrade screen is open, the sentinel is also rendered from a
					// lower, closer offset with the narrower upgrade projection, together with the
					// current upgrade item.
					if (_chooseUpgradeControl != null && _chooseUpgradeControl.IsActive())
					{
						var upgradeCameraPos = new Vector3 (0, -1.5f, -6.0f);

						// this provides the illusion of the camera being outside the sentinel
						var upgradeCameraPos2 = Vector3.Transform (upgradeCameraPos, cameraRotation);
						// add this to the actual camera position in order to get an initial camera pos
						var upgradeAbsoluteCamPos = cameraPosition + upgradeCameraPos2;

						var upgradeCameraLookAtVector = cameraPosition - 1.25f * Vector3.Up;

						var upgradeViewMatrix = Matrix.CreateLookAt (
							upgradeAbsoluteCamPos,
							upgradeCameraLookAtVector,
							cameraUpVector);

						_chooseUpgradeControl.DrawSentinelRenderTarget (gameTime, upgradeViewMatrix, _projectionMatrixNoZoomUpgradeControl, _lightViewProjection);
						_chooseUpgradeControl.DrawCurrentItemRenderTarget (gameTime);
					}
				}
			}

			// The terrain goes into the full-size scene target; applyBloom then writes the
			// finished image to renderTarget, where null means the back buffer.
			_terrain.Draw(gameTime, _sceneRenderTarget);

			applyBloom (renderTarget, spriteBatch);

			if (!_cameraScriptControlled)
			{
				if (_cameraType == SentinelSettings.VoiceOverSettings.CameraType.Sentinel1stPerson ||
				    _cameraType == SentinelSettings.VoiceOverSettings.CameraType.Sentinel3rdPerson)
				{
					// Once the sentinel is dead, the following frames use the free camera unless
					// an F-key selects another mode.
					if (_sentinelUI.SentinelAlive) 
					{
						_sentinelUI.Draw (gameTime);
					} 
					else 
					{
						_cameraType = SentinelSettings.VoiceOverSettings.CameraType.Free;
					}
				}
			}

			// Overlays are drawn in this order, so later ones appear on top; the menu appears only
			// while paused.
			if (_messageDisplayControl != null && _messageDisplayControl.IsActive())
			{
				_messageDisplayControl.Draw(gameTime, spriteBatch);
			}

			if (_voiceOverControl != null)
				_voiceOverControl.Draw(gameTime, spriteBatch);

			if (_chooseUpgradeControl != null && _chooseUpgradeControl.IsActive())
				_chooseUpgradeControl.Draw(gameTime, spriteBatch);

			if (_finished)
				_gameSummaryControl.Draw(gameTime, spriteBatch);

			if (_ingameMenuControl != null && _ingameMenuControl.IsActive() && _paused)
				_ingameMenuControl.Draw (gameTime, spriteBatch);

			_device.SetRenderTarget(null);

		}

		/// <summary>
		/// Reads the bloom settings from the simulation on every call, so any setting the
		/// simulation changes applies on the next frame.
		/// </summary>
		void applyBloom(RenderTarget2D renderTarget, SpriteBatch spriteBatch)
		{
			var bloomStates = _simulation.BloomSettings;
			
			// Pass 1: extract the bright parts of the scene into rendertarget 1
			_bloomExtractEffect.Parameters["BloomThreshold"].SetValue(bloomStates.BloomThreshold);
			DrawFullscreenQuad(_sceneRenderTarget, _renderTarget1, _bloomExtractEffect, IntermediateBuffer.PreBloom, spriteBatch);


			// Pass 2: draw from rendertarget 1 into rendertarget2, using a horizontal blur effect
			SetBlurEffectParameters(1.0f / (float)_renderTarget1.Width, 0);
			DrawFullscreenQuad(_renderTarget1, _renderTarget2, _gaussianBlurEffect, IntermediateBuffer.BlurredHorizontally, spriteBatch);


			// Pass 3: draw from rendertarget2 into rendertarget1, using a vertical blur effect
			SetBlurEffectParameters(0, 1.0f / (float)_renderTarget1.Height);
			DrawFullscreenQuad(_renderTarget2, _renderTarget1, _gaussianBlurEffect, IntermediateBuffer.BlurredBothWays, spriteBatch);
			
			// Pass 4: draw both rendertarget 1 and the original scene image back into the main backbuffer
			_device.SetRenderTarget(renderTarget);

			var bloomCombineParams = _bloomCombineEffect.Parameters;
			bloomCombineParams["BloomIntensity"].SetValue(bloomStates.BloomIntensity);
			bloomCombineParams["BaseIntensity"].SetValue(bloomStates.BaseIntensity);
			bloomCombineParams["BloomSaturation"].SetValue(bloomStates.BloomSaturation);
			bloomCombineParams["BaseSaturation"].SetValue(bloomStates.BaseSaturation);

			// Pass the original scene image in as a texture, so the pixel
			// shader can blend the two images.
			_device.Textures[1] = _sceneRenderTarget;
			bloomCombineParams["BaseTexture"].SetValue(_sceneRenderTarget);

			var vp = _device.Viewport;

			// The final pass draws at viewport size into the target set just above, not into a
			// bloom target.
			DrawFullscreenQuad(_renderTarget1, vp.Width, vp.Height,
				_bloomCombineEffect, IntermediateBuffer.FinalResult, spriteBatch);
		}
		

		private void ProcessInput(GameTime gameTime)
		{
			PlayerIndex playerIndex;

			// Start only pauses; resuming happens through the Paused setter.
			if (!_paused)
			{
				if (_inputState.IsButtonPressed (Buttons.Start, null, out playerIndex)) {
					_paused = true;
				}
			}

			_simulation.ExternalPause = _paused;

			// The pause state is still handled above, but while a script holds the camera or the
			// match is over no camera or control input is read.
			if (_cameraScriptControlled || _finished)
				return;

			// Elapsed frame time in seconds, for example 16.67 ms gives 0.01667.
			var amount = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;
			
			if (_inputState.IsButtonPressed(Buttons.Y, null, out playerIndex))
			{
				_simulation.LocalPlayerRace().WantsUpgradeControl(true);
				_menuSelect.Play(SoundManager.Instance().SfxVolume(), 0, 0); 
			}

			if (_inputState.IsButtonPressed(Buttons.X, null, out playerIndex))
			{
				_sentinelUI.ToggleShowHideHelpIcons();
				_menuSelect.Play(SoundManager.Instance().SfxVolume(), 0, 0); 
			}

			// Only one camera key is honoured per frame; F1 takes precedence over F2, and F2 over
			// F3.
			if (_inputState.IsKeyPressed (Keys.F1, null, out playerIndex)) {
				_cameraType = SentinelSettings.VoiceOverSettings.CameraType.Sentinel1stPerson;
			} else if (_inputState.IsKeyPressed (Keys.F2, null, out playerIndex)) {
				_cameraType =  SentinelSettings.VoiceOverSettings.CameraType.Free;
			} else if (_inputState.IsKeyPressed(Keys.F3, null, out playerIndex)) {
				_cameraType =  SentinelSettings.VoiceOverSettings.CameraType.Sentinel3rdPerson;
			}

			// The free camera shows the local player, moves the camera, and still passes input to
			// the simulation.
			if (_cameraType ==  SentinelSettings.VoiceOverSettings.CameraType.Free)
			{
				_simulation.HideLocalPlayer = false;
				ProcessInputFreeCamera(amount);
				_simulation.ProcessInput(amount, _inputState);
				return;
			}

			_simulation.ProcessInput(amount, _inputState);

			// Takes the UpdateHitPosition path only once the scheduled time is in the past.
			var uhp = (_nextUpdateHitPosition < gameTime.TotalGameTime)
				? UpdateLogSentinelHitPosition.UpdateHitPosition 
					: UpdateLogSentinelHitPosition.DoNotUpdateHitPosition;
			
			// Recentres the cursor every frame in the sentinel modes.
			Mouse.SetPosition(_device.Viewport.Width/2,_device.Viewport.Height/2);

			if (_cameraType == SentinelSettings.VoiceOverSettings.CameraType.Sentinel1stPerson) 
			{
				_simulation.HideLocalPlayer = true;
				SetCameraBasedOnSentinel();
				UpdateViewMatrix(uhp);

				if (uhp == UpdateLogSentinelHitPosition.UpdateHitPosition)
				{
					_nextUpdateHitPosition = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(UpdateHitDelayMilliseconds);
				}
			}
			else if (_cameraType == SentinelSettings.VoiceOverSettings.CameraType.Sentinel3rdPerson)
			{
				_simulation.HideLocalPlayer = false;
				// Third person puts the camera 2 up and 8 behind the sentinel, rotated by its yaw;
				// at yaw 0 that adds (0, 2, 8) to the sentinel's position.
				cameraPosition = _simulation.LocalPlayerPosition();

				var leftRightRot = _simulation.LocalPlayerSentinel.LeftRightRotation;

				var rearPos = new Vector3(0, 2.0f, 8.0f);
				var rotation = Matrix.CreateRotationY(leftRightRot);

				cameraPosition += Vector3.Transform(rearPos, rotation);
				updownRot = _simulation.LocalPlayerUpDownRotation();
				leftrightRot = _simulation.LocalPlayerLeftRightRotation();
				UpdateViewMatrix(uhp);

				if (uhp == UpdateLogSentinelHitPosition.UpdateHitPosition)
				{
					_nextUpdateHitPosition = gameTime.TotalGameTime + TimeSpan.FromMilliseconds(UpdateHitDelayMilliseconds);
				}
			}
		}

		/// <summary>
		/// Copies the sentinel's position and rotations into the camera and rebuilds the projection
		/// only when the sentinel reports a zoom change.
		/// </summary>
		void SetCameraBasedOnSentinel ()
		{
			cameraPosition = _simulation.LocalPlayerPosition ();
			updownRot = _simulation.LocalPlayerUpDownRotation ();
			leftrightRot = _simulation.LocalPlayerLeftRightRotation ();

			if (_simulation.LocalPlayerSentinel.ZoomChanged)
			{
				UpdateProjectionMatrix(_simulation.LocalPlayerSentinel.Zoom);
			}
		}

		/// <summary>
		/// A thumbstick whose squared length exceeds 0.56 (length above about 0.75) takes priority;
		/// otherwise the mouse offset from the centre is used. A 10-pixel move with amount 0.016
		/// turns 0.2 × 10 × 0.016 = 0.032 rad.
		/// </summary>
		private void ProcessInputFreeCamera(float amount)
		{
			var activePlayer = PlayerIndex.One;
			// Once finished, the stick contributes no look input.
			var look = (_finished) ? Vector2.Zero : _inputState.PlayerThumbStickLookVector(activePlayer);
			var mouseState = Mouse.GetState();

			if (mouseState != _originalMouseState || look.LengthSquared() > 0.56f)
			{
				const float sensitivity = 5.0f;

				var xDifference = (look.LengthSquared() > 0.56f)
					? look.X * sensitivity
					: mouseState.X - _originalMouseState.X;

				var yDifference = (look.LengthSquared() > 0.56f)
					? -look.Y * sensitivity
					: mouseState.Y - _originalMouseState.Y;

				var vp = _device.Viewport;
				// Recentres the cursor so the next frame's delta again starts from the centre.
				Mouse.SetPosition(vp.Width /2, _device.Viewport.Height /2);

				leftrightRot -= rotationSpeed * xDifference * amount;
				updownRot -= rotationSpeed * yDifference * amount;
				UpdateViewMatrix(UpdateLogSentinelHitPosition.DoNotUpdateHitPosition);
			}
			
			ProcessMoveCameraInput(amount, activePlayer);
		}

		private void ProcessMoveCameraInput(float amount, PlayerIndex activePlayer)
		{
			var moveVector = new Vector3(0, 0,0);
			PlayerIndex playerIndex;
			var movement = _inputState.PlayerThumbStickMoveVector(activePlayer);
			// Uses the same 0.56 squared-length dead zone as looking; a stick past it replaces
			// keyboard movement entirely.
			var moving = movement.LengthSquared() > 0.56f;
			
			if (moving)
			{
				moveVector.X += movement.X;
				// Pushing the stick up gives a positive Y, which becomes −Z, the camera's forward
				// direction.
				moveVector.Z -= movement.Y;
			}
			else
			{
				// Keys add up without normalisation, so W+D gives (1, 0, −1) and moves diagonally
				// about 1.41 times faster.
				if (_inputState.IsKeyDown(Keys.W, null, out playerIndex))
					moveVector += new Vector3(0, 0, -1);
				if (_inputState.IsKeyDown(Keys.S, null, out playerIndex))
					moveVector += new Vector3(0, 0, 1);
				if (_inputState.IsKeyDown(Keys.D, null, out playerIndex))
					moveVector += new Vector3(1, 0, 0);
				if (_inputState.IsKeyDown(Keys.A, null, out playerIndex))
					moveVector += new Vector3(-1, 0, 0);
				if (_inputState.IsKeyDown(Keys.Q, null, out playerIndex))
					moveVector += new Vector3(0, 1, 0);
				if (_inputState.IsKeyDown(Keys.Z, null, out playerIndex))
					moveVector += new Vector3(0, -1, 0);
			}
		
			AddToCameraPosition(moveVector * amount);
		}

		/// <summary>
		/// The move is rotated by both pitch and yaw, so forward follows the look direction up or
		/// down; holding W for 0.5 s moves 0.5 × 30 = 15 units.
		/// </summary>
		private void AddToCameraPosition(Vector3 vectorToAdd)
		{
			Matrix cameraRotation = Matrix.CreateRotationX(updownRot)
				* Matrix.CreateRotationY(leftrightRot);

			Vector3 rotatedVector = Vector3.Transform(vectorToAdd, cameraRotation);
			cameraPosition += moveSpeed * rotatedVector;
			// The view is rebuilt on every call, even when the move is zero.
			UpdateViewMatrix(UpdateLogSentinelHitPosition.DoNotUpdateHitPosition);
		}

		// inherited from IGuiSequence
		public bool Update (GameTime gameTime)
		{
			// if the sequence has finished or we want to change...
			var wantsChange = false;

			// Updated first, so ProcessInput and the controls all see this frame's input.
			_inputState.Update(gameTime);

			if (_loaded)
				ProcessInput (gameTime);

			var loading = _simulation.Loading;

			// During loading the simulation is stepped here; after loading, UpdateWhenLoaded steps
			// it.
			if (loading) {
				_campaign.Simulation.Update(gameTime, cameraPosition);
			}

			if (!_loaded)
			{
				// On the first frame the simulation reports Loaded, the shared render targets are
				// attached before the controls are built, because building them sets _loaded.
				if (loading && _simulation.Loaded)
				{
					AssignTerrainRenderTargets();
					CreateControlsPostSimulationLoad();
					
					wantsChange = true;
				}	
			}

			// Read for the sequencer's player and stored as the previous state below, so the next
			// frame can detect button edges.
			GamePadState currentState = GamePad.GetState (_sequencer.Player());
			
			if (_loaded)
				UpdateWhenLoaded (gameTime, ref wantsChange, ref currentState);

			_previousState = currentState;

			if (wantsChange)
				GamePad.SetVibration(_sequencer.Player(), 0.0f, 0.0f);
			
			// Always false; completion is reported through HasFinished instead.
			return false;
		}

		void AssignTerrainRenderTargets ()
		{
			// These shared targets come from the sequencer and are handed to the terrain.
			_simulation.Terrain.SetSharedRenderTargets(_sequencer.RefractionRT(),
			                                          _sequencer.ReflectionRT(),
			                                          _sequencer.CloudsRT(),
			                                          _sequencer.ShadowRT());
		}

		private void UpdateWhenLoaded(GameTime gameTime, ref bool deactivateVibration, ref GamePadState currentState)
		{
			if (!_finished)
			{
				if (_paused)
				{	
					UpdateWhenPaused (gameTime, ref deactivateVibration, ref currentState);
					return;
				}

				UpdateWhenNotPaused (gameTime, ref deactivateVibration, ref currentState);
				return;
			}
				
			// After the match ends, guns and AI are switched off while the simulation keeps
			// running under a free camera.
			_campaign.Simulation.TurnOffGunsAndAI ();
			_campaign.Simulation.Update(gameTime, cameraPosition);

			_cameraType = SentinelSettings.VoiceOverSettings.CameraType.Free;

			deactivateVibration = true;

			PlayerIndex playerIndex;
					
			// Dismissal needs A or B released (down last frame, up now) or Space pressed, and the
			// two-second window to have passed; with a winner found at 120.0 s, dismissal works
			// from 122.0 s on.
			_finishedDisplayOfWinner = (currentState.IsButtonUp(Buttons.A) && _previousState.IsButtonDown(Buttons.A)
			                           || (currentState.IsButtonUp(Buttons.B) && _previousState.IsButtonDown(Buttons.B))
			                           || _inputState.IsKeyPressed(Keys.Space, null, out playerIndex))
				&& gameTime.TotalGameTime.TotalSeconds > _finishDisplayOfWinnerTime;
		}

		void UpdateWhenNotPaused(GameTime gameTime, ref bool deactivateVibration, ref GamePadState currentState)
		{
			// Advances the simulation before messages are checked, so messages raised this frame
			// can be shown at once.
			_campaign.Simulation.Update(gameTime, cameraPosition);

			CheckAndPopUserMessage ();

			// An active message takes over: the camera counts as script-controlled, and upgrade
			// and voice-over handling are skipped this frame.
			if (_messageDisplayControl.IsActive())
			{
				_messageDisplayControl.ProcessGamePadState(gameTime, currentState, _previousState);
				_cameraScriptControlled = true;
				deactivateVibration = true;
				return;
			}
			_cameraScriptControlled = false;

			// upgrades now take precendence over voice overs...
			if (!_chooseUpgradeControl.IsActive () && _campaign.Simulation.LocalPlayerRace().WantsUpgradeControl())
			{
				// The request flag is cleared before the control is activated, so one request
				// opens it once.
				_campaign.Simulation.LocalPlayerRace().WantsUpgradeControl(false);
				_chooseUpgradeControl.Activate (null);
			}
			
			if (_chooseUpgradeControl.IsActive ()) {
				_chooseUpgradeControl.ProcessGamePadState (gameTime, currentState, _previousState);
				deactivateVibration = true;
			}

			if (_voiceOverControl != null)
			{
				_voiceOverControl.ProcessGamePadState(gameTime, currentState, _previousState);
			
				// While the voice-over positions the camera through these references, the view is
				// rebuilt from the values it wrote.
				if (_voiceOverControl.ManipulateCamera(gameTime, ref _cameraType, 
					ref cameraPosition, ref leftrightRot, ref updownRot))
				{
					_cameraScriptControlled = true;
					UpdateViewMatrix(UpdateLogSentinelHitPosition.DoNotUpdateHitPosition);
					deactivateVibration = true;
				} 
				else
				{
					_cameraScriptControlled = false;	
					if (_campaign.Simulation.HasOverrideBloomSettings())
					{
						// Override bloom settings run the left motor at full strength and the
						// right at half; in every other case vibration is switched off at the end
						// of Update.
						GamePad.SetVibration(_sequencer.Player(), 1, 0.5f);
					}
					else
					{
						deactivateVibration = true;
					}
				}
			}
			else if (_campaign.Simulation.HasOverrideBloomSettings())
			{
				GamePad.SetVibration(_sequencer.Player (), 1, 0.5f);
			}
			else
			{
				deactivateVibration = true;
			}

			// Refreshed every unpaused frame, so the deadline is two seconds after the frame on
			// which a winner first appears.
			_finished = _simulation.HasWinner;
			_finishDisplayOfWinnerTime = gameTime.TotalGameTime.TotalSeconds + 2.0f;

			// Activated once; from the next frame on, UpdateWhenLoaded takes the finished branch
			// instead.
			if (_finished)
				_gameSummaryControl.Activate (null);
		}

		/// <summary>
		/// Shows one message at a time; the next message is taken from the simulation only when the
		/// display is idle.
		/// </summary>
		void CheckAndPopUserMessage()
		{
			if (_simulation.hasUserMessage() && !_messageDisplayControl.IsActive())
			{
				_messageDisplayControl.addDesiredUserMessage(_simulation.popDesiredUserMessage());
				_messageDisplayControl.Activate(null);
			}
		}

		void UpdateWhenPaused(GameTime gameTime, ref bool deactivateVibration, ref GamePadState currentState)
		{
			// Opens the menu on the first paused frame; gamepad input then goes only to the menu,
			// and vibration is turned off.
			if (!_ingameMenuControl.IsActive())
				_ingameMenuControl.Activate (null);
			
			_ingameMenuControl.ProcessGamePadState (gameTime, currentState, _previousState);
			deactivateVibration = true;
		}

		void CreateControlsPostSimulationLoad ()
		{
			// Terrain and sentinel UI are assigned first, because SetCameraBasedOnSentinel can
			// call UpdateProjectionMatrix, which uses both.
			_terrain = _simulation.Terrain;

			_sentinelUI = new MultiTerrain.UI.IngameSentinelUI (_campaign.Simulation.LocalPlayerSentinel, _device, _sharedContent);

			_campaign.Simulation.LocalPlayerSentinel.ResetMouseState();
			_campaign.Simulation.LocalPlayerSentinel.PlayerIndex = _sequencer.Player ();
			
			//audio stuff...
			var startingStage = 0;
			// Voice-over and micro help exist only when the map supplied a script; the micro help
			// strip sits at the top of the title-safe area, two small-font lines tall (40 px with
			// a line spacing of 20).
			if (!String.IsNullOrEmpty(_voiceOverScript))
			{
				_voiceOverControl = new VoiceOverControl (_device, _terrain.Content, _simulation, _voiceOverScript, startingStage);
				var safe = _device.Viewport.TitleSafeArea;
				_microHelp = new MicroHelpControl (_device, _sharedContent, new Rectangle (safe.X, safe.Y, safe.Width, 2 * _smallFont.LineSpacing), null);
				_microHelp.Font = _smallFont;
				_voiceOverControl.MicroHelp = _microHelp;
			}
			
			SetCameraBasedOnSentinel ();

			var aspectRatio = _device.Viewport.AspectRatio;

			// The far plane is twice the larger scaled terrain dimension, for example 1024 for a
			// 512 × 256 terrain.
			_projectionMatrixNoZoom = Matrix.CreatePerspectiveFieldOfView(
				MathHelper.PiOver4,
				aspectRatio,
				1f,
				2 * MathHelper.Max(_terrain.ScaledWidth, _terrain.ScaledLength));

			_projectionMatrixNoZoomUpgradeControl = Matrix.CreatePerspectiveFieldOfView(
				0.75f * MathHelper.PiOver4,
				aspectRatio,
				1f,
				2 * MathHelper.Max(_terrain.ScaledWidth, _terrain.ScaledLength));

			UpdateViewMatrix(UpdateLogSentinelHitPosition.DoNotUpdateHitPosition);
			// Zoom 0 gives the widest 45° view.
			UpdateProjectionMatrix(0);
			
			// Set last, so Draw and input never run against partly built state.
			_loaded = true;
		}

		private void UpdateProjectionMatrix(float zoom)
		{
			// Field of view goes from π/4 at zoom 0 to 0.1 rad at zoom 1; zoom 0.5 gives about
			// (0.785 + 0.1) / 2 ≈ 0.443 rad. The result goes to the terrain and the sentinel UI.
			var fov = MathHelper.Lerp(MathHelper.PiOver4, 0.1f, zoom);
		    var aspectRatio = _device.Viewport.AspectRatio;

			_projectionMatrix = Matrix.CreatePerspectiveFieldOfView(
				fov,
				aspectRatio,
				1f,
				2 * MathHelper.Max(_terrain.ScaledWidth, _terrain.ScaledLength));
			_terrain.ProjectionMatrix = _projectionMatrix;
			_sentinelUI.UpdateCameraProjection(_projectionMatrix);
		}

		public bool HasStarted()
		{
			return _hasStarted;
		}

		public void Dispose()
		{
		    // Nulled after disposal, so a second Dispose skips the voice-over.
		    if (_voiceOverControl != null)
		    {
		        _voiceOverControl.Dispose();
		        _voiceOverControl = null;
		    }
			
			// These are the three bloom targets created by CreateBloomRenderTargets during
			// startSequence.
			_sceneRenderTarget.Dispose();
			_renderTarget1.Dispose();
			_renderTarget2.Dispose();
		}

		public bool HasFinished()
		{
			// True when the winner display has been dismissed (or terminate was called), or when a
			// save game is waiting to be loaded.
			return (_finished && _finishedDisplayOfWinner) || _desiredSaveGame != null;
		}

		public IGuiSequence Next()
		{
			SoundManager.Instance().PlayMusicTrack(0, false);
			GamePad.SetVibration(_sequencer.Player(), 0.0f, 0.0f);

			// A pending save load takes precedence over the match result; without either, control
			// returns to the main menu.
			if (_desiredSaveGame != null)
			{
				_campaign.Simulation.UnloadLevel();

				if (_desiredSaveGame.InMenus)
				{
					return new ChooseCampaignMapSequence(_desiredSaveGame);
				}
				
				return new IngameSequence(_desiredSaveGame);
			}
			
			if (_campaign.Simulation.HasWinner)
			{
				// Only a win copies the working build points back to the persisted value that
				// startSequence reads.
				if (_campaign.Simulation.LocalPlayerRace().HasWon)
					StorageManager.Instance().setGlobalIntegerVariable("PersistedBuildPoints",
					                                                   StorageManager.Instance().globalIntegerVariable("BuildPoints"));

				SaveGameData sgd = null;

				// When the campaign wants an autosave, a populated save is passed to the
				// map-choice sequence; otherwise it gets null.
				if (_campaign.wantsAutoSave())
				{
					sgd = new SaveGameData();
					_campaign.populateSaveGame(sgd);	
					_campaign.AutoSaveRequired = true;
				}
				
				_campaign.Simulation.UnloadLevel();
				return new ChooseCampaignMapSequence(_flow, _campaign, sgd);
			}

			return new MainMenuSequence();
		}

		internal void terminateWithLoadGame(SaveGameData saveGameData)
		{
			_desiredSaveGame = saveGameData;
		}

		public void terminate()
		{
			// Sets both flags, so HasFinished becomes true at once, and Next then chooses by
			// whether there is a winner.
			_finished = true;
			_finishedDisplayOfWinner = true;
		}

		internal int currentVoiceOverStage()
		{
			// Zero whenever no voice-over control exists.
			var stage = 0;

			if (_voiceOverControl != null)
				stage = _voiceOverControl.Stage;

			return stage;
		}

		public GuiSequencer Sequencer()
		{
			return _sequencer;
		}	
		
		public bool WantsFullControlRendering ()
		{
			return true;
		}
		
		/// <summary>
		/// Binds the target and stretches the texture to the target's full size.
		/// </summary>
		void DrawFullscreenQuad(Texture2D texture, RenderTarget2D renderTarget,
		                        Effect effect, IntermediateBuffer currentBuffer, SpriteBatch spriteBatch)
		{
			_device.SetRenderTarget(renderTarget);
			
			DrawFullscreenQuad(texture,
			                   renderTarget.Width,
			                   renderTarget.Height,
			                   effect, 
			                   currentBuffer, spriteBatch);
		}
		
		void DrawFullscreenQuad(Texture2D texture, int width, int height,
		                        Effect effect, IntermediateBuffer currentBuffer, SpriteBatch spriteBatch)
		{
			// If the user has selected one of the show intermediate buffer options,
			// we still draw the quad to make sure the image will end up on the screen,
			// but might need to skip applying the custom pixel shader.
			if (showBuffer < currentBuffer)
			{
				effect = null;
			}
			
			// Opaque blending makes the quad overwrite the destination. With showBuffer =
			// PreBloom, the extract pass keeps its shader but both blurs and the combine drop
			// theirs, so the extracted image reaches the screen unchanged.
			spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque, null, null, null, effect);
			
			spriteBatch.Draw(texture, new Rectangle(0, 0, width, height), Color.White);
			
			spriteBatch.End();
		}

		void SetBlurEffectParameters(float dx, float dy)
		{
			// Look up the sample weight and offset effect parameters.
			var weightsParameter = _gaussianBlurEffect.Parameters["SampleWeights"];
			var offsetsParameter = _gaussianBlurEffect.Parameters["SampleOffsets"];
			
			// Look up how many samples our gaussian blur effect supports.
			int sampleCount = weightsParameter.Elements.Count;
			
			// Create temporary arrays for computing our filter settings.
			var sampleWeights = new float[sampleCount];
			var sampleOffsets = new Vector2[sampleCount];
			
			// The first sample always has a zero offset.
			sampleWeights[0] = ComputeGaussian(0);
			sampleOffsets[0] = new Vector2(0);
			
			// Maintain a sum of all the weighting values.
			float totalWeights = sampleWeights[0];
			
			// Add pairs of additional sample taps, positioned
			// along a line in both directions from the center.
			for (int i = 0; i < sampleCount / 2; i++)
			{
				// Store weights for the positive and negative taps.
				float weight = ComputeGaussian(i + 1);
				
				sampleWeights[i * 2 + 1] = weight;
				sampleWeights[i * 2 + 2] = weight;
				
				totalWeights += weight * 2;

				// Pair i sits 2i + 1.5 texels out, so the offsets are 1.5, 3.5, 5.5 and so on,
				// scaled by dx or dy.
				var sampleOffset = i * 2 + 1.5f;
				
				var delta = new Vector2(dx, dy) * sampleOffset;
				
				// Store texture coordinate offsets for the positive and negative taps.
				sampleOffsets[i * 2 + 1] = delta;
				sampleOffsets[i * 2 + 2] = -delta;
			}
			
			// Normalize the list of sample weightings, so they will always sum to one.
			for (int i = 0; i < sampleWeights.Length; i++)
			{
				// Dividing by the accumulated total makes the weights sum to one, so blurring
				// keeps overall brightness.
				sampleWeights[i] /= totalWeights;
			}
			
			// Tell the effect about our new filter settings.
			weightsParameter.SetValue(sampleWeights);
			offsetsParameter.SetValue(sampleOffsets);
		}
		
		float ComputeGaussian(float n)
		{
			// The leading factor is the same for every tap, so the normalisation in
			// SetBlurEffectParameters cancels it; only the exponent, set by BlurAmount, shapes the
			// falloff.
			var blurAmount = _simulation.BloomSettings.BlurAmount;

			return (float)(1.0 / Math.Sqrt(2 * Math.PI * blurAmount) *
			               Math.Exp(-(n * n) / (2 * blurAmount * blurAmount)));
		}

		public bool Paused 
		{
			get { return _paused; }
			// Lets other code resume play; ProcessInput passes the new value to the simulation on
			// the next frame.
			set { _paused = value; }
		}

		string numberString(int p)
		{
			// Clamps its input: zero or below gives "0", 100 or above gives "100", and 42 returns
			// the cached "42".
			if (p <= 0)
				return "0";

			if (p >= 100)
				return "100";

			return _numberString[p];
		}
	}
}
