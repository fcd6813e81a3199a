/*
 * Draws a loaded XNA model in one of two ways: as opaque, lit geometry with shadow mapping, or,
 * when HasAlpha is set, as alpha-tested and alpha-blended geometry using its AlphaTestEffects.
 * LoadContent or AssignModelDirect must run before any draw, since they read the absolute bone
 * transforms that place each mesh. DoDraw builds the world matrix from the offset, the local
 * transform and, for a child, the parent's yaw and position. It then sets the rasterizer state,
 * issues the draws and resets device state afterwards. Mesh tags decide which meshes the opaque
 * path draws.
 */
namespace MultiTerrain.Render
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Content;
    using Microsoft.Xna.Framework.Graphics;

    public class SimpleModel : Renderable
    {
        private Model _model;
        private float _upDownRotation;
        private Matrix[] _transforms;

        public Vector3 OffsetTranslation { get; set; }
        /// <summary>
        /// Static, so one ambient colour and factor serve every SimpleModel and Weapon; an override
        /// colour replaces only the colour.
        /// </summary>
        public static Vector4 DefaultAmbientColor { get; set; }
        public static float DefaultAmbientFactor { get; set; }
        
        private bool _hasAlpha;

        public bool HasAlpha
        {
            get { return _hasAlpha; }
            set { _hasAlpha = value; }
        }

        private List<Texture2D> _textures = new List<Texture2D>(10);
        /// <summary>
        /// Culls back faces under XNA's default counter-clockwise winding. SetCullingToNone and
        /// SetRasterizerState change this for this model only, since DoDraw restores the device
        /// state afterwards.
        /// </summary>
        private RasterizerState _rasterizerState = RasterizerState.CullCounterClockwise;

        public void SetCullingToNone()
        {
            this._rasterizerState = RasterizerState.CullNone;
        }

        private RasterizerState _originalRasterizerState;
        /// <summary>
        /// Saves one previous state for ClearRasterizerState to return to, so with nested calls
        /// only the last saved state is kept.
        /// </summary>
        public void SetRasterizerState(RasterizerState newState)
        {
            this._originalRasterizerState = this._rasterizerState;
            this._rasterizerState = newState;
        }

        public void ClearRasterizerState()
        {
            this._rasterizerState = this._originalRasterizerState;
        }

        public SimpleModel(Matrix localTransform, Renderable parent) : base(localTransform, parent)
        { }

        /// <summary>
        /// Alpha models keep their loaded effects because the alpha path casts them to
        /// AlphaTestEffect; HasAlpha must therefore be set before this is called.
        /// </summary>
        public override void SetEffect(Effect ne)
        {
            base.SetEffect(ne);

            if (this.HasAlpha == false )
            {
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
        }

        public void LoadContent(ContentManager Content, string modelName)
        {
            // Loading replaces the model, and the tags set below make every mesh drawable again.
            _model = Content.Load<Model>(modelName);

            // Look-up matrix to get data from bones
            _transforms = new Matrix[_model.Bones.Count];
            _model.CopyAbsoluteBoneTransformsTo(_transforms);

            for (int i = 0; i != _model.Meshes.Count; ++i)
            {
                _model.Meshes[i].Tag = true;
            }
        }

        /// <summary>
        /// Recomputes every mesh's tag, replacing any earlier choices; call it after the model is
        /// loaded. For example, with "launch", a mesh named "launch1" is hidden and one named
        /// "body" is drawn.
        /// </summary>
        public void SetDontDrawOnMeshesBeginningWith(string v)
        {
            for (int i = 0; i != _model.Meshes.Count; ++i)
            {
                _model.Meshes[i].Tag = !_model.Meshes[i].Name.StartsWith(v);
            }
        }

        protected override void DoDraw(GraphicsDevice device, GameTime gameTime, Matrix view, Matrix projection, Matrix lightViewProjection, bool createShadowMap)
        {
            // In row-vector order, the offset is applied in model space first, then the local
            // transform, then the parent's yaw about Y, then the parent's position. Only the
            // parent's Position and LeftRightRotation are used, not its full transform.
            Matrix localTransform = Matrix.CreateTranslation(OffsetTranslation) * _localTransform;
            
            if ( _parent != null  ) localTransform *= Matrix.CreateRotationY(_parent.LeftRightRotation) * Matrix.CreateTranslation(_parent.Position);

            string technique = createShadowMap ? "CreateShadowMap" : "DrawWithShadowMap";

            // Set on every draw and reset to counter-clockwise culling at the end, so one model's
            // culling choice does not carry into later draws.
            device.RasterizerState = _rasterizerState;

            if (this.HasAlpha == false)
            {
                foreach (ModelMesh mesh in _model.Meshes)
                {
                    if ((bool)mesh.Tag)
                    {
                        foreach (Effect effect in mesh.Effects)
                        {
                            Matrix worldTransform = _transforms[mesh.ParentBone.Index] * localTransform; 
                            
                            effect.CurrentTechnique = effect.Techniques[technique];
                            effect.Parameters["World"].SetValue(worldTransform);
                            effect.Parameters["View"].SetValue(view);
                            effect.Parameters["Projection"].SetValue(projection);
                            effect.Parameters["LightDirection"].SetValue(-this.SunDirection);
                            effect.Parameters["LightViewProj"].SetValue(lightViewProjection);

                            if ( _overrideColour.HasValue )
                            {
                                effect.Parameters["AmbientColor"].SetValue(_overrideColour.Value.ToVector4());
                            } 
                            else
                            {
                                effect.Parameters["AmbientColor"].SetValue(DefaultAmbientColor);
                            } 
                             effect.Parameters["AmbientFactor"].SetValue(DefaultAmbientFactor);
                            if (createShadowMap == false) effect.Parameters["ShadowMap"].SetValue(this.ShadowRenderTarget);
                        }
                        mesh.Draw();
                    }
                }
            } 
            else
            {
                // This path ignores bone transforms, mesh tags, the override colour and the
                // shadow-pass flag.
                Microsoft.Xna.Framework.Graphics.AlphaTestEffect simpleEffect;

                foreach (ModelMesh mesh in this._model.Meshes)
                {
                    foreach (Effect effect in mesh.Effects)
                    {
                        simpleEffect = (AlphaTestEffect)effect;
                        simpleEffect.World = localTransform;
                        simpleEffect.View = view;
                        simpleEffect.Projection = projection;
                        // ReferenceAlpha is on a 0 to 255 scale. The first pass draws texels with
                        // alpha above 50 as opaque and writes depth; the second pass draws the
                        // remaining texels blended over them.
                        simpleEffect.ReferenceAlpha = 50;
                        simpleEffect.AlphaFunction = CompareFunction.Greater;
                        simpleEffect.DiffuseColor = Color.White.ToVector3();
                    }
                    mesh.Draw();
                }


                
                // Depth is read but not written, so blended texels do not hide geometry that is
                // drawn after them.
                device.BlendState = BlendState.AlphaBlend;
                device.DepthStencilState = DepthStencilState.DepthRead;

                foreach (ModelMesh mesh in this._model.Meshes)
                {
                    foreach (Effect effect in mesh.Effects)
                    {
                        simpleEffect = (AlphaTestEffect)effect;
                        simpleEffect.World = localTransform;
                        simpleEffect.View = view;
                        simpleEffect.Projection = projection;
                        simpleEffect.ReferenceAlpha = 50;
                        simpleEffect.AlphaFunction = CompareFunction.LessEqual;
                        simpleEffect.DiffuseColor = Color.White.ToVector3();

                    }
                    mesh.Draw();
                }


                // Restores the default blend and depth states for the draws that follow.
                device.BlendState = BlendState.Opaque;
                device.DepthStencilState = DepthStencilState.Default;


            }
            device.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        /// <summary>
        /// Used in place of LoadContent. Bone transforms are re-read for the new model, and mesh
        /// tags are left as the model already has them.
        /// </summary>
        internal void AssignModelDirect(Model newModel)
        {
            _model = newModel;
            _transforms = new Matrix[_model.Bones.Count];
            _model.CopyAbsoluteBoneTransformsTo(_transforms);

        }
    }
}
