/*
 * Runs one level of the game simulation. It owns the Jitter physics world and its sweep-and-prune
 * collision system, the actors and debris, the races and their win checks, the projectile manager,
 * bloom transitions, user messages and HUD markers. A level named by a string is loaded by DoLoad,
 * either on the calling thread or on a new one. Update then sees _loaded, drops each bodied actor
 * onto the ground, adds its body to the world and activates the simulation. Each later Update
 * ticks projectiles, actors and debris, removes dead actors (spawning explosions and debris),
 * checks races for a winner and steps physics while active, with collision events routing
 * projectile hits to actors or terrain. UnloadLevel tears the level down but keeps the world and
 * projectile manager for the next one.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Jitter.LinearMath;
using Jitter.Collision.Shapes;
using Microsoft.Xna.Framework.Content;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.GamerServices;
using Jitter.Dynamics;
using Jitter.Dynamics.Constraints;
using Jitter;
using Jitter.Collision;
using System.Collections.Generic;
using System.Threading;
using MultiTerrain.Render;
using MultiTerrain.PhysicsObjects.Vehicle;
using System.Linq;
using System.IO;

namespace MultiTerrain.Log
{
    /// <summary>
    /// Constructed only through Create. One instance is reused across levels because the physics
    /// world and projectile manager built in the constructor survive UnloadLevel.
    /// </summary>
    public class SimManager
    {
        /// <summary>
        /// One Race per map side, in map order. Update checks them in this order, so when two win
        /// in the same frame the earlier one becomes the winner.
        /// </summary>
        private List<Race> _races;
        private List<Actor> _actors;
        /// <summary>
        /// Body-part actors spawned when a sentinel becomes debris. They are kept apart from
        /// _actors, so they are never targeted, saved or checked for death. They leave only through
        /// RemoveDebrisActorByName or UnloadLevel.
        /// </summary>
        private List<Actor> _debrisActors;
        /// <summary>
        /// Lookup by actor Id for IsActorAlive and ActorWithId. Add fills it and each removal path
        /// empties it, so membership is what alive means here. Explosion actors added in
        /// RemoveDeadActors skip this map.
        /// </summary>
        private Dictionary<int, Actor> _actorIds;
        /// <summary>
        /// Actors queued for removal while _actors is being iterated. RemoveDeadActors drains and
        /// clears it, since removing from _actors inside a foreach over it would throw.
        /// </summary>
        private List<Actor> _actorsToRemove;
        /// <summary>
        /// Actors with a non-empty Name, used by MatchingActorByName. Names must be unique because
        /// Add uses Dictionary.Add.
        /// </summary>
        private Dictionary<string, Actor> _namedActors;
        private ProjectileManager _projectileManager;
        private Terrain _terrain;
        private string _root;
        private string _level;
        private Game _game;
        private bool _active;
        private LogSentinel _playerControlledSentinel;
        /// <summary>
        /// Colour of the local player's side, copied from the map in setTerrainProperties.
        /// AddActors picks the first sentinel of this colour as the player-controlled one.
        /// </summary>
        private MultiTerrain.Render.Race _localPlayerRace;
        private Jitter.World _world;
        private CollisionSystemSAP _collision;
        private ActorFactory _factory;
        private MapDefinition _currentMap;
        /// <summary>
        /// Set while a string-named load is pending; Update polls _loaded to finish it.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Set by DoLoad as its final step.
        /// </summary>
        private bool _loaded;
        private string _loadingStatus;
        private List<DesiredUserMessage> _desiredMessages;
        /// <summary>
        /// The first race seen with HasWon in Update. It stays set until a load or UnloadLevel
        /// resets it to null.
        /// </summary>
        private Race _winner;
        private BloomSettings _bloomSettings = BloomSettings.PresetSettings[5];
        private Random _random;
        /// <summary>
        /// Seconds of simulated play. It grows only in active Updates and is reset to zero by
        /// DoLoad.
        /// </summary>
        private double _gameTimeSeconds;
        private CountdownClock _currentCountdownClock;
        /// <summary>
        /// HUD markers keyed by exact position, so RemoveHUDMarker needs the same Vector3 that was
        /// added.
        /// </summary>
        private Dictionary<Vector3, HUDMarker> _hudIcons;
        private ResearchTree _researchTree;
        /// <summary>
        /// The settings that a timed transition, or an override whose frames have run out, ends on.
        /// </summary>
        private BloomSettings _bloomTargetSettings = BloomSettings.PresetSettings[5]; //for transitions
        /// <summary>
        /// Snapshot of the settings when a transition started. The lerp blends from these toward
        /// _bloomTargetSettings.
        /// </summary>
        private BloomSettings _bloomTransientSettings = BloomSettings.PresetSettings[5]; //for transitions
        /// <summary>
        /// Seconds elapsed in the current transition, divided by _bloomTransitionMaxTime to get the
        /// blend factor.
        /// </summary>
        private double _bloomTransitionTime; //for transitions
        private bool _bloomInTransition; //for transitions
        private double _bloomTransitionMaxTime; //for transitions
        private BloomSettings _bloomOverrideSettings = BloomSettings.PresetSettings[5]; //for overriding indetifinetly
        /// <summary>
        /// Frames left of the override. While this is above zero, the override takes priority over
        /// any timed transition.
        /// </summary>
        private int _bloomOverrideFrameCount; //for overriding for n frames
        /// <summary>
        /// Deep copy held by the OverrideSentinelDefinition property. It is applied to the map
        /// actor named OverrideForActorWithName while the scenario is built.
        /// </summary>
        private SentinelDefinition _overrideSentinelDef;

        /// <summary>
        /// Builds the per-instance physics world once. The collision events are hooked before the
        /// World is created around the collision system. The projectile manager gets that world and
        /// loads its content immediately, so it is ready before any level.
        /// </summary>
        private SimManager(Game game, ContentManager content, string root)
	    {
            _game = game;
            _actors = new List<Actor>(100);
            _debrisActors = new List<Actor>(10);
            _actorsToRemove = new List<Actor>(100);
            _actorIds = new Dictionary<int, Actor>(100);
            _races = new List<Race>(4);
            _namedActors = new Dictionary<string, Actor>(10);
            _root = root;
            _collision = new CollisionSystemSAP();
            _collision.CollisionDetected += new CollisionDetectedHandler(CollisionDetected);
            _collision.PassedBroadphase += new PassedBroadphaseHandler(CollisionPassedBroadphase);
            _world = new Jitter.World(_collision);

            //this must be created by content etc
            _projectileManager = new ProjectileManager(game, content, _world);
            _projectileManager.LoadContent();
            _projectileManager.Initialize();

            _loading = false;
            _loaded = false;
            _winner = null;
            _desiredMessages = new List<DesiredUserMessage>(10);
            _random = new Random();
            // Small initial capacity; markers are added and removed by position while a level
            // runs.
            _hudIcons = new Dictionary<Vector3, HUDMarker>(3);
            this.ExternalPause = false;
        }

        public bool Active
        {
            get { return _active; }
            set { _active = value; }
        }

        public bool HasWinner
        {
            get { return _winner != null; }
        }

        public bool Loading
        {
            get { return _loading; }
        }

        public bool Loaded
        {
            get { return _loaded; }
        }

        public String LoadingStatus
        {
            get { return _loadingStatus; }
        }

        public Race Winner
        {
            get { return _winner; }
        }

        public ActorFactory ActorFactory
        {
            get { return _factory; }
        }

        public MapDefinition MapDefinition
        {
            get
            {
                return _currentMap;
            }
        }

        public BloomSettings BloomSettings
        {
            get { return _bloomSettings; }
            set { _bloomSettings = value;}
        }

        /// <summary>
        /// Starts a timed blend from the current settings to newBs over the given seconds, and
        /// SetBloomSettings advances it each active frame. Nothing happens when newBs is the same
        /// (by !=) as the current settings. With seconds of zero or less, the first update jumps
        /// straight to newBs.
        /// </summary>
        public void DesiredBloomSettings(BloomSettings newBs, double seconds)
        {
            if (newBs != _bloomSettings)
            {
                _bloomTargetSettings = newBs;
                _bloomInTransition = true;
                _bloomTransitionTime = 0;
                _bloomTransitionMaxTime = seconds;
                // The starting point is captured here, so the lerp blends from fixed values even
                // though _bloomSettings itself is modified each frame.
                _bloomTransientSettings = _bloomSettings;
            }
        }

        /// <summary>
        /// Shows newBs for a fixed number of active frames, then restores the settings in force
        /// when this was called. Example: with frames 3, the count drops to 2, then 1, and on the
        /// third update it reaches 0 and the original settings are set. A count of zero or less
        /// never shows newBs. Because the target is overwritten, a timed transition still in
        /// progress afterwards heads to those original settings instead of its old target.
        /// </summary>
        public void OverrideBloomSettings(BloomSettings newBs, int frames)
        {
            if (newBs != _bloomSettings)
            {
                _bloomOverrideSettings = newBs;
                _bloomOverrideFrameCount = frames;
                //set the target for when we get to the end
                _bloomTargetSettings = _bloomSettings;
            }
        }

        public IList<Actor> Actors
        {
            get { return _actors; }
        }

 
        /// <summary>
        /// Broadphase filter for the sweep-and-prune system: returning false makes the pair skip
        /// narrow-phase detection. Only a projectile paired with an actor whose Id equals the
        /// projectile's Id is rejected, in either body order. Every other pair passes, including
        /// entities that are not RigidBodies.
        /// </summary>
        private bool CollisionPassedBroadphase(IBroadphaseEntity entity1, IBroadphaseEntity entity2)
        {
            bool r = true;
            if (entity1 is RigidBody && entity2 is RigidBody)
            {
                RigidBody body1 = entity1 as RigidBody;
                RigidBody body2 = entity2 as RigidBody;
                if (body1.Tag is Projectile && body2.Tag is Actor)
                {
                    Projectile p1 = body1.Tag as Projectile;
                    Actor a2 = body2.Tag as Actor;
                    if (p1.Id == a2.Id)
                    {
                        //actor hit itself with a projectile
                        r = false;
                    }
                }
                else if (body2.Tag is Projectile && body1.Tag is Actor)
                {
                    Projectile p2 = body2.Tag as Projectile;
                    Actor a1 = body1.Tag as Actor;
                    if (p2.Id == a1.Id)
                    {
                        //actor hit itself with a projectile
                        r = false;
                    }
                }
            }
            return r;
        }

        public LogSentinel LocalPlayerSentinel
        {
            get { return _playerControlledSentinel; }
        }

        /// <summary>
        /// Dispatches a narrow-phase contact by kind, checking static bodies first. A projectile
        /// against a static body therefore goes to CollisionDetectedStatic, and only dynamic pairs
        /// reach the projectile handler. Each handler gets the static or projectile body first,
        /// with arguments swapped as needed, while point1 is passed through unchanged. Pairs of
        /// ordinary dynamic bodies get no game-side handling here.
        /// </summary>
        private void CollisionDetected(RigidBody body1, RigidBody body2, JVector point1, JVector point2, JVector normal, float penetration)
        {
            if (body1.IsStatic)
            {
                CollisionDetectedStatic(body1, body2, point1, point2, normal, penetration);
                return;
            }
            else if (body2.IsStatic)
            {
                CollisionDetectedStatic(body2, body1, point1, point2, normal, penetration);
                return;
            }
            else if (body1.IsParticle && body1.Tag is Projectile)
            {
                CollisionDetectedProjectile(body1, body2, point1, point2, normal, penetration);
                return;
            }
            else if (body2.IsParticle && body2.Tag is Projectile)
            {
                CollisionDetectedProjectile(body2, body1, point1, point2, normal, penetration);
                return;
            }

        }

        /// <summary>
        /// Handles a projectile touching another dynamic body. Projectile-projectile contacts are
        /// ignored and an actor body counts as a hit. Bodies tagged with anything else are ignored.
        /// </summary>
        private void CollisionDetectedProjectile(RigidBody projectileBody, RigidBody body2, JVector point1, JVector point2, JVector normal, float penetration)
        {
            if (body2.Tag is Projectile)
            {
                //do nothing for now
                return;
            }

            if (body2.Tag is Actor)
            {
                ActorBeHitByProjectile(projectileBody, body2, point1);
                return;
            }
        }

        /// <summary>
        /// The actor applies the hit first, then the projectile is told where it struck, using the
        /// contact point converted to an XNA vector. Both tags are cast directly, so callers must
        /// have checked their types.
        /// </summary>
        private void ActorBeHitByProjectile(RigidBody projectileBody, RigidBody body2, JVector point1)
        {
            Actor actor = (Actor)body2.Tag;
            Projectile projectile = (Projectile)projectileBody.Tag;
            actor.BeHitBy(projectile);
            projectile.Hit(Conversion.ToXNAVector(point1));
        }

        /// <summary>
        /// Handles contacts with a static body, where only projectile particles matter. Terrain
        /// makes the projectile hit at the contact point without involving any actor. A static body
        /// tagged as an Actor takes the hit just like a dynamic one. Non-projectile bodies against
        /// static ones produce no game-side effect here.
        /// </summary>
        private void CollisionDetectedStatic(RigidBody staticBody, RigidBody body2, JVector point1, JVector point2, JVector normal, float penetration)
        {
            if (body2.IsParticle && body2.Tag is Projectile)
            {
                Projectile p = (Projectile)body2.Tag;
                //then me being a projectile we need to bang it against the terrain.
                if (staticBody.Shape is TerrainShape)
                {
                    //notify the projectile that something happened
                    p.Hit(Conversion.ToXNAVector(point1));
                    return;
                }
                else if (staticBody.Tag is Actor)
                {
                    ActorBeHitByProjectile(body2, staticBody, point1);
                    return;
                }
            }
        }
        /// <summary>
        /// Clears everything level-specific so another level can load into the same instance.
        /// Actors are told they are about to be removed before being unloaded, while debris is
        /// unloaded without notification. The terrain body is taken out of the world before the
        /// terrain is disposed, and the flags return to not active, not loading and not loaded. The
        /// physics world, the projectile manager (after its own UnloadLevel), _currentMap and
        /// _level are kept.
        /// </summary>
        public void UnloadLevel()
        {
            this._winner = null;
            //remove all the actors form the simulation
            //test forvehicles that are about to blow up which would create additional actors
            //backup the current actors
            _namedActors.Clear();
            _playerControlledSentinel = null;
            foreach (Actor a in _actors)
            {
                a.NotifyAllObservers(Actor.Events.AboutToBeRemoved, null);
                a.Unload();
            }
            foreach (Actor a in _debrisActors)
            {
                a.Unload();
            }
            _debrisActors.Clear();
            _actors.Clear();
            _actorIds.Clear();
            // Null when no level has been loaded since construction or since the last unload.
            if (_terrain != null)
            {
                _world.RemoveBody(_terrain.Body);
                _terrain.Dispose();
            }
            _terrain = null;

            _active = false;
            _factory = null;
            _desiredMessages.Clear();
            _races.Clear();
            _loaded = false;
            _loading = false;

            _projectileManager.UnloadLevel();
            _currentCountdownClock = null;

            _hudIcons.Clear();

        }

        /// <summary>
        /// Load a level to the simulation.
        /// </summary>
        /// <param name="mapDefinition"></param>
        /// <param name="heightMapPath"></param>
        public void LoadLevel(MapDefinition mapDefinition, string heightMapPath)
        {
      
            // Loads synchronously from an in-memory map definition and a height map file. The
            // terrain object is built for the fixed level resource "tutorial/level1" and then
            // filled from heightMapPath using the map's normalisation and scales. Terrain
            // properties must be set before races and actors are built, because that step sets
            // _localPlayerRace, which AddActors uses to pick the player sentinel.
            createTerrain("tutorial/level1"); //this is a default
            _terrain.LoadContent(mapDefinition.Normalisation, mapDefinition.ScaleX, mapDefinition.ScaleZ, heightMapPath, ref _loadingStatus);
            setTerrainProperties(mapDefinition);

            _currentMap = mapDefinition;

            // create the races/actor here from the map definition.
            createCurrentMapRacesAndActors();
            // Neither _loading nor _loaded is changed, so Update will not run postLoadFixupActors
            // or activate the simulation for this path; the caller decides when to set Active.
            this._active = false;
    
        }

        /// <summary>
        /// Loads the named level synchronously on the calling thread. Because _loading is set, the
        /// next Update sees _loaded, fixes actors onto the ground and activates the simulation.
        /// </summary>
        public void LoadLevel(string level)
        {
            _level = level;
            _loading = true;
            DoLoad();
        }

        /// <summary>
        /// Builds the scenario from _currentMap in a fixed order. First global variables are
        /// registered with their starting values, then one Race per side with its win condition and
        /// conditional actions, then the factory scale factors, then every actor definition. It
        /// expects _currentMap and _factory to be set, which both load paths do beforehand.
        /// </summary>
        private void createCurrentMapRacesAndActors()
        {
            _winner = null;

            //initialise the global variable tracking first
            if (_currentMap.TrueGlobalVariables != null)
            {
                _currentMap.TrueGlobalVariables.ForEach(
                    delegate(string s)
                    {
                        StorageManager.Instance().checkAndAddGlobalVariableToPool(s, true);
                    }
                );
            }
            if (_currentMap.FalseGlobalVariables != null)
            {
                _currentMap.FalseGlobalVariables.ForEach(
                    delegate(string s)
                    {
                        StorageManager.Instance().checkAndAddGlobalVariableToPool(s, false);
                    }
                );
            }
            _currentMap.Sides.ForEach(
                delegate(Side side)
                {
                    // create races
                    Race r = new Race(side.Colour, this);
                    r.PlayerType = side.Player;
                    r.addWinCondition(side.WinCondition);
                    if (side.Actions != null)
                    {
                        side.Actions.ForEach(
                            delegate(MultiTerrain.Render.Action a)
                            {
                                r.addActionWithCondition(a);
                            });
                    }
                    r.StoreSideDefinition(side);
                    _races.Add(r);
                }
                
                );
            _factory.SetScalefactors(_currentMap.ScaleX, _currentMap.ScaleZ);
            //put on a name so we can diff between loading and main game
            int counter = 0;
            List<Actor> newActor = null;
            foreach (ActorDefinition ad in _currentMap.Actors)
            {
                // The counter is pre-incremented, so the status reads 1/N for the first actor and
                // N/N for the last.
                _loadingStatus = String.Format("...creating scenario...{0}/{1}", 
                   ++counter, _currentMap.Actors.Count);
                //normalise the positions by the actual scaling
                ad.Position.X *= _currentMap.ScaleX;
                ad.Position.Y *= _currentMap.ScaleZ;
                // A named actor matching the override gets its own deep copy of the override
                // definition, so later changes do not leak into the stored override. The
                // empty-name check stops a null override name from matching unnamed actors.
                if (ad.Name == OverrideForActorWithName && !string.IsNullOrEmpty(ad.Name))
                {
                    ad.Sentinel = OverrideSentinelDefinition.DeepCopy();
                }
                // The factory may return several actors for one definition, so they are added as a
                // list.
                newActor = _factory.CreateActor(ad);
                AddActors(newActor);
            }

        }

        /// <summary>
        /// Registers each new actor through Add. The first LogSentinel whose colour matches
        /// _localPlayerRace becomes the player-controlled sentinel, and later matches are ignored
        /// while one is set.
        /// </summary>
        private void AddActors(List<Actor> actors)
        {
            foreach (Actor a in actors)
            {
                if (a is LogSentinel)
                {
                    LogSentinel logSentinel = a as LogSentinel;
                    if (_playerControlledSentinel == null && logSentinel.RaceColor == _localPlayerRace)
                    {
                        _playerControlledSentinel = logSentinel;

                    }
                }
                this.Add(a);
            }
        }

        /// <summary>
        /// Applies the map's lighting, friction and water settings to the terrain, records the
        /// local player's colour and adds the terrain body to the physics world. The SimpleModel
        /// ambient values are set on the type itself, so they reach every model. The contact
        /// settings are set on the world, so they apply to every contact.
        /// </summary>
        private void setTerrainProperties(MapDefinition mp)
        {
            _terrain.SunDirection = mp.SunDirection;
            _terrain.Ambient = mp.TerrainAmbientFactor;
            _localPlayerRace = mp.LocalPlayerRace;
            SimpleModel.DefaultAmbientColor = new Color(0,0,0,0).ToVector4();
            SimpleModel.DefaultAmbientFactor = mp.TerrainAmbientFactor;
            _terrain.Body.Material.StaticFriction = mp.StaticFriction;
            _terrain.Body.Material.KineticFriction = mp.KineticFriction;
            _terrain.HasWaterLayer = mp.hasWaterLayer;
            _world.AddBody(_terrain.Body);
            _world.ContactSettings.MaximumBias = 1f;
            _world.ContactSettings.BiasFactor = 0.1f;

        }

        /// <summary>
        /// Creates the terrain for the given level resource and links it and the projectile manager
        /// to each other. It also makes a new ActorFactory bound to this terrain and the shared
        /// world, so each load gets a fresh factory.
        /// </summary>
        private void createTerrain(string level)
        {

            _terrain = new Terrain(_game, _game.GraphicsDevice, _root, level);
            _terrain.ProjectileManager = this._projectileManager;
            this._projectileManager.Terrain = this._terrain;
            
            _factory = new ActorFactory(_terrain, _world, _game.Content);
        }

        /// <summary>
        /// Writes the current scene as an XML MapDefinition, creating or overwriting fileName.
        /// </summary>
        public void CreateMapDefXMLFileFromActors(string fileName)
        {
            MapDefinition md = CreateMapDefXMLFromActors();

            using (System.IO.FileStream fs = System.IO.File.Create(fileName))
            {
                if (fs != null)
                {
                    System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(MapDefinition));
                    xs.Serialize(fs, md);
                    fs.Close();
                }
            }
        }

        /// <summary>
        /// Called once per frame. While loading, it does nothing until the loader has set _loaded,
        /// then fixes up actors and activates. Otherwise it ticks the level, with _active and the
        /// Guide overlay deciding whether this frame simulates. Projectiles, actors, debris,
        /// dead-actor removal and race checks run even when paused, receiving the flag. Bloom, game
        /// time, the physics step and the countdown clock advance only when active. ExternalPause
        /// is not read here.
        /// </summary>
        public void Update(GameTime gameTime, Vector3 currentEarPosition)
        {


            bool UpdateActive = _active;
            if (_loading)
            {
                if (_loaded)
                {
                    // Cleared before the fixups, so this branch runs once per load.
                    _loading = false;
                    //do a second pass if there are actors that rely on others forexample etherreal speakers.
                    postLoadFixupActors();

                    _active = true;
                }
            }
            else
            {
                if (Guide.IsVisible)
                {
                    UpdateActive = false;
                }
                if (UpdateActive)
                {
                    //we dont have to do this all the time - only if we are transitioning between settings.
                    if (_bloomInTransition || _bloomOverrideFrameCount > 0)
                    {
                        SetBloomSettings(gameTime);
                    }

                   
                }

                //let the projectilemanager clean up even when paused
                _projectileManager.Update(0.01f, UpdateActive, gameTime, currentEarPosition);
                // An actor returning false is queued rather than removed at once, since changing
                // _actors inside this foreach would throw.
                foreach (Actor actor in _actors)
                {
                    bool keepActor = actor.Update(gameTime, UpdateActive);
                    if (!keepActor)
                    {
                        _actorsToRemove.Add(actor);
                    }
                }
                //debris also ticks when paused as it's their job to remove themselves.
                foreach (Actor debris in _debrisActors)
                {
                    debris.Update(gameTime, UpdateActive);
                }

                // Removal happens after all updates, so dead actors still took part in this frame.
                // Explosion actors created here join _actors and get their first update next
                // frame.
                RemoveDeadActors();

                //do win/lose update as frequently as update game.
                foreach (Race r in _races)
                {
                    r.checkForWin();
                    // Only the first race to win sets _winner. When several win in one frame, the
                    // earliest in _races is kept, and a winner is never replaced.
                    if (r.HasWon && _winner == null)
                    {
                        //first race to win - set for all.
                        _winner = r;
                    }
                    //do the block made update here rather than every frame
                    r.checkActions();
                }
                if (UpdateActive)
                {
                    //update the actors
                    _gameTimeSeconds += gameTime.ElapsedGameTime.TotalSeconds;
                    // Physics advances a fixed 0.01 seconds per active frame, independent of
                    // elapsed time, while _gameTimeSeconds adds real elapsed time. At 60 frames
                    // per second the world moves 0.6 simulated seconds per real second. The second
                    // argument asks Jitter for multithreaded stepping.
                    _world.Step(0.01f, true);

                    if (_currentCountdownClock != null)
                    {
                        _currentCountdownClock.Update(gameTime, true);
                    }
                }
            }
        }

        /// <summary>
        /// Runs in two passes. First every actor with a body is dropped onto the ground and added
        /// to the physics world. Then each actor gets PostCompleteLoadFixup, so the second pass can
        /// rely on all actors being placed and in the world.
        /// </summary>
        private void postLoadFixupActors()
        {
            foreach (Actor actor in _actors)
            {
                postLoadfixupActor(actor);
            }
            foreach (Actor actor in _actors)
            {
                actor.PostCompleteLoadFixup();
            }
        }

        /// <summary>
        /// Advances bloom by one active frame. A frame override takes priority, and the timed
        /// transition waits meanwhile. Otherwise the blend factor is the elapsed time over the
        /// total transition time. Example: a 2 second transition after 0.5 seconds gives 0.25, so a
        /// BaseIntensity blending from 1 to 3 becomes 1.5. At 1 or more, the target is assigned and
        /// the transition ends.
        /// </summary>
        private void SetBloomSettings(GameTime gameTime)
        {
            if (_bloomOverrideFrameCount > 0)
            {
                _bloomOverrideFrameCount--;
                this.BloomSettings = _bloomOverrideSettings;
                if (_bloomOverrideFrameCount == 0)
                {
                    //set back again to the target
                    this.BloomSettings = _bloomTargetSettings;
                }
            }
            else // transition is a time based transition
            {
                _bloomTransitionTime += gameTime.ElapsedGameTime.TotalSeconds;

                float blend = 1.0f;
                if (_bloomTransitionMaxTime > 0)
                {
                    blend = (float)(_bloomTransitionTime / _bloomTransitionMaxTime);
                }
                if (blend >= 1.0f)
                {
                    _bloomInTransition = false;
                    this.BloomSettings = _bloomTargetSettings;
                }
                else
                {
                    // Only these six values are blended, and they are written into the current
                    // settings object rather than into a new one.
                    _bloomSettings.BaseIntensity = MathHelper.Lerp(_bloomTransientSettings.BaseIntensity, _bloomTargetSettings.BaseIntensity, blend);
                    _bloomSettings.BaseSaturation = MathHelper.Lerp(_bloomTransientSettings.BaseSaturation, _bloomTargetSettings.BaseSaturation, blend);
                    _bloomSettings.BloomIntensity = MathHelper.Lerp(_bloomTransientSettings.BloomIntensity, _bloomTargetSettings.BloomIntensity, blend);
                    _bloomSettings.BloomSaturation = MathHelper.Lerp(_bloomTransientSettings.BloomSaturation, _bloomTargetSettings.BloomSaturation, blend);
                    _bloomSettings.BloomThreshold = MathHelper.Lerp(_bloomTransientSettings.BloomThreshold, _bloomTargetSettings.BloomThreshold, blend);
                    _bloomSettings.BlurAmount = MathHelper.Lerp(_bloomTransientSettings.BlurAmount, _bloomTargetSettings.BlurAmount, blend);
                }
            }
        }

        /// <summary>
        /// Drains _actorsToRemove. Each actor is taken out of the name and Id maps and notified. It
        /// may then spawn explosion actors and debris effects, is unloaded, and finally leaves
        /// _actors. Explosion actors are added straight to _actors, so they have no entry in the Id
        /// or name maps.
        /// </summary>
        private void RemoveDeadActors()
        {
            //remove all dead actors - swap to debris if this is required
            foreach (Actor actor in _actorsToRemove)
            {
                if (!string.IsNullOrEmpty(actor.Name))
                {
                    _namedActors.Remove(actor.Name);
                }
                actor.NotifyAllObservers(Actor.Events.AboutToBeRemoved, null);
                _actorIds.Remove(actor.Id);
                if (actor.WantsExplosion())
                {
                    //add an explosion at the actors position
                    List<Actor> explosionActors = _factory.CreateExplosionActors(actor.Body);
                    foreach (Actor explosionActor in explosionActors)
                    {
                        explosionActor.SimManager = this;
                        explosionActor.FixupSimManager();
                        _actors.Add(explosionActor);
                    }
                }
                
                //does the actor want to turn into debris?
                if (actor.WantsDebris())
                {
                    actor.Renderable.AddOverrideColour(Color.DimGray);
                    JVector impulse = new JVector(0,0,0);
                    // The upward impulse is proportional to mass, so every body gets the same
                    // upward velocity change of 10 regardless of its weight.
                    impulse.Y = actor.Body.Mass*10;
                    // One random offset, with each coordinate in [-1, 1), is shared by all body
                    // parts of this actor as the point where their impulse is applied.
                    JVector position = new JVector((float)_random.NextDouble() * 2 - 1, (float)_random.NextDouble() * 2 - 1, (float)_random.NextDouble() * 2 - 1);
                    actor.Body.ApplyImpulse(impulse);

                    
                    //punish lift or hover tanks - set lift to false - so they die.
                    DefaultHoverTank dh = actor.Body as DefaultHoverTank;
                    DefaultTank d = actor.Body as DefaultTank;
                    if (dh != null)
                    {
                        dh.LiftUnitsInoperable = true;
                    }
                    if (d != null)
                    {
                        d.LockMotionUnits();
                    }
                    actor.GenerateSmoke = true;
                    LogSentinel ls = actor as LogSentinel;
                    if (ls != null)
                    {
                        List<Actor> bodyActors = _factory.CreateBodyPartActors(ls);
                        foreach (Actor ba in bodyActors)
                        {
                            ba.SimManager = this;
                            ba.FixupSimManager();

                            // Each part is flung up and away from the actor's centre: the X and Z
                            // offsets are clamped to [-1, 1] and the result is scaled by five
                            // times the part's mass. Example: a part 0.5 to the right and 3 ahead
                            // with mass 2 gets (0.5, 2, 1) * 10 = (5, 20, 10).
                            impulse.Y = 2.0f;
                            impulse.X = MathHelper.Clamp(ba.Body.Position.X - actor.Body.Position.X, -1.0f, 1.0f);
                            impulse.Z = MathHelper.Clamp(ba.Body.Position.Z - actor.Body.Position.Z, -1.0f, 1.0f);
                            impulse *= ba.Body.Mass * 5.0f;
                            ba.Body.ApplyImpulse(impulse, position);
                           
                            ba.Renderable.AddOverrideColour(Color.DimGray);
                            // Parts go to _debrisActors, not _actors, so they never reach the Id
                            // or name maps and stay until removed by name or by UnloadLevel.
                            _debrisActors.Add(ba);
                        }
                    }
                    actor.Unload();
                }
                else
                {
                    actor.Unload();
                }
                // Removal from _actors comes last, after explosions and debris have been spawned
                // from the actor's body.
                _actors.Remove(actor);
            }
            _actorsToRemove.Clear();
        }

        /// <summary>
        /// Queues every actor reporting isDead and removes them at once, with the same explosion
        /// and debris handling as Update. It enumerates _actors and then changes it, so it must not
        /// run inside another enumeration of _actors.
        /// </summary>
        public void checkAndRemoveDeadActors()
        {
            foreach (Actor actor in _actors)
            {
                if (actor.isDead())
                {
                    _actorsToRemove.Add(actor);
                }
            }
            RemoveDeadActors();
        }

        /// <summary>
        /// Registers an actor in the name map (when named), the actor list and the Id map, then
        /// binds it to this manager. Dictionary.Add throws ArgumentException on a duplicate. A
        /// repeated name throws before anything is registered; a repeated Id throws after the name
        /// and list entries were added.
        /// </summary>
        internal void Add(Actor actor)
        {
            if (!string.IsNullOrEmpty(actor.Name))
            {
                _namedActors.Add(actor.Name, actor);
            }
            _actors.Add(actor);
            _actorIds.Add(actor.Id, actor);
            actor.SimManager = this;
            actor.FixupSimManager();
        }

        public ProjectileManager ProjectileManager
        {
            get { return _projectileManager; }
        }

        public Terrain Terrain
        {
            get { return _terrain; }
        }

        public Jitter.World World
        {
            get { return _world; }
        }


        /// <summary>
        /// The only way to construct one. The Game's own ContentManager is passed on to the
        /// projectile manager.
        /// </summary>
        public static SimManager Create(Game game, String root)
        {
            return new SimManager(game, game.Content, root);
        }

        /// <summary>
        /// Input reaches the player sentinel only while the simulation is active, not externally
        /// paused, and a player sentinel exists; amount is passed straight through.
        /// </summary>
        public void ProcessInput(float amount, TomlinCraftEngine.Common.InputState inputState)
        {
            bool UpdateActive = _active && !this.ExternalPause;
            //only process input is the actor takes such input.
            if (UpdateActive && _playerControlledSentinel != null)
            {
               _playerControlledSentinel.ProcessInput(amount, inputState);
            }

   
        }

        /// <summary>
        /// Returns the player sentinel's TopPosition, or the origin when no sentinel is controlled.
        /// </summary>
        public Vector3 LocalPlayerPosition()
        {
            if (_playerControlledSentinel != null)
            {
                return _playerControlledSentinel.TopPosition;
            }
            return Vector3.Zero;
        }

        public float LocalPlayerUpDownRotation()
        {
            if (_playerControlledSentinel != null)
            {
                return _playerControlledSentinel.UpDownRotation();
            }
            return 0.0f;
        }

        /// <summary>
        /// Yaw is the body's rotation plus the torso's own rotation, or 0 without a player
        /// sentinel.
        /// </summary>
        public float LocalPlayerLeftRightRotation()
        {
            if (_playerControlledSentinel != null)
            {
                return _playerControlledSentinel.LeftRightRotation + _playerControlledSentinel.TorsoLeftRightRotation;
            }
            return 0.0f;
        }

        /// <summary>
        /// Write-only, and it needs a player sentinel to be set.
        /// </summary>
        public bool HideLocalPlayer
        {
            set
            {
                 _playerControlledSentinel.Visible = !value;
            }
        }
        /// <summary>
        /// Fills the caller's list, cleared first, with actors of another colour that are alive,
        /// targettable by AI and not invulnerable. The Sentinel filter keeps only LogSentinels,
        /// while All and any other filter value keep every match. Reusing the passed list avoids
        /// allocating on each query.
        /// </summary>
        public void EnemyActors(ref List<Actor> actors, Actor oa, TargetSelectionType filter)
        {
            //return a list of enemy actors.
            actors.Clear();
            foreach (Actor actor2 in _actors)
            {
                //test for invulneable here as no further tests after this need it.
                if (oa.RaceColor != actor2.RaceColor && !actor2.isDead() && actor2.IsAITargettable() && !actor2.Invulnerable)
                {
                    switch (filter)
                    {
                        case TargetSelectionType.Sentinel:
                            if (actor2 is LogSentinel)
                            {
                                actors.Add(actor2);
                            }
                            break;
                        case TargetSelectionType.All:
                        default:
                            actors.Add(actor2);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Spawns an actor of the given type at the 3D position's X and Z, with left-right rotation
        /// lr and 10 HP. It goes through AddActors, so a sentinel of the local player's colour can
        /// become the player sentinel if none is set.
        /// </summary>
        public void CreateActor(ActorType actorType, Vector3 pos3d, float lr)
        {
            //this might need to be done in an action queue so it happens during update()

            AddActors(_factory.CreateActor(new ActorDefinition()
            {
                LeftRightRotation = lr,
                Position = new Vector2(pos3d.X, pos3d.Z),
                Type = actorType,
                HP = 10
            }));

        }

        //assume that this actor definition has been identified as a Sentential - so create it so....
        public void CreateActor(ActorDefinition ad)
        {
            //this might need to be done in an action queue so it happens during update()
            AddActors(_factory.CreateActor(ad));

        }

        /// <summary>
        /// Snapshots the running scene as a MapDefinition. Map-wide settings come from _currentMap,
        /// so a map must be loaded. Each race writes its side, and only Persistable actors in
        /// _actors write their definitions, converting positions back by the map scales; debris is
        /// never included. The global-variable lists are shared by reference with _currentMap, not
        /// copied.
        /// </summary>
        public MapDefinition CreateMapDefXMLFromActors()
        {
            MapDefinition md = new MapDefinition()
            {
                Sides = new List<Side>(_races.Count),
                Actors = new List<ActorDefinition>(_actors.Count + 4)
            };
            md.FalseGlobalVariables = _currentMap.FalseGlobalVariables;
            md.TrueGlobalVariables = _currentMap.TrueGlobalVariables;
            md.hasWaterLayer = _currentMap.hasWaterLayer;
            md.KineticFriction = _currentMap.KineticFriction;
            md.LocalPlayerRace = _currentMap.LocalPlayerRace;
            md.Normalisation = _currentMap.Normalisation;
            md.ScaleX = _currentMap.ScaleX;
            md.ScaleZ = _currentMap.ScaleZ;
            md.StaticFriction = _currentMap.StaticFriction;
            md.SunDirection = _currentMap.SunDirection;
            md.TerrainAmbientFactor = _currentMap.TerrainAmbientFactor;
            //add races
            foreach (Race race in _races)
            {
                md.Sides.Add(race.CreateSideDefinition());
            }
            //add actors
            foreach (Actor a in _actors)
            {
                if (a.Persistable)
                {
                    ActorDefinition newActor = a.CreateActorDefinition(_currentMap.ScaleX, _currentMap.ScaleZ);
                    md.Actors.Add(newActor);
                }
            }
            return md;
        }

        /// <summary>
        /// Starts DoLoad on a new thread and returns at once. _loading is set before the thread
        /// starts, so Update waits for _loaded. The override definition is deep-copied here and
        /// again by the property setter.
        /// </summary>
        public void AsyncLoadLevel(string p, string overrideForActorWithName, SentinelDefinition overrideSentinelDefinition)
        {
            _level = p;
            _loading = true;
            this.OverrideForActorWithName = overrideForActorWithName;
            this.OverrideSentinelDefinition = overrideSentinelDefinition != null ? overrideSentinelDefinition.DeepCopy() : null;

            //start thread
            Thread t = new System.Threading.Thread(DoLoad);
            t.Start();
        }

        /// <summary>
        /// Loads the level named by _level. The terrain is created first because the map definition
        /// file's path comes from the terrain's content root and level resources. The map is then
        /// deserialized and the terrain filled with its normalisation and scales (no height map
        /// path). Terrain properties are then applied and the races and actors built. _loaded is
        /// set last, so Update acts only once everything exists; File.OpenRead throws if the file
        /// is missing, leaving _loaded false.
        /// </summary>
        private void DoLoad()
        {
            _loaded = false;

            _winner = null;
            _loadingStatus = "Creating terrain...";
            createTerrain(_level);
            _currentMap = null;
            // Game time restarts with each load.
            _gameTimeSeconds = 0.0;
            using (System.IO.FileStream fs = System.IO.File.OpenRead(System.IO.Path.Combine(_terrain.Content.RootDirectory, _terrain.getLevelResource("mapdef.xml"))))
            {
                if (fs != null)
                {
                    System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(MapDefinition));
                    _currentMap = (MapDefinition)xs.Deserialize(fs);
                    fs.Close();
                }
            }
            _loadingStatus = "...loading terrain...";
            _terrain.LoadContent(_currentMap.Normalisation, _currentMap.ScaleX, _currentMap.ScaleZ, null, ref _loadingStatus);
            setTerrainProperties(_currentMap);

            _loadingStatus = "...creating scenario...";
            createCurrentMapRacesAndActors();
            
            _loaded = true;
        }

        /// <summary>
        /// Turns physics debug drawing on or off for every actor and debris body. Their SimpleModel
        /// renderers switch to one shared wireframe rasterizer state, or have it cleared. Actors
        /// without a body are untouched.
        /// </summary>
        public void ShowDebugRigidBodies(bool p, IDebugDrawer dd)
        {
            RasterizerState rasterState = new RasterizerState();
            rasterState.FillMode = FillMode.WireFrame;

            foreach(Actor actor in _actors)
            {
                if (actor.HasBody)
                {
                    actor.Body.EnableDebugDraw = p;

                    if (p)
                    {
                        SimpleModel sm = actor.Renderable as SimpleModel;
                        if (sm != null)
                        {
                            sm.SetRasterizerState(rasterState);
                        }
                    }
                    else
                    {
                        SimpleModel sm = actor.Renderable as SimpleModel;
                        if (sm != null)
                        {
                            sm.ClearRasterizerState();
                        }
                    }
                }

            }

            foreach (Actor actor in _debrisActors)
            {
                if (actor.HasBody)
                {
                    actor.Body.EnableDebugDraw = p;

                    if (p)
                    {
                        SimpleModel sm = actor.Renderable as SimpleModel;
                        if (sm != null)
                        {
                            sm.SetRasterizerState(rasterState);
                        }
                    }
                    else
                    {
                        SimpleModel sm = actor.Renderable as SimpleModel;
                        if (sm != null)
                        {
                            sm.ClearRasterizerState();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Draws the bodies of all actors and debris that have one, then every constraint in the
        /// physics world, through the given drawer.
        /// </summary>
        public void DebugDraw(GameTime gameTime, IDebugDrawer globalMultiTerrainEditorDebugDrawer)
        {
            foreach (Actor actor in _actors)
            {
                if (actor.HasBody)
                {
                    actor.Body.DebugDraw(globalMultiTerrainEditorDebugDrawer);
                }
            }
            foreach (Actor actor in _debrisActors)
            {
                if (actor.HasBody)
                {
                    actor.Body.DebugDraw(globalMultiTerrainEditorDebugDrawer);
                }
            }
            //draw all the constraints
            foreach(Jitter.Dynamics.Constraints.Constraint c in _world.Constraints)
            {
                c.DebugDraw(globalMultiTerrainEditorDebugDrawer);
            }

        }

        /// <summary>
        /// Returns the actor registered under that name, or null; a null name throws from
        /// ContainsKey.
        /// </summary>
        public Actor MatchingActorByName(string p)
        {
            if (_namedActors.ContainsKey(p))
            {
                return _namedActors[p];
            }
            return null;
        }

        internal void addUserMessage(DesiredUserMessage message)
        {
            _desiredMessages.Add(message);
        }

        public bool hasUserMessage()
        {
            return _desiredMessages.Count > 0;
        }

        /// <summary>
        /// Messages come out in the order they were added. First() throws InvalidOperationException
        /// on an empty list, so check hasUserMessage first.
        /// </summary>
        public DesiredUserMessage popDesiredUserMessage()
        {
            DesiredUserMessage message = _desiredMessages.First();
            _desiredMessages.RemoveAt(0);
            return message;
        }

        /// <summary>
        /// Replaces any current clock. The clock ticks only in active Updates and is cleared by
        /// UnloadLevel.
        /// </summary>
        internal void AddVisibleCountDownClock(string label, int seconds)
        {
            _currentCountdownClock = new CountdownClock(label, seconds);
        }

        internal CountdownClock CountdownClock()
        {
            return _currentCountdownClock;
        }

        public bool HasCountdownClock()
        {
            return _currentCountdownClock != null;
        }

        /// <summary>
        /// Linear search returning the first race of that colour, or null.
        /// </summary>
        internal Race Race(MultiTerrain.Render.Race _colour)
        {
            foreach (Race r in _races)
            {
                if (r.Colour == _colour)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Counts actors in _actors with the given colour without checking isDead; debris is not
        /// counted.
        /// </summary>
        internal int ActorsWithColourCount(MultiTerrain.Render.Race _colour)
        {
            int rc = 0;
            _actors.ForEach(
                delegate(Actor a)
                {
                    if (a.RaceColor == _colour)
                    {
                        rc++;
                    }
                });
            return rc;
        }

        public List<Race> Races
        {
            get { return _races; }
        }

        public Race LocalPlayerRace()
        {
            return Race(_localPlayerRace);
        }

        /// <summary>
        /// True while the Id is registered. The entry goes when the actor is removed, and explosion
        /// actors are never registered.
        /// </summary>
        public bool IsActorAlive(int id)
        {
            return _actorIds.ContainsKey(id);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unknown Id, so check IsActorAlive first.
        /// </summary>
        public Actor ActorWithId(int id)
        {
            return _actorIds[id];
        }

        /// <summary>
        /// Removes one actor immediately, with the same bookkeeping as RemoveDeadActors but without
        /// explosions or debris. It changes _actors, so it must not be called while _actors is
        /// being iterated.
        /// </summary>
        public void CompleteRemovalSpecificActor(Actor a)
        {
            if (!string.IsNullOrEmpty(a.Name))
            {
                _namedActors.Remove(a.Name);
            }
            a.NotifyAllObservers(Actor.Events.AboutToBeRemoved, null);
            _actorIds.Remove(a.Id);
            a.Unload();
            _actors.Remove(a);
        }

        /// <summary>
        /// Only advances in active frames.
        /// </summary>
        internal double GameTimeSeconds()
        {
            return _gameTimeSeconds;
        }

        public bool HasOverrideBloomSettings()
        {
            return _bloomOverrideFrameCount > 0;
        }

        /// <summary>
        /// Dictionary.Add throws if a marker already sits at exactly this position.
        /// </summary>
        internal void AddHUDMarker(Vector3 pos, IngameHUDIconType ingameHUDIconType)
        {
            _hudIcons.Add(pos, new HUDMarker(pos, ingameHUDIconType));
        }

        internal void RemoveHUDMarker(Vector3 pos)
        {
            _hudIcons.Remove(pos);
        }

        internal IEnumerable<HUDMarker> AdditionalHUDMarkers()
        {
            return _hudIcons.Values;
        }

        /// <summary>
        /// Records the level name and each race's save data. For the race owning the local
        /// sentinel, it also stores that sentinel's definition, built with scales of 1 so positions
        /// are not rescaled, along with its name. It expects a local player sentinel to exist.
        /// </summary>
        public void populateSaveGame(ref SaveGameData sgd)
        {
            sgd.MapSettings = this._level;
            foreach (Race r in _races)
            {
                RaceSaveGameData rsgd = r.populateRaceSaveGameData();
                if (LocalPlayerSentinel.Race == r)
                {
                    sgd.CurrentSentinel = LocalPlayerSentinel.CreateActorDefinition(1.0f, 1.0f).Sentinel;
                    sgd.CurrentSentinelName = LocalPlayerSentinel.Name;
                }
                sgd.Race.Add(rsgd);
            }
        }

        public string OverrideForActorWithName { get; set; }
        /// <summary>
        /// The setter stores a deep copy of the given definition; the getter returns that stored
        /// object itself.
        /// </summary>
        public SentinelDefinition OverrideSentinelDefinition
        {
            get
            {
                return _overrideSentinelDef;
            }
            set
            {
                _overrideSentinelDef = value != null ? value.DeepCopy() : null;
            }
        }

        /// <summary>
        /// Stores the given tree object itself, so later setItemToResearched calls change it.
        /// </summary>
        public void OverrideResearchTreeSettings(ref ResearchTree rt)
        {
            _researchTree = rt;
        }

        /// <summary>
        /// Does nothing when no research tree was supplied.
        /// </summary>
        public void setItemToResearched(ResearchTree.ResearchItem.ResearchType rt, int subType)
        {
            if (_researchTree != null)
            {
                ResearchTree.ResearchItem ri = _researchTree.TreeForResearchType(rt);
                ri.setMatchingItemToResearched(subType);
            }
        }

        /// <summary>
        /// Uses the same filters as EnemyActors but keeps actors of the asking actor's colour. This
        /// includes the asking actor itself when it passes them.
        /// </summary>
        internal void FriendlyActors(ref List<Actor> actors, Actor oa, TargetSelectionType filter)
        {
            //return a list of friendly actors.
            actors.Clear();
            foreach (Actor actor2 in _actors)
            {
                //test for invulneable here as no further tests after this need it.
                if (oa.RaceColor == actor2.RaceColor && !actor2.isDead() && actor2.IsAITargettable() && !actor2.Invulnerable)
                {
                    switch (filter)
                    {
                        case TargetSelectionType.Sentinel:
                            if (actor2 is LogSentinel)
                            {
                                actors.Add(actor2);
                            }
                            break;
                        case TargetSelectionType.All:
                        default:
                            actors.Add(actor2);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Collects matches first and removes them afterwards, because removing from _debrisActors
        /// inside its own foreach would throw. All debris with that name is unloaded and dropped.
        /// </summary>
        internal void RemoveDebrisActorByName(string s)
        {
            List<Actor> removeActor = new List<Actor>(4);
            foreach (Actor a in _debrisActors)
            {
                if (a.Name == s)
                {
                    removeActor.Add(a);
                }
            }
            foreach (Actor a in removeActor)
            {
                a.Unload();
                _debrisActors.Remove(a);
            }
        }

        /// <summary>
        /// Read only by ProcessInput; Update does not check it.
        /// </summary>
        public bool ExternalPause { get; set; }


        /// <summary>
        /// Clears WantsToFire on both arms of every sentinel in _actors, skipping missing arms;
        /// nothing else is changed.
        /// </summary>
        public void TurnOffGunsAndAI()
        {

            foreach(Actor a in _actors)
            {
                LogSentinel ls = a as LogSentinel;
                if (ls != null)
                {
                    if (ls.LeftArm != null)
                    {
                        ls.LeftArm.WantsToFire = false;
                    }
                    if (ls.RightArm != null)
                    {
                        ls.RightArm.WantsToFire = false;
                    }
                }
            }
        }

        /// <summary>
        /// Drops an actor onto whatever the world's collision system hits straight below it, then
        /// adds its body to the world. The ray starts at height 50 and covers 100 units downward,
        /// so the hit height is 50 minus fraction times 100. Example: fraction 0.3 gives 20, and a
        /// PositionOffset of 1.5 makes it 21.5. With no hit the original height is kept, and actors
        /// without a body are skipped.
        /// </summary>
        internal void postLoadfixupActor(Actor a)
        {
            if (a.HasBody)
            {
                JVector raypos = a.Body.Position;
                raypos.Y = 50;

                float fraction;
                RigidBody body;
                JVector normal;
                JVector newPos = a.Body.Position;
                bool bHitGround = _world.CollisionSystem.Raycast(raypos, JVector.Down * 100, null, out body, out normal, out fraction);

                if (bHitGround)
                {
                    newPos.Y = raypos.Y - fraction * 100;
                    newPos.Y += a.PositionOffset;
                }
                a.Body.Position = newPos;
                _world.AddBody(a.Body);
                // Transforms are refreshed after the body moves, so the actor's transforms match
                // its new position.
                a.UpdateTransformsFromBody();
            }
        }
    }
}
