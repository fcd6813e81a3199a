/*
 * Draws a bone-animated weapon model and tracks where its shots leave it. The constructor scans
 * the bones once to find the barrel bone and every bone named with the "launch" prefix. It also
 * hides meshes with that prefix and creates a separate muzzle-flash model at the first launch
 * bone. Each DoDraw sets shader parameters and draws the weapon, then recomputes the launch
 * positions and direction from the current bone transforms, and shows the flash while its timer
 * runs. StartFireAnimation arms a timed animation, which PlayFireAnimation advances by moving the
 * barrel bone once per update and ends by time.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Collections.Generic;

namespace MultiTerrain.Render
{
    public class Weapon : Renderable
    {
        public enum WeaponType
        {
            None,
            Chaingun,
            MissileLauncher,
            FlameThrower,
            Plasma,
            Shell,
            ShellShort,
            MAX
        };


        private Model _model;
        private Matrix[] _transforms;
        /// <summary>
        /// Stays 0 if no bone is named exactly "barrel", in which case bone 0 is the one animated.
        /// </summary>
        private int _barrelBoneIndex;
        private List<Texture2D> _textures = new List<Texture2D>(10);
        /// <summary>
        /// RotateBarrel spins the barrel bone and shows a 0.1 s flash; RecoilBarrel slides the bone
        /// along its Y axis, shows a 0.25 s flash and restores the bone afterwards.
        /// </summary>
        public enum AnimationType { None, RotateBarrel, RecoilBarrel };
        /// <summary>
        /// Number of launch bones found; the constructor recounts this from the model.
        /// </summary>
        int _nLaunchSites = 1;
        int[] _launchBoneIndex;
        Vector3 _barrelOffset = new Vector3(0, 3f, 0);
        AnimationType _animationType;
        float _rotation;
        /// <summary>
        /// Game time until which the flash is shown and the animation runs; set by
        /// StartFireAnimation.
        /// </summary>
        TimeSpan _renderFlameUntil;
        bool _animationActive = false;
        SimpleModel _barrelFlame;
        float _upDownRotation;
        private WeaponType _weaponType;
        Vector3 _overrideLaunchDirection;
        bool _hasOverrideLaunchDirection;
        /// <summary>
        /// Launch points in world space, refreshed on every DoDraw, so readers see the values from
        /// the last drawn frame.
        /// </summary>
        Vector3[] _launchPosition;
        Vector3 _launchDirection;
        /// <summary>
        /// Starts at the fire time and is advanced by each frame's elapsed time, so it acts as a
        /// clock compared against _renderFlameUntil.
        /// </summary>
        TimeSpan _startAnimationTime;
        /// <summary>
        /// The barrel bone's transform as loaded, used to undo recoil.
        /// </summary>
        Matrix _resetTransform;

        /// <summary>
        /// Clamped to the range -π/2 to π/2; for example, setting 2.0 stores about 1.5708.
        /// </summary>
        public float UpDownRotation
        {
            get { return _upDownRotation; }
            set 
            { 
                _upDownRotation = value;

                if (_upDownRotation < -(float)Math.PI / 2) _upDownRotation = -(float)Math.PI / 2;
                if (_upDownRotation > (float)Math.PI / 2) _upDownRotation = (float)Math.PI / 2;
            }
        }

        public Vector3[] LaunchPosition
        {
            get { return _launchPosition; }
        }

        public int nLaunchPosition
        {
            get { return _nLaunchSites; }
        }

        /// <summary>
        /// Returns the override when one is set; otherwise returns the direction measured from the
        /// first launch bone at the last draw.
        /// </summary>
        public Vector3 LaunchDirection
        {
            get
            {
                if (_hasOverrideLaunchDirection) return _overrideLaunchDirection;
                return _launchDirection; 
            }
        }

        public Vector3 BaseLaunchDirection
        {
            get
            {
                return _launchDirection;
            }
        }

        /// <summary>
        /// A static counter separate from the base id; the first weapon gets instance 1.
        /// </summary>
        static int id = 1;
        int _instance;
        public Weapon(Model model, AnimationType animType, ContentManager content, WeaponType wt)
            : base(Matrix.Identity, null)
        {
            _instance = id++;
            _model = model;
            _transforms = new Matrix[_model.Bones.Count];
            // Absolute bone transforms are read once here; the animation code later edits this
            // array in place.
            _model.CopyAbsoluteBoneTransformsTo(_transforms);

            for (int i = 0; i != _model.Meshes.Count; ++i )
            {
                // Tag marks a mesh as drawable. Meshes named with the "launch" prefix get false
                // and are skipped by DoDraw.
                _model.Meshes[i].Tag = !_model.Meshes[i].Name.StartsWith("launch");
            }

            // Find the barrel bone and the launch bones
            _nLaunchSites = 0;
            // Sized to the bone count, which is the most launch bones there can be; only the first
            // _nLaunchSites entries are filled.
            _launchBoneIndex = new int [_model.Bones.Count]; 
            for (int i = 0; i != _model.Bones.Count; ++i)
            {
                if (_model.Bones[i].Name == "barrel")
                {
                    _barrelBoneIndex = i;
                }
                else if (_model.Bones[i].Name.StartsWith("launch"))
                {
                    _launchBoneIndex[_nLaunchSites++] = i;
                }
            }

            _launchPosition = new Vector3[_nLaunchSites];

            // Taken after the scan, so it holds the barrel's transform as loaded.
            _resetTransform = _transforms[_barrelBoneIndex];
            
            UpDownRotation = 0;
            _animationType = animType;
            _barrelFlame = new SimpleModel(_transforms[_launchBoneIndex[0]], null);
            // HasAlpha makes SimpleModel draw the flash through its two-pass alpha path and leave
            // its loaded effects alone in SetEffect.
            _barrelFlame.HasAlpha = true;
            _barrelFlame.LoadContent(content, "models/barrelflame");
            // Culling is off so the flash's faces show from either side.
            _barrelFlame.SetCullingToNone();
            _weaponType = wt;
            _animationActive = false;
        }

        public int InstanceId()
        {
            return _instance;
        }

        public WeaponType Type
        {
            get
            {
                return _weaponType;
            }
        }

        protected override void DoDispose()
        {
            _textures.Clear();
            _barrelFlame.Dispose();
            _barrelFlame = null;
        }

        /// <summary>
        /// Each part gets its own clone of the shared effect. The texture must be read from the old
        /// effect before that effect is replaced and disposed, or it would be lost.
        /// </summary>
        public override void SetEffect(Effect ne)
        {
            base.SetEffect(ne);

            foreach (ModelMesh mesh in _model.Meshes)
            {
                foreach (ModelMeshPart part in mesh.MeshParts)
                {
                    Effect replaced = part.Effect;
                    Texture2D texture = replaced.Parameters["Texture"].GetValueTexture2D();

                    // Custom...for shadow effect which uses AlphaTestEffect (which also has an SetTexture Effect)
                    part.Effect = ne.Clone();
                    part.Effect.Parameters["Texture"].SetValue(texture);
                    replaced.Dispose();
                }
            }
        }



        protected override void DoDraw(GraphicsDevice device, GameTime gameTime, Matrix view, Matrix projection, Matrix lightViewProjection, bool createShadowMap)
        {
            // The effect must provide both named techniques. The shadow pass draws from the light,
            // and the main pass samples ShadowRenderTarget.
            string technique = "DrawWithShadowMap";
            if (createShadowMap) technique = "CreateShadowMap";

            foreach (ModelMesh mesh in _model.Meshes)
            {
                if ((bool)mesh.Tag)
                {
                    foreach (Effect effect in mesh.Effects)
                    {
                        // The bone transform comes first and the weapon's transform second.
                        // Because XNA multiplies row vectors, the bone's placement within the
                        // model is applied before the weapon's world placement.
                        Matrix worldTransform = _transforms[mesh.ParentBone.Index] * LocalTransform;
                        effect.CurrentTechnique = effect.Techniques[technique];
                        effect.Parameters["World"].SetValue(worldTransform);
                        effect.Parameters["View"].SetValue(view);
                        effect.Parameters["Projection"].SetValue(projection);
                        effect.Parameters["LightDirection"].SetValue(-this.SunDirection);
                        effect.Parameters["LightViewProj"].SetValue(lightViewProjection);

                        if (_overrideColour.HasValue)
                        {
                            effect.Parameters["AmbientColor"].SetValue(_overrideColour.Value.ToVector4());
                        }
                        else
                        {
                            // Uses the static defaults on SimpleModel, so all weapons and simple
                            // models share one ambient setting.
                            effect.Parameters["AmbientColor"].SetValue(SimpleModel.DefaultAmbientColor);
                        }
                        effect.Parameters["AmbientFactor"].SetValue(SimpleModel.DefaultAmbientFactor);
                        if (createShadowMap == false) effect.Parameters["ShadowMap"].SetValue(this.ShadowRenderTarget);

                    }
                    mesh.Draw();
                }
            }

            // The flash follows the first launch bone in world space, and its translation doubles
            // as launch point 0.
            _barrelFlame.LocalTransform = _transforms[_launchBoneIndex[0]] * LocalTransform;

            // record launch position
            _launchPosition[0] = _barrelFlame.LocalTransform.Translation;
            // The remaining launch points are computed directly from their bones; both the shadow
            // pass and the main pass update them.
            for (int i = 1; i < _nLaunchSites; ++i )
            {
                _launchPosition[i] = (_transforms[_launchBoneIndex[i]] * LocalTransform).Translation;
            }

            // Forward is the negative Z axis of the first launch bone's world transform. It is
            // normalised because scaled transforms give longer vectors.
            _launchDirection = _barrelFlame.LocalTransform.Forward;
            _launchDirection.Normalize();

            // IsVisible is kept in step with the timer. The flash itself is drawn only in the main
            // pass, so it adds nothing to the shadow map.
            if (gameTime.TotalGameTime < _renderFlameUntil)
            {

                _barrelFlame.IsVisible = true;
                if (createShadowMap == false) _barrelFlame.Draw(device, gameTime, view, projection, lightViewProjection, createShadowMap);
            }
            else
            {
                _barrelFlame.IsVisible = false;
            }
        }

        /// <summary>
        /// Does nothing while an animation is active, so repeated fire calls do not extend the
        /// flash. For recoil, the barrel is first snapped back to its loaded transform and the
        /// slide's clock restarts. For None,
        /// only the active flag and the clock are set, and the flash end time is left unchanged.
        /// </summary>
        internal void StartFireAnimation(GameTime gameTime)
        {
            if (!_animationActive)
            {
                _animationActive = true;
                switch (_animationType)
                {
                    case AnimationType.RotateBarrel:
                        _renderFlameUntil = gameTime.TotalGameTime + TimeSpan.FromSeconds(0.1f);
                    break;
                    case AnimationType.RecoilBarrel:
                        _renderFlameUntil = gameTime.TotalGameTime + TimeSpan.FromSeconds(0.25f);
                        _transforms[_barrelBoneIndex] = _resetTransform;
                        _rotation = 0f;
                    break;
                }

                _startAnimationTime = gameTime.TotalGameTime;
            }
        }

        /// <summary>
        /// Call once per update after StartFireAnimation. For example, a RotateBarrel shot fired at
        /// 10.0 s has a flash end time of 10.1 s; at 60 updates a second, the clock passes 10.1 s
        /// on the 7th call and the animation stops.
        /// </summary>
        internal void PlayFireAnimation(GameTime gameTime)
        {
            if (_animationActive)
            {
                switch (_animationType)
                {
                    case AnimationType.RotateBarrel:
                        // _rotation keeps growing across shots, and each call multiplies a further
                        // rotation by that total angle onto the current bone transform, so the
                        // turn per frame grows over time.
                        _rotation += (float)gameTime.ElapsedGameTime.TotalSeconds;
                        _transforms[_barrelBoneIndex] = Matrix.CreateRotationY(_rotation) * _transforms[_barrelBoneIndex];
                    break;
                    case AnimationType.RecoilBarrel:
                        _rotation += (float)gameTime.ElapsedGameTime.TotalSeconds;
                        // The slide is the sine of the time since the shot scaled to at most 0.25
                        // units. Each frame's slide compounds onto the bone's transform, and the
                        // recoil is undone when the animation ends.
                        float distanceMoved = (float)Math.Sin(_rotation) * 0.25f;
                        _transforms[_barrelBoneIndex] = Matrix.CreateTranslation(0, -distanceMoved, 0)* _transforms[_barrelBoneIndex];
                    break;
                    default:
                    break;
                }

                _startAnimationTime += gameTime.ElapsedGameTime;

                // The comparison is strictly greater, so the animation still runs on the frame
                // whose clock equals the end time exactly.
                if (_startAnimationTime > _renderFlameUntil)
                {
                    _animationActive = false;
                    if (ResetTransform(_animationType)) _transforms[_barrelBoneIndex] = _resetTransform;
                }
            }
        }

        /// <summary>
        /// Only recoil needs restoring to the rest pose; a spun barrel keeps its last angle.
        /// </summary>
        private bool ResetTransform(AnimationType at)
        {
            return at == AnimationType.RecoilBarrel;
        }

        /// <summary>
        /// Stays in force until ClearOverrideLaunchDirection is called; BaseLaunchDirection ignores
        /// it.
        /// </summary>
        internal void SetOverrideLaunchDirection(Vector3 overrideLaunchDirection)
        {
            _overrideLaunchDirection = overrideLaunchDirection;
            _hasOverrideLaunchDirection = true;
        }

        internal void ClearOverrideLaunchDirection()
        {
            _hasOverrideLaunchDirection = false;
        }
    }
}
