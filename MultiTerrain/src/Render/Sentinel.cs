/*
 * Builds and draws a composite model from a body, left and right leg or track models, a torso, and
 * up to two weapons. LoadContent picks the models from a SentinelDefinition, sizes the bone
 * transform arrays, finds bone indices by name, and creates the weapons. SetEffect must then run
 * to swap in the shadow-mapping effect. DoDraw runs once per pass and chains transforms: body
 * bones place the legs and torso, and torso bones plus the torso yaw place the weapons. Single
 * parts can be hidden and handed out as SimpleModel objects, and the leg UV offsets scroll the
 * track textures.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace MultiTerrain.Render
{
    /// <summary>
    /// Render a composite model - A player or a world feature.
    /// </summary>
    public class Sentinel : Renderable
    {
        /// <summary>
        /// Loaded through the ContentManager, which returns one cached Model per asset name, so
        /// sentinels that load the same part share the same Model instance.
        /// </summary>
        private Model _body;
        private Model _leftLeg;
        private Model _rightLeg;
        private Model _torso;
        private Weapon _leftArm;
        private Weapon _rightArm;

        private float _upDownRotation;
        /// <summary>
        /// Torso yaw in radians. The setter wraps it into the range 0 to 2π, and it turns the torso
        /// and everything mounted on it.
        /// </summary>
        private float _torsoLeftRightRotation;
        /// <summary>
        /// Bone indices found by name in SetBoneIndices: legs and torso index _bodyTransforms, arms
        /// and scanners index _torsoTransforms. A name that is not found leaves its index at 0.
        /// </summary>
        private int _leftLegBoneIndex;
        private int _rightLegBoneIndex;
        private int _torsoBoneIndex;
        private int _leftArmBoneIndex;
        private int _rightArmBoneIndex;
        private int _scanner1BoneIndex;
        private int _scanner2BoneIndex;

        private bool[] _scannerAvailable = new bool[2];

        /// <summary>
        /// Absolute bone transforms, sized in LoadContent and refilled from the models on every
        /// DoDraw call.
        /// </summary>
        private Matrix[] _bodyTransforms;
        private Matrix[] _torsoTransforms;

        /// <summary>
        /// Horizontal texture scroll per leg, with index 0 for the left leg and 1 for the right.
        /// Only the first effect of each leg mesh receives it.
        /// </summary>
        private Vector2[] _legUVOffset = new Vector2[] { Vector2.Zero, Vector2.Zero };

        /// <summary>
        /// Max is the count of parts and sizes the _drawBodyPart array.
        /// </summary>
        public enum BodyPart
        {
            Torso,
            LeftLeg,
            RightLeg,
            Body,
            LeftWeapon,
            RightWeapon,
            Max
        }

        /// <summary>
        /// Per-part draw flags indexed by BodyPart. CreateSimpleModelFromBodyPart clears a flag so
        /// that a detached part is not also drawn here.
        /// </summary>
        private bool[] _drawBodyPart;

        public Sentinel(Vector3 position) : base(position)
        {
            _drawBodyPart = new bool[(int)BodyPart.Max];
            for (int i = 0; i != (int)BodyPart.Max; i++)
            {
                _drawBodyPart[i] = true;
            }
        }

        /// <summary>
        /// Loads the content to prepare for drawing.
        /// </summary>
        internal void LoadContent(ContentManager Content, SentinelDefinition sd)
        {
            // The body model comes from pathForBodyType. The leg models are then chosen by the
            // same body type.
            _body = Content.Load<Model>(pathForBodyType(sd.BodyType));
            switch (sd.BodyType)
            {
                case BodyType.SimpleRobot:
                case BodyType.SimpleRobotBoostOne:
                case BodyType.SimpleRobotBoostTwo:
                case BodyType.Tanker:
                    // The robot bodies and the tanker use the UV-animated tracks that _legUVOffset
                    // scrolls.
                    _leftLeg = Content.Load<Model>("models/track_uv_anim_l");
                    _rightLeg = Content.Load<Model>("models/track_uv_anim_r");
                    break;
                case BodyType.SmallTank:
                    _leftLeg = Content.Load<Model>("models/track_medium_l");
                    _rightLeg = Content.Load<Model>("models/track_medium_r");
                    break;
                case BodyType.MediumTank:
                    _leftLeg = Content.Load<Model>("models/track_medium_l");
                    _rightLeg = Content.Load<Model>("models/track_medium_r");
                    break;
                case BodyType.Truck:
                    _leftLeg = Content.Load<Model>("models/track_medium_l");
                    _rightLeg = Content.Load<Model>("models/track_medium_r");
                    break;
                case BodyType.HoverTank:
                    _leftLeg = Content.Load<Model>("models/hover_l");
                    _rightLeg = Content.Load<Model>("models/hover_r");
                    break;
            }
            _torso = Content.Load<Model>(pathForTorsoType(sd.TorsoType));

            // Each array matches its model's bone count so that CopyAbsoluteBoneTransformsTo can
            // fill it in DoDraw.
            _bodyTransforms = new Matrix[_body.Bones.Count];
            _torsoTransforms = new Matrix[_torso.Bones.Count];

            // Needs both _body and _torso loaded, because it searches the bones of each.
            SetBoneIndices();

            // The field is passed by reference so that createWeapon can dispose of any existing
            // weapon and store the new one, or null, in its place.
            createWeapon(Content, ref _leftArm, sd.LeftWeapon);
            createWeapon(Content, ref _rightArm, sd.RightWeapon);

            HeightVector = new Vector3(0.0f, 1.25f, 0.0f);
        }

        /// <summary>
        /// Maps a body type to its model asset. Boosted robot variants share the plain robot model,
        /// and unlisted values fall back to it too.
        /// </summary>
        public static string pathForBodyType(BodyType bodyType)
        {
            switch (bodyType)
            {
                case BodyType.SimpleRobot:
                case BodyType.SimpleRobotBoostOne:
                case BodyType.SimpleRobotBoostTwo:
                    return "models/simplerobot";
                case BodyType.SmallTank:
                    return "models/body_small_tank";
                case BodyType.MediumTank:
                    return "models/body_medium_tank";
                case BodyType.Tanker:
                    return "models/petrol_tanker";
                case BodyType.Truck:
                    return "models/body_truck";
                case BodyType.HoverTank:
                    return "models/body_hover_tank";
            }
            return "models/simplerobot";
        }

        /// <summary>
        /// Maps a torso type to its model asset. Boosted head variants share head_one, which is
        /// also the fallback.
        /// </summary>
        public static string pathForTorsoType(TorsoType torsoType)
        {
            switch (torsoType)
            {
                case TorsoType.HeadOne:
                case TorsoType.HeadOneBoostOne:
                case TorsoType.HeadOneBoostTwo:
                    return "models/head_one";
                case TorsoType.Turret:
                    return "models/torso_turret";
                case TorsoType.MediumTurret:
                    return "models/torso_medium_turret";
                case TorsoType.HeadMedium:
                    return "models/head_medium";
            }
            return "models/head_one";
        }

        /// <summary>
        /// Flame thrower and plasma reuse the chaingun model. None and unlisted values give an
        /// empty path, which createWeapon turns into no model.
        /// </summary>
        public static string pathForWeaponType(Weapon.WeaponType armType)
        {
            switch (armType)
            {
                case Weapon.WeaponType.None:
                    return string.Empty;
                case Weapon.WeaponType.FlameThrower:
                    return "models/chaingun";
                case Weapon.WeaponType.Plasma:
                    return "models/chaingun";
                case Weapon.WeaponType.Chaingun:
                    return "models/chaingun";
                case Weapon.WeaponType.MissileLauncher:
                    return "models/missilelauncher";
                case Weapon.WeaponType.Shell:
                    return "models/shell_thrower";
                case Weapon.WeaponType.ShellShort:
                    return "models/shell_thrower_short";
            }
            return string.Empty;
        }

        private void createWeapon(ContentManager Content, ref Weapon arm, Weapon.WeaponType armType)
        {
            // Disposes of the previous weapon first, so that calling LoadContent again replaces
            // the weapons instead of keeping the old ones.
            if (arm != null)
            {
                arm.Dispose();
                arm = null;
            }

            string path = pathForWeaponType(armType);
            Model model = string.IsNullOrEmpty(path) ? null : Content.Load<Model>(path);


            // The animation follows the weapon type: the chaingun-model weapons spin their barrel,
            // the shell throwers recoil, and missiles do not animate. None leaves arm null, so
            // HasLeftArm or HasRightArm reads false.
            switch (armType)
            {
                case Weapon.WeaponType.FlameThrower:
                    arm = new Weapon(model, Weapon.AnimationType.RotateBarrel, Content, armType);
                    break;
                case Weapon.WeaponType.Plasma:
                    arm = new Weapon(model, Weapon.AnimationType.RotateBarrel, Content, armType);
                    break;
                case Weapon.WeaponType.Chaingun:
                    arm = new Weapon(model, Weapon.AnimationType.RotateBarrel, Content, armType);
                    break;
                case Weapon.WeaponType.MissileLauncher:
                    arm = new Weapon(model, Weapon.AnimationType.None, Content, armType);
                    break;
                case Weapon.WeaponType.Shell:
                    arm = new Weapon(model, Weapon.AnimationType.RecoilBarrel, Content, armType);
                    break;
                case Weapon.WeaponType.ShellShort:
                    arm = new Weapon(model, Weapon.AnimationType.RecoilBarrel, Content, armType);
                    break;
                case Weapon.WeaponType.None:
                    break;
            }
            // A new weapon takes the sentinel's current lighting at creation.
            if (arm != null)
            {
                arm.AmbientLightColor = AmbientLightColor;
                arm.SunDirection = SunDirection;
            }
        }


        public Weapon LeftArm
        {
            get { return _leftArm; }
        }

        public Weapon RightArm
        {
            get { return _rightArm; }
        }

        public bool HasLeftArm
        {
            get { return _leftArm != null; }
        }

        public bool HasRightArm
        {
            get { return _rightArm != null; }
        }

        public float TorsoLeftRightRotation
        {
            get
            {
                return _torsoLeftRightRotation;
            }
            // Wraps by a single turn: for example, -0.5 becomes about 5.78, and 7.0 becomes about
            // 0.72.
            set
            {
                _torsoLeftRightRotation = value;
                if (_torsoLeftRightRotation < 0.0f)
                {
                    _torsoLeftRightRotation += MathHelper.TwoPi;
                }
                if (_torsoLeftRightRotation > MathHelper.TwoPi)
                {
                    _torsoLeftRightRotation -= MathHelper.TwoPi;
                }
            }
        }

        /// <summary>
        /// Only the weapons are disposed of here. The part models belong to the ContentManager that
        /// loaded them.
        /// </summary>
        protected override void DoDispose()
        {
            if (HasLeftArm)
            {
                _leftArm.Dispose();
            }
            if (HasRightArm)
            {
                _rightArm.Dispose();
            }
        }

        private void SetBoneIndices()
        {
            // If a bone name appears more than once, the last match wins.
            for (int i = 0; i != _body.Bones.Count; i++)
            {
                if (_body.Bones[i].Name == "leg_l")
                {
                    _leftLegBoneIndex = i;
                }
                if (_body.Bones[i].Name == "leg_r")
                {
                    _rightLegBoneIndex = i;
                }
                if (_body.Bones[i].Name == "torso")
                {
                    _torsoBoneIndex = i;
                }
            }
            for (int i = 0; i != _torso.Bones.Count; i++)
            {
                if (_torso.Bones[i].Name == "arm_l")
                {
                    _leftArmBoneIndex = i;
                }
                if (_torso.Bones[i].Name == "arm_r")
                {
                    _rightArmBoneIndex = i;
                }
                if (_torso.Bones[i].Name == "scanner_l")
                {
                    _scannerAvailable[0] = true;
                    _scanner1BoneIndex = i;
                }
                if (_torso.Bones[i].Name == "scanner_r")
                {
                    _scannerAvailable[1] = true;
                    _scanner2BoneIndex = i;
                }
            }
        }

        /// <summary>
        /// Needs LoadContent to have run so that the part models exist. Each weapon receives the
        /// shadow render target before its effect is set.
        /// </summary>
        public override void SetEffect(Effect ne)
        {
            base.SetEffect(ne);
            SetBodyPartEffect(ne, _body);
            SetBodyPartEffect(ne, _leftLeg);
            SetBodyPartEffect(ne, _rightLeg);
            SetBodyPartEffect(ne, _torso);
            if (_leftArm != null)
            {
                _leftArm.ShadowRenderTarget = ShadowRenderTarget;
                _leftArm.SetEffect(ne);
            }
            if (_rightArm != null)
            {
                _rightArm.ShadowRenderTarget = ShadowRenderTarget;
                _rightArm.SetEffect(ne);
            }
        }

        /// <summary>
        /// Gives every mesh part its own clone of the shared effect. Each part's texture is read
        /// from its current effect first and copied onto the clone, so the current effect must
        /// expose a Texture parameter; the effect it replaces is disposed.
        /// </summary>
        private void SetBodyPartEffect(Effect ne, Model model)
        {
            Texture2D modelTexture;
            foreach (var mesh in model.Meshes)
            {
                foreach (var meshPart in mesh.MeshParts)
                {
                    Effect replaced = meshPart.Effect;
                    modelTexture = replaced.Parameters["Texture"].GetValueTexture2D();
                    meshPart.Effect = ne.Clone();
                    meshPart.Effect.Parameters["Texture"].SetValue(modelTexture);
                    replaced.Dispose();
                }
            }
        }

        protected override void DoDraw(GraphicsDevice device, GameTime gameTime, Matrix view, Matrix projection, Matrix lightViewProjection, bool createShadowMap)
        {
            // Refreshed every frame. Because a Model may be shared between sentinels, all
            // parameters below are also set again right before each mesh draws.
            _body.CopyAbsoluteBoneTransformsTo(_bodyTransforms);

            // The technique names in the shared effect: one pass renders depth into the shadow
            // map, and the other draws using it.
            string effectMethod = createShadowMap ? "CreateShadowMap" : "DrawWithShadowMap";

            // Hidden sentinels still cast shadows, because the shadow pass ignores _visible.
            bool visible = _visible || createShadowMap;

            // OffsetTranslation shifts the model in its own space before _localTransform places it
            // in the world.
            Matrix offsetMat = (Matrix.CreateTranslation(OffsetTranslation)) * (_localTransform);

            if (visible && _drawBodyPart[(int)BodyPart.Body])
            {
                foreach (ModelMesh mesh in _body.Meshes)
                {
                    foreach (Effect ef in mesh.Effects)
                    {
                        ef.CurrentTechnique = ef.Techniques[effectMethod];
                        // Each mesh is placed by its own bone's absolute transform and then by the
                        // sentinel's offset.
                        ef.Parameters["World"].SetValue(_bodyTransforms[mesh.ParentBone.Index] * offsetMat);
                        ef.Parameters["View"].SetValue(view);
                        ef.Parameters["Projection"].SetValue(projection);
                        // The sun direction is negated so that the shader receives a vector
                        // pointing towards the light.
                        ef.Parameters["LightDirection"].SetValue(-SunDirection);
                        ef.Parameters["LightViewProj"].SetValue(lightViewProjection);
                        // An override colour, when set, replaces the default ambient colour for
                        // every part.
                        if (_overrideColour.HasValue)
                        {
                            ef.Parameters["AmbientColor"].SetValue(_overrideColour.Value.ToVector4());
                        }
                        else
                        {
                            ef.Parameters["AmbientColor"].SetValue(SimpleModel.DefaultAmbientColor);
                        }
                        ef.Parameters["AmbientFactor"].SetValue(SimpleModel.DefaultAmbientFactor);

                        // The shadow map is bound only in the final pass; in the shadow pass it is
                        // the target being written.
                        if (!createShadowMap)
                        {
                            ef.Parameters["ShadowMap"].SetValue(ShadowRenderTarget);
                        }
                    }
                    mesh.Draw();
                }
            }

            // The left track hangs from the body's leg_l bone. Its whole model uses this one
            // matrix and ignores the leg model's own bones.
            Matrix lMat = _bodyTransforms[_leftLegBoneIndex] * offsetMat;

            if (visible && _drawBodyPart[(int)BodyPart.LeftLeg])
            {
                foreach (ModelMesh mesh in _leftLeg.Meshes)
                {
                    // Counts the effects within one mesh, so that only the first one receives the
                    // track scroll.
                    int meshPart = 0;
                    foreach (Effect ef in mesh.Effects)
                    {
                        ef.CurrentTechnique = ef.Techniques[effectMethod];
                        ef.Parameters["World"].SetValue(lMat);
                        ef.Parameters["View"].SetValue(view);
                        ef.Parameters["Projection"].SetValue(projection);
                        ef.Parameters["LightDirection"].SetValue(-SunDirection);
                        ef.Parameters["LightViewProj"].SetValue(lightViewProjection);
                        // Effects after the first keep an unscrolled texture, for example the
                        // parts of the track model that are not belts.
                        if (meshPart != 0)
                        {
                            ef.Parameters["UVOffset"].SetValue(Vector2.Zero);
                        }
                        else
                        {
                            ef.Parameters["UVOffset"].SetValue(_legUVOffset[0]);
                        }
                        if (_overrideColour.HasValue)
                        {
                            ef.Parameters["AmbientColor"].SetValue(_overrideColour.Value.ToVector4());
                        }
                        else
                        {
                            ef.Parameters["AmbientColor"].SetValue(SimpleModel.DefaultAmbientColor);
                        }
                        ef.Parameters["AmbientFactor"].SetValue(SimpleModel.DefaultAmbientFactor);
                        if (!createShadowMap)
                        {
                            ef.Parameters["ShadowMap"].SetValue(ShadowRenderTarget);
                        }
                        meshPart++;
                    }
                    mesh.Draw();
                }
            }

            // The right leg mirrors the left leg, using the leg_r bone and _legUVOffset[1].
            Matrix rMat = _bodyTransforms[_rightLegBoneIndex] * offsetMat;
            if (visible && _drawBodyPart[(int)BodyPart.RightLeg])
            {
                foreach (ModelMesh mesh in _rightLeg.Meshes)
                {
                    int meshpart = 0;
                    foreach (Effect ef in mesh.Effects)
                    {
                        ef.CurrentTechnique = ef.Techniques[effectMethod];
                        ef.Parameters["World"].SetValue(rMat);
                        ef.Parameters["View"].SetValue(view);
                        ef.Parameters["Projection"].SetValue(projection);
                        ef.Parameters["LightDirection"].SetValue(-SunDirection);
                        ef.Parameters["LightViewProj"].SetValue(lightViewProjection);
                        if (meshpart != 0)
                        {
                            ef.Parameters["UVOffset"].SetValue(Vector2.Zero);
                        }
                        else
                        {
                            ef.Parameters["UVOffset"].SetValue(_legUVOffset[1]);
                        }
                        if (_overrideColour.HasValue)
                        {
                            ef.Parameters["AmbientColor"].SetValue(_overrideColour.Value.ToVector4());
                        }
                        else
                        {
                            ef.Parameters["AmbientColor"].SetValue(SimpleModel.DefaultAmbientColor);
                        }
                        ef.Parameters["AmbientFactor"].SetValue(SimpleModel.DefaultAmbientFactor);
                        if (!createShadowMap)
                        {
                            ef.Parameters["ShadowMap"].SetValue(ShadowRenderTarget);
                        }
                        meshpart++;
                    }
                    mesh.Draw();
                }
            }

            // The yaw is applied first, about the torso bone's own origin, and then the torso bone
            // and the body offset place it.
            Matrix tMat = Matrix.CreateRotationY(_torsoLeftRightRotation) * _bodyTransforms[_torsoBoneIndex] * offsetMat;

            // Computed even when the torso is hidden, because the weapons below take their arm
            // bone positions from it.
            _torso.CopyAbsoluteBoneTransformsTo(_torsoTransforms);

            if (visible && _drawBodyPart[(int)BodyPart.Torso])
            {
                foreach (ModelMesh mesh in _torso.Meshes)
                {
                    foreach (Effect ef in mesh.Effects)
                    {
                        ef.CurrentTechnique = ef.Techniques[effectMethod];
                        ef.Parameters["World"].SetValue(_torsoTransforms[mesh.ParentBone.Index] * tMat);
                        ef.Parameters["View"].SetValue(view);
                        ef.Parameters["Projection"].SetValue(projection);
                        ef.Parameters["LightDirection"].SetValue(-SunDirection);
                        ef.Parameters["LightViewProj"].SetValue(lightViewProjection);
                        if (_overrideColour.HasValue)
                        {
                            ef.Parameters["AmbientColor"].SetValue(_overrideColour.Value.ToVector4());
                        }
                        else
                        {
                            ef.Parameters["AmbientColor"].SetValue(SimpleModel.DefaultAmbientColor);
                        }
                        ef.Parameters["AmbientFactor"].SetValue(SimpleModel.DefaultAmbientFactor);
                        if (!createShadowMap)
                        {
                            ef.Parameters["ShadowMap"].SetValue(ShadowRenderTarget);
                        }
                    }
                    mesh.Draw();
                }
            }

            if (_leftArm != null)
            {
                // The weapon's UpDownRotation is applied about Y in arm bone space, then the arm
                // bone and torso chain place it. The transform is stored even when the sentinel is
                // not visible.
                _leftArm.LocalTransform = Matrix.CreateRotationY(_leftArm.UpDownRotation) * _torsoTransforms[_leftArmBoneIndex] * tMat;
                if (visible)
                {
                    // The weapon draws itself for the same pass, with the same matrices and shadow
                    // flag.
                    _leftArm.Draw(device, gameTime, view, projection, lightViewProjection, createShadowMap);
                }
            }

            if (_rightArm != null)
            {
                _rightArm.LocalTransform = Matrix.CreateRotationY(_rightArm.UpDownRotation) * _torsoTransforms[_rightArmBoneIndex] * tMat;
                if (visible)
                {
                    _rightArm.Draw(device, gameTime, view, projection, lightViewProjection, createShadowMap);
                }

            }
        }

        public Vector3 OffsetTranslation { get; set; }

        /// <summary>
        /// Forwards the override colour to the weapons; DoDraw reads _overrideColour directly for
        /// the body parts. This relies on _overrideColour already holding a value when it is
        /// called.
        /// </summary>
        protected override void DoAddOverrideColour()
        {
            if (_leftArm != null)
            {
                _leftArm.AddOverrideColour(_overrideColour.Value);
            }
            if (_rightArm != null)
            {
                _rightArm.AddOverrideColour(_overrideColour.Value);
            }
        }

        /// <summary>
        /// Clears the override colour on the weapons only; the body parts stop using it once
        /// _overrideColour has no value.
        /// </summary>
        protected override void DoRemoveOverrideColour()
        {
            if (_leftArm != null)
            {
                _leftArm.RemoveOverrideColour();
            }
            if (_rightArm != null)
            {
                _rightArm.RemoveOverrideColour();
            }
        }

        /// <summary>
        /// Create a single item from individual body part.
        /// </summary>
        /// <param name="bp"></param>
        /// <returns></returns>
        public SimpleModel CreateSimpleModelFromBodyPart(BodyPart bp)
        {
            // The same base transform as in DoDraw, so the detached part appears where it was
            // drawn. It uses the bone transforms stored by the last DoDraw call.
            Matrix offsetMat = (Matrix.CreateTranslation(OffsetTranslation)) * (_localTransform);
            SimpleModel ret=null;
            // From now on this sentinel skips the part, leaving only the returned copy visible.
            _drawBodyPart[(int)bp] = false;
            switch (bp)
            {
                case BodyPart.Torso:
                    Matrix tMat = Matrix.CreateRotationY(_torsoLeftRightRotation) * _bodyTransforms[_torsoBoneIndex] * offsetMat;
                    // The detached torso is lifted one unit along world Y.
                    tMat.Translation += Vector3.Up;
                    ret = new SimpleModel(tMat, null);
                    ret.AssignModelDirect(_torso);
                    break;
                case BodyPart.LeftLeg:
                    var lMat = _bodyTransforms[_leftLegBoneIndex] * offsetMat;
                    ret = new SimpleModel(lMat, null);
                    ret.AssignModelDirect(_leftLeg);
                    break;
                case BodyPart.RightLeg:
                    var rMat = _bodyTransforms[_rightLegBoneIndex] * offsetMat;
                    ret = new SimpleModel(rMat, null);
                    ret.AssignModelDirect(_rightLeg);
                    break;
                case BodyPart.Body:
                    // The body uses the offset matrix alone. Its own bone transforms are left to
                    // the SimpleModel.
                    ret = new SimpleModel(offsetMat, null);
                    ret.AssignModelDirect(_body);
                    break;
            }
            // Meshes whose names begin with "launch" are not drawn on the detached part.
            ret.SetDontDrawOnMeshesBeginningWith("launch");
            return ret;
        }

        /// <summary>
        /// Scrolls one leg's texture along X. The leg is 0 for left and 1 for right; for example,
        /// adding 0.1 per frame moves the track texture by one full repeat every 10 frames.
        /// </summary>
        internal void IncrementLegUVOffset(int leg, float delta)
        {
            _legUVOffset[leg].X += delta;
        }

        /// <summary>
        /// Sets the scroll to an absolute value instead of adding to it.
        /// </summary>
        internal void LegUVOffset(int leg, float value)
        {
            _legUVOffset[leg].X = value;
        }
    }
}
