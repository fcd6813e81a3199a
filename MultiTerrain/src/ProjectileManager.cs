/*
 * Runs every projectile from a fixed pool of MAXPROJECTILES slots, where a queue holds free
 * indices and a bool array marks live ones. AddProjectile fills a slot from per-type tables
 * indexed by (int)ProjectileType. Update moves each live projectile either from its Jitter body
 * (ModelAsBody) or by its own integration plus a raycast, then retires it on TTL expiry or a hit,
 * or else appends its cube geometry for Draw. Explosions spawn particles, play sounds scaled by
 * distance from the ear position saved by Update, and damage actors inside a sphere. Initialize
 * must run before Clear or Update, and LoadContent before AddProjectile, AddExplosion or Draw.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

using MultiTerrain.Particles;
using MultiTerrain.Render;
using Jitter.Collision;
using Jitter.Collision.Shapes;
using Jitter.Dynamics;
using Jitter.LinearMath;
using Jitter;

using MultiTerrain.Log;

namespace MultiTerrain
{
	public class ProjectileManager
	{
		public const int MAXPROJECTILES = 500;
		public const float PROJECTILEGRAVITY = -10;

		private ExplosionParticleSystem explosionParticleSystem;

		/// <summary>
		/// Used here only as the damage scale in AddExplosion; projectile lifetimes come from
		/// _projectileTTL.
		/// </summary>
		private const float BasicTTL = 10.0f;

		private Microsoft.Xna.Framework.Game _game;
		private Terrain _terrain;
		private World _world;
		private ContentManager _content;

		/// <summary>
		/// Slots are allocated once and reused; an index is live exactly while its
		/// _activeProjectiles entry is true, and free indices wait in the queue in first-in,
		/// first-out order.
		/// </summary>
		private Projectile[] _projectilePool;
		private Boolean[] _activeProjectiles;
		private Queue<int> _availableProjectiles;

		/// <summary>
		/// The six tables below are parallel and indexed by (int)ProjectileType, so a type whose
		/// value is 5 or more has no entry in them.
		/// </summary>
		private Color[] _projectileColors = new Color[] {Color.White, Color.Red, Color.Gray, Color.LightCyan, Color.LightYellow};
		private float[] _projectileSizes = new float[] {0.05f, 0.2f, 0.25f, 0.1f, 0.01f};
		private float[] _projectileSpeeds = new float[] {160.0f, 15.0f, 120.0f, 140.0f, 15.0f};
		/// <summary>
		/// Extra speed as a fraction of base speed, scaled by a random value in [0,1).
		/// </summary>
		private float[] _projectileSpeedVariance = new float[] {0.0f, 1.0f, 0.0f, 0.0f, 0.0f};
		/// <summary>
		/// A zero entry also means AddProjectile and Update never add a per-frame force in body
		/// mode.
		/// </summary>
		private float[] _projectileAcceleration = new float[] {0.0f, 50.0f, 0.0f, 0.0f, 0.0f};
		/// <summary>
		/// Drained by Update's amount each frame until CheckCollision retires the projectile; also
		/// feeds ProjectileTypeRange.
		/// </summary>
		private float[] _projectileTTL = new float[] {10.0f, 5.0f, 6.0f, 8.0f, 2.0f};

		/// <summary>
		/// Rebuilt from live projectiles on every active Update and uploaded by Draw.
		/// </summary>
		private List<VertexPositionNormalColor> _projectileVertexList;
		private VertexBuffer _projectileVertexBuffer;

		private Effect _projectileEffect;

		/// <summary>
		/// Outward normals of a cube's six faces; AddCube derives each face's two in-plane axes
		/// from these.
		/// </summary>
		private Vector3[] _cubeNormals = new Vector3[] {
				new Vector3(0,0,1), new Vector3(0,0,-1), new Vector3(1,0,0),
				 new Vector3(-1,0,0), new Vector3(0,1,0), new Vector3(0,-1,0)};

		Vector3 _normal = Vector3.Zero;

		/// <summary>
		/// AddProjectile, Update and ReleaseProjectile each check this flag to add, read or remove
		/// the body, so change it only while no projectile is live.
		/// </summary>
		public bool ModelAsBody = true;

		private BazookaSmokeParticleSystem _bazookaSmokeParticleSystem;
		private ExplosionSmokeParticleSystem _explosionSmokeParticleSystem;
		private OrangeSmokeParticleSystem _orangeSmokeParticleSystem;
		private PlasmaParticleSystem _plasmaSmokeParticleSystem;

		private Random _random;

		private SoundEffect[] _explosionSounds;
		private SoundEffect _bodyHit;
		private SoundEffect _gunFire;

		// make gibblets rebound based on size of the explosion
		private float[] reflimit = new float[] { 0.1f, 0.25f, 0.5f };
		/// <summary>
		/// Indexed by ExplosionSize: reflimit is the half-width of the grid of points sampled
		/// around the blast and refdelta its step, e.g. Large spans ±0.5 in steps of 0.25.
		/// </summary>
		private float[] refdelta = new float[] { 0.1f, 0.25f, 0.25f };
	

		public ProjectileManager(Microsoft.Xna.Framework.Game game,
						ContentManager content, World w)
		{
			_game = game;
			_content = content;
			_random = new Random();
			_world = w;
			// A single delegate instance is kept and reused for every raycast.
			_raycast = RaycastCallback;
		}

		public Terrain Terrain
		{
			set { _terrain = value; }
			get { return _terrain; }
		}

		public void Initialize()
		{
			// The whole pool and every particle system are created here, so no projectile is
			// allocated during play.
			_projectilePool = new Projectile[MAXPROJECTILES];
			for (int x = 0; x != MAXPROJECTILES; x++)
			{
				_projectilePool[x] = new Projectile();
			}
			_activeProjectiles = new Boolean[MAXPROJECTILES];
			_availableProjectiles = new Queue<int>(MAXPROJECTILES);

			_projectileVertexList = new List<VertexPositionNormalColor>(3000);

			_bazookaSmokeParticleSystem = new BazookaSmokeParticleSystem(_game,
					_content);
			_bazookaSmokeParticleSystem.Initialize();

			explosionParticleSystem = new ExplosionParticleSystem(_game, _content);
			explosionParticleSystem.Initialize();

			_explosionSmokeParticleSystem = new ExplosionSmokeParticleSystem(_game,
					_content);
			_explosionSmokeParticleSystem.Initialize();

			_orangeSmokeParticleSystem = new OrangeSmokeParticleSystem(_game,
					_content);
			_orangeSmokeParticleSystem.Initialize();

			_plasmaSmokeParticleSystem = new PlasmaParticleSystem(_game,
					_content);
			_plasmaSmokeParticleSystem.Initialize();

			// Fills the free queue with 0 to 499 in order, so the first shot takes slot 0.
			Clear();
		}

		public void Clear()
		{
			// Only the flags and the queue are reset here; removing bodies from the world happens
			// in ReleaseProjectile, which UnloadLevel calls for live slots.
			_availableProjectiles.Clear();
			for (int x = 0; x < MAXPROJECTILES; x++)
			{
				_activeProjectiles[x] = false;
				_availableProjectiles.Enqueue(x);
			}
		}

		public void AddProjectile(Vector3 position, Vector3 direction, 
						ProjectileType type, int id, Actor sa, int payload)
		{
			// When every slot is busy, the shot is dropped with no sound.
			if (_availableProjectiles.Count > 0)
			{
				Vector3 normalizedDirection = Vector3.Zero;
				int i = _availableProjectiles.Dequeue();
				_activeProjectiles[i] = true;

				_projectilePool[i].Position = position;
				_projectilePool[i].PreviousPosition = position;
				// Speed is base × (1 + r × variance) with r in [0,1), e.g. index 1 launches
				// between 15 and 30; direction is not normalised, so its length also scales the
				// speed.
				_projectilePool[i].Velocity = normalizedDirection +
						direction * (_projectileSpeeds[(int)type] +
						((float)_random.NextDouble() *
						_projectileSpeeds[(int)type] *
						_projectileSpeedVariance[(int)type]));
				// Base × (1 + r), so an entry of 50 gives 50 to 100 along direction.
				_projectilePool[i].Acceleration = direction *
						(_projectileAcceleration[(int)type] +
						(float)_random.NextDouble() *
						_projectileAcceleration[(int)type]);
				_projectilePool[i].Color = _projectileColors[(int)type];
				_projectilePool[i].Size = _projectileSizes[(int)type];
				_projectilePool[i].Type = type;
				// The cast keeps the low 8 bits, e.g. 300 becomes 44.
				_projectilePool[i].Payload = (byte)payload;
				_projectilePool[i].Id = id;
				_projectilePool[i].TTL = _projectileTTL[(int)type];
				// The body is positioned after joining the world, and velocity is applied as an
				// impulse, so the resulting speed also depends on the body's mass.
				if (ModelAsBody == true)
				{
					_projectilePool[i].Body.IsActive = true;
					_world.AddBody(_projectilePool[i].Body);
					_projectilePool[i].Body.Position = Conversion.ToJitterVector(position);
					_projectilePool[i].Body.ApplyImpulse(Conversion.ToJitterVector(_projectilePool[i].Velocity));
					if (_projectileAcceleration[(int)type] > 0)
					{
						_projectilePool[i].Body.AddForce(Conversion.ToJitterVector(_projectilePool[i].Acceleration));
					}
				}
				// Reset because the slot may still carry the flag from its previous use.
				_projectilePool[i].HitObject = false;

				this.PlayGunFireSound(position, type);
			}
		}

		/// <summary>
		/// Callers pass a live index; it goes to the back of the free queue, so freshly freed slots
		/// are reused last.
		/// </summary>
		public void ReleaseProjectile(int index)
		{
			_activeProjectiles[index] = false;
			_availableProjectiles.Enqueue(index);
			if (ModelAsBody == true)
			{
				_world.RemoveBody(_projectilePool[index].Body);
				_projectilePool[index].Body.IsActive = false;
			}
		}

		public void LoadContent()
		{
			_projectileEffect = _content.Load<Effect>(@"Shared\CubeEffect");

			_explosionSounds = new SoundEffect[4];
			_explosionSounds[0] = _content.Load<SoundEffect>(@"Sounds\explosion-01");
			_explosionSounds[1] = _content.Load<SoundEffect>(@"Sounds\explosion-02");
			_explosionSounds[2] = _content.Load<SoundEffect>(@"Sounds\explosion-03");
			_explosionSounds[3] = _content.Load<SoundEffect>(@"Sounds\explosion-04");

			_bodyHit = _content.Load<SoundEffect>(@"Sounds\gun_hit");
			_gunFire = _content.Load<SoundEffect>(@"Sounds\fire");
		}

		/// <summary>
		/// Emits 36 vertices, two triangles per face, for a box whose faces run from corners at
		/// position to corners at oldPos, stretching it along the last frame's path. t2 rotates
		/// t1's components so it is perpendicular, and t3 = t1 × t2 completes the face axes, e.g.
		/// t1 = (0,0,1) gives t2 = (0,1,0) and t3 = (-1,0,0).
		/// </summary>
		private void AddCube(Vector3 oldPos, Vector3 position, float size,
						Color color)
		{
			for (int x = 0; x < _cubeNormals.Length; x++) 
			{
				Vector3 t1 = _cubeNormals[x];
				Vector3 t2 = new Vector3(t1.Y, t1.Z, t1.X);
				Vector3 t3 = Vector3.Cross(t1, t2);

				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 - t2 - t3) * size/2.0f, t1, color));
				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 - t2 + t3) * size/2.0f, t1, color));
				_projectileVertexList.Add(new VertexPositionNormalColor(
						oldPos + (t1 + t2 + t3) * size/2.0f, t1, color));

				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 - t2 - t3) * size/2.0f, t1, color));
				_projectileVertexList.Add(new VertexPositionNormalColor(
						oldPos + (t1 + t2 + t3) * size/2.0f, t1, color));
				_projectileVertexList.Add(new VertexPositionNormalColor(
						oldPos + (t1 + t2 - t3) * size/2.0f, t1, color));
			}
		}

		/// <summary>
		/// Same face construction with all corners around position, giving an axis-aligned cube of
		/// edge length size.
		/// </summary>
		private void AddCube(Vector3 position, float size, Color color)
		{
			for (int x = 0; x < _cubeNormals.Length; x++) 
			{
				Vector3 t1 = _cubeNormals[x];
				Vector3 t2 = new Vector3(t1.Y, t1.Z, t1.X);
				Vector3 t3 = Vector3.Cross(t1, t2);

				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 - t2 - t3) * size/2.0f, t1, color));
				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 - t2 + t3) * size/2.0f, t1, color));
				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 + t2 + t3) * size/2.0f, t1, color));

				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 - t2 - t3) * size/2.0f, t1, color));
				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 + t2 + t3) * size/2.0f, t1, color));
				_projectileVertexList.Add(new VertexPositionNormalColor(
						position + (t1 + t2 - t3) * size/2.0f, t1, color));
			}
		}

		private void Explode(int eX, int eY, int eZ)
		{
		}

		/// <summary>
		/// Grenades only puff smoke, with no fire, sound or damage; missiles, shells and plasma go
		/// through AddExplosion, and any other type does nothing.
		/// </summary>
		private void Explode(int index)
		{
			Vector3 pos = _projectilePool[index].HitLocation;

			if (_projectilePool[index].Type == ProjectileType.Grenade)
			{
				_explosionSmokeParticleSystem.AddParticle(pos, Vector3.Zero);
			}
			else if (_projectilePool[index].Type == ProjectileType.Missile)
			{
				AddExplosion(pos, ExplosionSmoke.WithSmoke, ExplosionSize.Large);
			}
			else if (_projectilePool[index].Type == ProjectileType.Shell)
			{
				AddExplosion(pos, ExplosionSmoke.WithSmoke, ExplosionSize.Small);
			}
			else if (_projectilePool[index].Type == ProjectileType.Plasma)
			{
				AddExplosion(pos, ExplosionSmoke.WithPlasma, ExplosionSize.Small);
			}
		}

		public enum ExplosionSize
		{
			Small = 0,
			Medium = 1,
			Large = 2
		}

		public enum ExplosionSmoke
		{
			NoSmoke = 0,
			WithSmoke = 1,
			WithPlasma = 2
		}

		/// <summary>
		/// Fills a grid of points around pos with fire and optional smoke or plasma, plays size + 1
		/// sounds, then damages and pushes actors whose shapes overlap a radius-5 sphere.
		/// </summary>
		public void AddExplosion(Vector3 pos, ExplosionSmoke doSmoke, ExplosionSize size)
		{
			float max_range = this.reflimit[(int)size];
			float delta = this.refdelta[(int)size];

			// Floating-point steps make the counts approximate: Small and Medium give about 2
			// points per axis (about 8 in all), and Large gives about 4 (about 64).
			for (float x = pos.X - max_range; x < pos.X + max_range; x += delta)
			{
				for (float y = pos.Y - max_range; y < pos.Y + max_range; y += delta)
				{
					for (float z = pos.Z - max_range; z < pos.Z + max_range; z += delta)
					{
						// Five fire particles per grid point; the loop below runs once, adding one
						// smoke or plasma particle.
						for (int i = 0; i != (5); i++)
						{
							explosionParticleSystem.AddParticle(new Vector3(x, y, z), Vector3.Zero);
						}
						for (int i = 1; i < 2; i++)
						{
							if (doSmoke == ExplosionSmoke.WithSmoke)
							{
								_explosionSmokeParticleSystem.AddParticle(new Vector3(x, y, z), Vector3.Zero);
							}
							else if (doSmoke == ExplosionSmoke.WithPlasma)
							{
								_plasmaSmokeParticleSystem.AddParticle(new Vector3(x, y, z), Vector3.Zero);
							}
						}
					}
				}
			}

			// Play explosion sounds, one more for each size step
			Vector3 dist = pos - this._earPosition;
			float baseVolume = TomlinCraftEngine.Sound.SoundManager.Instance().SfxVolume();

			// Volume is baseVolume / (2d), capped at baseVolume when closer than 0.5, e.g. d = 10
			// with base 1 gives 0.05; a zero distance takes the else branch and avoids dividing by
			// zero.
			if (dist.Length() > 0)
			{
				float vol = baseVolume / (dist.Length() * 2.0f);

				if (vol > baseVolume)
				{
					vol = baseVolume;
				}

				// Each of the size + 1 sounds is drawn at random from the four, so repeats are
				// possible; Large plays three.
				for(int i = 0; i != (int)size + 1; i++)
				{
					int num = _random.Next(4);
					_explosionSounds[num].Play(vol, 0.0f, 0.0f);
				}
			}
			else
			{
				for (int i = 0; i != (int)size + 1; i++)
				{
					int num = _random.Next(4);
					_explosionSounds[num].Play(baseVolume, 0.0f, 0.0f);
				}
			}

			// The blast sphere sits at pos with identity orientation and is tested against every
			// body's shape.
			Jitter.Collision.Shapes.SphereShape sphere = new
					Jitter.Collision.Shapes.SphereShape(5.0f);
			JVector sphere_position = Conversion.ToJitterVector(pos);
			JMatrix orient1, orient2 = JMatrix.Identity;
			JVector pos2;
			
			//position of the shape and orientation of it are relevant
			JVector p1, p2;
			float pen;
			
			bool res;
			float dam;
			
			foreach(RigidBody body in _world.RigidBodies)
			{
				Actor ab = body.Tag as Actor;
				// Only living actors are considered; terrain and untagged bodies are skipped.
				if(ab == null || ab.isDead()) continue;
				orient1 = body.Orientation;
				pos2 = body.Position;
				res = Jitter.Collision.XenoCollide.Detect(sphere, body.Shape,
								ref orient2, ref orient1, ref sphere_position,
								ref pos2, out p1, out p2, out pen);
				
				if(res)
				{
					// grows with the overlap: BasicTTL where the blast reaches its radius deep
					dam = (BasicTTL * pen / 5.0f);
					// dam = 2 × pen and the cast truncates, e.g. pen 2.6 gives 5 damage, and any
					// pen under 0.5 deals none.
					ab.TakeDamage((int)dam);
					if (!body.IsStatic && body.IsParticle == false)
					{
						// Static and particle bodies take damage but are not pushed.
						body.ApplyImpulse(-(dam)*p2);
					}
				}
			}
		}
		/// <summary>
		/// Returns true when the slot was released this frame, either silently on TTL expiry or
		/// with an explosion after a hit, so Update then skips drawing it.
		/// </summary>
		private bool CheckCollision(int projectile, float amount)
		{
			_projectilePool[projectile].TTL -= amount;

			if (_projectilePool[projectile].TTL < 0)
			{
				this.ReleaseProjectile(projectile);
				return true;
			}

			if (_projectilePool[projectile].HitObject)
			{
				Explode(projectile);
				this.ReleaseProjectile(projectile);
				return true;
			}

			return false;
		}
		private Microsoft.Xna.Framework.Vector3 _earPosition;
		
		public void Update(float amount, Boolean active, GameTime gameTime, Microsoft.Xna.Framework.Vector3 currentEarPosition)
		{
			_earPosition = currentEarPosition;
			
			if (active)
			{
				// Geometry is rebuilt only while active, so while inactive Draw keeps showing the
				// last active frame's cubes.
				_projectileVertexList.Clear();

				for (int x = 0; x < MAXPROJECTILES; x++)
				{
					if (_activeProjectiles[x])
					{
						// Trail particles are emitted at the current position each frame before it
						// moves.
						if (_projectilePool[x].Type == ProjectileType.Missile)
						{
							_bazookaSmokeParticleSystem.AddParticle(
									_projectilePool[x].Position,
									Vector3.Zero);
						}
						if (_projectilePool[x].Type == ProjectileType.Flame)
						{
							explosionParticleSystem.AddParticle(
									_projectilePool[x].Position,
									Vector3.Zero);
						}
						if (_projectilePool[x].Type == ProjectileType.Plasma)
						{
							_plasmaSmokeParticleSystem.AddParticle(
									_projectilePool[x].Position,
									Vector3.Zero);
						}

						// oldPos is last frame's position, captured before PreviousPosition is
						// overwritten; it is the raycast start and the tail of the grenade streak.
						Vector3 oldPos = _projectilePool[x].PreviousPosition;
						_projectilePool[x].PreviousPosition = _projectilePool[x].Position;

						if (ModelAsBody == true)
						{
							// The force is added again every active frame while the type's
							// acceleration is positive.
							if (_projectileAcceleration[(int)_projectilePool[x].Type] > 0)
							{
								_projectilePool[x].Body.AddForce(Conversion.ToJitterVector(_projectilePool[x].Acceleration));
							}
							_projectilePool[x].Position = Conversion.ToXNAVector(_projectilePool[x].Body.Position);
						}
						else
						{
							// Velocity is updated before position, so this frame's acceleration
							// already moves the projectile.
							_projectilePool[x].Velocity += _projectilePool[x].Acceleration * amount;
							_projectilePool[x].Position += _projectilePool[x].Velocity * amount;
							GenerateRayCast(amount, x, oldPos);
						}

						// Only projectiles that survive the check add geometry.
						if (!CheckCollision(x, amount))
						{
							if (_projectilePool[x].Type == ProjectileType.Grenade)
							{
								AddCube(oldPos, 
										_projectilePool[x].Position,
										_projectilePool[x].Size,
										_projectilePool[x].Color);
							}
							else
							{
								AddCube(_projectilePool[x].Position,
										_projectilePool[x].Size,
										_projectilePool[x].Color);
							}
						}
					}
				}

				// Particle systems advance only while active.
				_bazookaSmokeParticleSystem.Update(gameTime);
				explosionParticleSystem.Update(gameTime);
				_explosionSmokeParticleSystem.Update(gameTime);
				_orangeSmokeParticleSystem.Update(gameTime);
				_plasmaSmokeParticleSystem.Update(gameTime);
			}
		}

		private RaycastCallback _raycast;
		private RigidBody _ignoreBody = null;

		/// <summary>
		/// Casts a ray from oldPos over one step of current velocity and, on a hit, records terrain
		/// impacts, notifies actors and pushes dynamic bodies.
		/// </summary>
		private void GenerateRayCast(float amount, int x, Vector3 oldPos)
		{
			// the shooter's body, whose actor the projectile's Id names
			_ignoreBody = null;
			// _ignoreBody is shared with RaycastCallback; if several bodies match the Id the last
			// one wins, and if none match nothing is skipped.
			foreach (RigidBody body in _world.RigidBodies)
				if (body.Tag is Actor && ((Actor)body.Tag).Id == _projectilePool[x].Id) _ignoreBody = body;

			RigidBody body_result; JVector normal; float frac;
			JVector pro_vel = Conversion.ToJitterVector(_projectilePool[x].Velocity);
			if (_world.CollisionSystem.Raycast(Conversion.ToJitterVector(oldPos),
					pro_vel * amount, _raycast, out body_result, out normal, out frac))
			{
				//look for terrain
				TerrainShape terrainShape;	
				Actor ai;
				if((terrainShape = (body_result.Shape as TerrainShape)) != null)
				{
					// frac is the fraction of the ray travelled, e.g. 0.5 marks the hit halfway
					// along this step.
					_projectilePool[x].Hit(oldPos + frac * amount *
							_projectilePool[x].Velocity);
				}
				if((ai = (body_result.Tag as Actor)) != null)
				{
					ai.BeHitBy(_projectilePool[x]);
				}
				
				if (body_result.IsStatic == false)
				{
					// The impulse is velocity divided by the step, e.g. speed 160 with amount
					// 0.016 gives about 10,000.
					body_result.ApplyImpulse(pro_vel * (1/amount));
				}
			}
		}

		public void Draw(GameTime gameTime, Matrix view, Matrix projection)
		{
			if (_projectileVertexList.Count > 0)
			{
				// A new buffer sized to exactly this frame's vertex count replaces the previous
				// one each draw.
				if (_projectileVertexBuffer != null) _projectileVertexBuffer.Dispose();
                _projectileVertexBuffer = new VertexBuffer(_game.GraphicsDevice,
								typeof(VertexPositionNormalColor), 
								_projectileVertexList.Count, BufferUsage.WriteOnly);
				_projectileVertexBuffer.SetData(_projectileVertexList.ToArray());

				_game.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
				_game.GraphicsDevice.BlendState = BlendState.Opaque;

				_projectileEffect.Parameters["World"].SetValue(Matrix.Identity);
				_projectileEffect.Parameters["View"].SetValue(view);
				_projectileEffect.Parameters["Projection"].SetValue(projection);

				_projectileEffect.CurrentTechnique.Passes[0].Apply();

				// Render Stuff
				_game.GraphicsDevice.SetVertexBuffer(_projectileVertexBuffer);
				// Every three vertices form one triangle, e.g. one cube's 36 vertices give 12.
				_game.GraphicsDevice.DrawPrimitives(PrimitiveType.TriangleList, 0,
						_projectileVertexBuffer.VertexCount / 3);
			}

			// Particle systems get the camera and draw even when no cube geometry exists.
			_bazookaSmokeParticleSystem.SetCamera(view, projection);
			explosionParticleSystem.SetCamera(view, projection);
			_explosionSmokeParticleSystem.SetCamera(view, projection);
			_orangeSmokeParticleSystem.SetCamera(view, projection);
			_plasmaSmokeParticleSystem.SetCamera(view, projection);
			_bazookaSmokeParticleSystem.Draw(gameTime);
			explosionParticleSystem.Draw(gameTime);
			_explosionSmokeParticleSystem.Draw(gameTime);
			_orangeSmokeParticleSystem.Draw(gameTime);
			_plasmaSmokeParticleSystem.Draw(gameTime);
		}
		
		// ignore our parent
		bool RaycastCallback(RigidBody body, JVector normal, float frac)
		{
			// Returning false makes the raycast skip the shooter's own body.
			return !(body == _ignoreBody);
		}

		internal float ProjectileTypeRange(ProjectileType type)
		{
			// Travel at base speed for TTL minus one, e.g. index 0 gives 160 × 9 = 1440.
			return this._projectileSpeeds[(int)type]*(this._projectileTTL[(int)type] - 1.0f);
		}

		internal void UnloadLevel()
		{
			// Releasing live slots removes their bodies from the world before all particles are
			// freed.
			for (int i = 0; i < MAXPROJECTILES; i++)
			{
				if (_activeProjectiles[i])
				{
					this.ReleaseProjectile(i);
				}
			}
			_bazookaSmokeParticleSystem.FreeAllParticles();
			_explosionSmokeParticleSystem.FreeAllParticles();
			_orangeSmokeParticleSystem.FreeAllParticles();
			explosionParticleSystem.FreeAllParticles();
			_plasmaSmokeParticleSystem.FreeAllParticles();
		}

		public void AddBurningSmoke(Microsoft.Xna.Framework.Vector3 position, 
						Microsoft.Xna.Framework.Vector3 baseVelocity)
		{
			_explosionSmokeParticleSystem.AddParticle(position, baseVelocity);
		}
		public void AddBurningFlame(Microsoft.Xna.Framework.Vector3 position, Microsoft.Xna.Framework.Vector3 baseVelocity)
		{
			explosionParticleSystem.AddParticle(position, baseVelocity);
		}

		public void AddOrangeSmoke(Microsoft.Xna.Framework.Vector3 position)
		{
			// Orange smoke always starts rising at 5 units upward.
			this._orangeSmokeParticleSystem.AddParticle(position, 5f*Vector3.Up);
		}

		/// <summary>
		/// Uses the same distance falloff as AddExplosion, measured from the ear position of the
		/// last Update.
		/// </summary>
		internal void PlayBodyHitSound(Microsoft.Xna.Framework.Vector3 pos)
		{
			Vector3 dist = pos - this._earPosition;
			float baseVolume = TomlinCraftEngine.Sound.SoundManager.Instance().SfxVolume();

			if (dist.Length() > 0)
			{
				float vol = baseVolume / (dist.Length() * 2.0f);

				if (vol > baseVolume)
				{
					vol = baseVolume;
				}

				this._bodyHit.Play(vol, 0.0f, 0.0f);
			}
			else
			{
				this._bodyHit.Play(baseVolume, 0.0f, 0.0f);
			}	
		}

		/// <summary>
		/// Measured from the ear position of the last Update, so a shot fired before any Update
		/// uses the default zero vector.
		/// </summary>
		internal void PlayGunFireSound(Microsoft.Xna.Framework.Vector3 pos, ProjectileType pt)
		{
			Vector3 dist = pos - this._earPosition;
			float baseVolume = TomlinCraftEngine.Sound.SoundManager.Instance().SfxVolume();

			if (dist.Length() > 0)
			{
				float vol = baseVolume / (dist.Length() * 2.0f);

				if (vol > baseVolume)
				{
					vol = baseVolume;
				}

				this._gunFire.Play(vol, 0.0f, 0.0f);
			}
			else
			{
				this._gunFire.Play(baseVolume, 0.0f, 0.0f);
			}	
		}
	}
}
