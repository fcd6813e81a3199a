/*
 * Provides the shared base for drawable scene objects. Each object gets a unique id, a position
 * and local transform, an optional override colour and a list of child objects. Draw runs the
 * subclass's DoDraw first and then recurses into visible children, so a whole tree is drawn
 * parent-first within the same pass, whether that is the shadow-map pass or the main pass. Dispose
 * walks the same tree. Terrain membership is tracked so an object can remove itself from the
 * terrain exactly once.
 */
namespace MultiTerrain.Render
{
    using System;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using System.Collections.Generic;
    using Jitter.LinearMath;

    public abstract class Renderable : IDisposable
    {
        /// <summary>
        /// Ids come from a static counter shared by every Renderable subclass, so they are unique
        /// across all kinds of object.
        /// </summary>
        private int _id;
        private static int baseId;

        protected Vector3 _position;
        protected float _leftRightRotation;
        protected Renderable _parent;
        protected Matrix _localTransform;
        protected List<Renderable> _children;
        private Terrain _terrain;
        protected Vector3 _heightVector = Vector3.Zero;
        protected bool _visible = true;

        private Effect _shadowEffect;
        private RenderTarget2D _shadowRenderTarget;

        /// <summary>
        /// Default sun direction, not normalised; subclasses pass its negation to the shader as
        /// LightDirection.
        /// </summary>
        private Vector3 _light0 = new Vector3(-0.5f, -1, 0.0f);

        protected Color? _overrideColour;

        protected BoundingBox _boundingBox;

        public Vector3 AmbientLightColor = (Color.White*0.15f).ToVector3();

        public Vector3 SunDirection
        {
            get { return _light0; }
            set { _light0 = value; }
        }

        /// <summary>
        /// Builds a root object placed at position, with no parent and no terrain; the local
        /// transform and bounding box keep their default struct values.
        /// </summary>
        public Renderable(Vector3 position)
        {
            this._id = nextId();
            this._position = position;
            this._children = new List<Renderable>(4);
            this._terrain = null;
        }

        /// <summary>
        /// Builds an object placed by localTransform. If parent is non-null, the new object appends
        /// itself to the parent's children, so the parent will both draw and dispose it. The
        /// position is taken from the transform's translation.
        /// </summary>
        public Renderable(Matrix localTransform, Renderable parent)
        {
            this._id = nextId();
            this._position = localTransform.Translation;
            this._localTransform = localTransform;
            this._children = new List<Renderable>(4);
            this._parent = parent;
            if (this._parent != null) this._parent.AddChild(this);

            // The default bounding box is the unit cube from (-1,-1,-1) to (1,1,1).
            this._boundingBox = new BoundingBox(-Vector3.One, Vector3.One);
        }

        private void AddChild(Renderable renderable)
        {
            this._children.Add(renderable);
        }
        
        public bool IsVisible
        {
            get { return _visible; }
            set { _visible = value; }
        }

        /// <summary>
        /// Pre-increments, so the first id handed out is 1 and no id is handed out twice.
        /// </summary>
        private static int nextId()
        {
            return ++Renderable.baseId;
        }

        /// <summary>
        /// Only the children's IsVisible is checked here, never the object's own, so the caller
        /// decides whether the root is drawn. Children are drawn after their parent with the same
        /// matrices and the same pass flag.
        /// </summary>
        public void Draw(GraphicsDevice device, GameTime gameTime, Matrix view, Matrix projection, Matrix lightViewProjection, bool createShadowMap)
        {
            DoDraw(device, gameTime, view, projection, lightViewProjection, createShadowMap);

            foreach (Renderable child in this._children)
            {
                if (child.IsVisible) child.Draw(device, gameTime, view, projection, lightViewProjection, createShadowMap);
            }
        }

        protected abstract void DoDraw(GraphicsDevice device, GameTime gameTime, Matrix view, Matrix projection, Matrix lightViewProjection, bool createShadowMap);

        public Vector3 Position
        {
            get
            {
                return _position;
            }
            set
            {
                _position = value;
            }
        }
        public int Id
        {
            get
            {
                return _id;
            }
        }

        public float LeftRightRotation
        {
            get { return _leftRightRotation; }
            set { _leftRightRotation = value; }
        }

        public Matrix LocalTransform
        {
            get { return _localTransform; }
            set { _localTransform = value; }
        }

        public RenderTarget2D ShadowRenderTarget
        {
            get { return _shadowRenderTarget; }
            set { _shadowRenderTarget = value; }
        }

        /// <summary>
        /// Keeps a private clone, so later changes to the caller's effect do not reach this object;
        /// the clone it replaces is disposed.
        /// </summary>
        public virtual void SetEffect(Effect ne)
        {
            if (_shadowEffect != null) _shadowEffect.Dispose();
            _shadowEffect = ne.Clone();
        }

        public Vector3 HeightVector
        {
            get { return _heightVector; }
            protected set { _heightVector = value; }
        }

        protected virtual void DoDispose()
        {
            // Does nothing...
        }

        protected virtual void DoAddOverrideColour()
        {
            // Does nothing...
        }

        protected virtual void DoRemoveOverrideColour()
        {
            // Does nothing...
        }

        /// <summary>
        /// Disposes children depth-first before the subclass's own DoDispose, then empties the list
        /// so a repeated Dispose does not visit them again. Terrain membership is left untouched;
        /// SafeRemoveFromTerrain handles that.
        /// </summary>
        public void Dispose()
        {
            foreach (Renderable child in _children) child.Dispose();
            _children.Clear();
            DoDispose();

            if (_shadowEffect != null) _shadowEffect.Dispose();
            _shadowEffect = null;
            _shadowRenderTarget = null;
        }

        public Terrain Terrain
        {
            get { return _terrain; }
            set
            {
                _terrain = value;
            }
        }

        /// <summary>
        /// Clears the reference after removal, so a second call does nothing.
        /// </summary>
        public void SafeRemoveFromTerrain()
        {
            if (_terrain != null)
            {
                _terrain.RemoveRenderable(this);
                _terrain = null;
            }
        }

        /// <summary>
        /// Stores the tint, then lets the subclass react through DoAddOverrideColour. The draw code
        /// uses this tint in place of the default ambient colour.
        /// </summary>
        public void AddOverrideColour(Color color)
        {
            _overrideColour = color;
            DoAddOverrideColour();
        }

        public void RemoveOverrideColour()
        {
            _overrideColour = null;
            DoRemoveOverrideColour();
        }

        public bool HasOverrideColour
        {
            get { return (_overrideColour.HasValue); }
        }

        /// <summary>
        /// Reading this with no override set throws, as Nullable.Value does; check
        /// HasOverrideColour first.
        /// </summary>
        public Color OverrideColour
        {
            get { return _overrideColour.Value; }
        }

        public BoundingBox BoundingBox
        {
            get { return _boundingBox; }
        }
    }
}
