/*
 * Models one gun mounted on an actor, whose type picks the projectile, spread, salvo size, muzzle
 * smoke and recharge time at construction. Firing is gated by a recharge deadline and by a heat
 * level that rises per shot and falls in Update. Once heat passes 1 the weapon locks out until
 * heat drops below the cooldown threshold. CanHit reads the reload and heat state kept by fire and
 * Update, then casts a ray through the physics world and caches its answer for a fixed time that
 * Update counts down. Update must run each frame for cooling, reload progress and that countdown.
 */
using System;
using Microsoft.Xna.Framework;
using Jitter.LinearMath;
using Microsoft.Xna.Framework.Graphics;

namespace MultiTerrain.Log
{
  public class LogWeapon
  {
    private int _damage;
    private Render.Weapon.WeaponType _type;
    private TimeSpan _rechargeTime;
    private TimeSpan _nextValidFireTime;
    private TimeSpan _lastFireTime;
    private float _reloadFraction;
    private int _reloadPercentage;
    private Actor _parent;
    private Render.Weapon _renderable;
    /// <summary>
    /// Spread scale in radians, multiplied by heat in fire. The default is used only by types that
    /// don't set their own, and the parent's modifier is applied to whichever value results.
    /// </summary>
    private float _deviation = 0.1f;
    private int _salvo = 1;
    private float _heat;
    private float _coolingRate;
    private float _cooldownThreshold;
    private bool _overheated;
    private ProjectileType _projectileType;
    /// <summary>
    /// Stays at this default until DetermineRange asks the projectile manager for the projectile
    /// type's range.
    /// </summary>
    private float _range = 100f;

    /// <summary>
    /// parent must not be null, because determineBulletType calls into it.
    /// </summary>
    public LogWeapon(Render.Weapon.WeaponType wt, int damage, Actor parent, Render.Weapon renderable)
    {
      _damage = damage;
      _type = wt;
      _parent = parent;
      _renderable = renderable;

      _heat = 0f;
      _coolingRate = 0.015f;
      _cooldownThreshold = 0.7f;

      // Overwritten by determineBulletType for every listed type; it stays only for a type the
      // switch does not name.
      _rechargeTime = TimeSpan.FromSeconds(0.15);
      determineBulletType();

      _reloadFraction = 0f;
      _reloadPercentage = 0;

      // Stored once so that every raycast gets the same delegate.
      _raycast = RaycastCallback;
    }

    public int Damage()
    {
      return _damage;
    }

    public float Range 
    {
      get
      {
        return _range;
      }
    }

    /// <summary>
    /// Returns the next allowed fire time whether or not a shot happened. Each shot adds 0.02 heat;
    /// the shot that would push heat past 1 is not fired, and instead heat is clamped to 1 and the
    /// lockout is set.
    /// </summary>
    public TimeSpan fire(GameTime gameTime)
    {
      // Strict comparison: at the exact deadline the weapon still counts as recharging.
      if ((_nextValidFireTime < gameTime.TotalGameTime) && 
        !_overheated)
      {
        _heat +=  0.02f;
        if (_heat > 1.0f)
        {
          _heat = 1.0f;
          _overheated = true;
        }
        else
        {
          _lastFireTime = gameTime.TotalGameTime; 
          _nextValidFireTime = gameTime.TotalGameTime + _rechargeTime;
          _reloadFraction = 1f;
          _reloadPercentage = 100;
          HasFired = true;

          _renderable.StartFireAnimation(gameTime);

          // Fires one projectile per launch position, so LaunchPosition must hold at least _salvo
          // entries, which is six for the missile launcher.
          for (int c = 0; c != _salvo; ++c)
          {
            // Each axis gets an angle within plus or minus heat times deviation over 2 radians, so
            // a cool weapon fires straight. For example, the chaingun's 0.05 deviation at heat 0.5
            // gives up to 0.0125 radians either way per axis, before the parent's modifier.
            float dX = _heat * _deviation * ((float)_parent.NextDouble() - 0.5f);
            float dY = _heat * _deviation * ((float)_parent.NextDouble() - 0.5f);
            float dZ = _heat * _deviation * ((float)_parent.NextDouble() - 0.5f);
            Matrix rot = Matrix.CreateRotationX(dX) * Matrix.CreateRotationY(dY) * Matrix.CreateRotationZ(dZ);
            Vector3 dev = Vector3.Transform(_renderable.LaunchDirection, rot);
            dev.Normalize();

            _parent.SimManager.ProjectileManager.AddProjectile(_renderable.LaunchPosition[c], dev, _projectileType, _parent.Id, 
              _parent, Damage());

            switch (_barrelSmoke)
            {
              default:
              case BarrelSmoke.None:
                break;
              case BarrelSmoke.SmokeOnly:
                _parent.SimManager.ProjectileManager.AddBurningSmoke(_renderable.LaunchPosition[c], 3f * dev);
                break;
              case BarrelSmoke.BigSmokeAndFlame:
                for (int cc = 0; cc != 10; ++cc)
                {
                  // Ten particles per barrel, each pushed along six times the shot direction with
                  // up to half a unit of jitter per axis; about one in five is flame.
                  Vector3 smkDir = 6f * dev;
                  smkDir.X += (float)_parent.NextDouble() - 0.5f;
                  smkDir.Y += (float)_parent.NextDouble() - 0.5f;
                  smkDir.Z += (float)_parent.NextDouble() - 0.5f;
                  if (_parent.NextDouble() < 0.2)
                  {
                    _parent.SimManager.ProjectileManager.AddBurningFlame(_renderable.LaunchPosition[c], smkDir);
                  }
                  else
                  {
                    _parent.SimManager.ProjectileManager.AddBurningSmoke(_renderable.LaunchPosition[c], smkDir);
                  }
                }
                break;
            }
          }
        }
      }
      return _nextValidFireTime;
    }

    public Vector3 LaunchDirection
    {
      get {
        return _renderable.LaunchDirection;
      }
    }

    public Vector3 LaunchPosition(int i)
    {
      return _renderable.LaunchPosition[i];
    }

    public float ReloadFraction()
    {
      return _reloadFraction;
    }

    public int ReloadPercentage()
    {
      return _reloadPercentage;
    }

    /// <summary>
    /// Sets all per-type firing traits from _type. _barrelSmoke stays None for types that don't set
    /// it, and _salvo stays 1 except for missiles.
    /// </summary>
    private void determineBulletType()
    {
      switch (_type)
      {
        case Render.Weapon.WeaponType.Chaingun:
          _projectileType = ProjectileType.Bullet;
          _deviation = 0.05f;
          _salvo = 1;
          _barrelSmoke = BarrelSmoke.SmokeOnly;
          _rechargeTime = TimeSpan.FromSeconds(0.25);
          break;
        case Render.Weapon.WeaponType.MissileLauncher:
          _projectileType = ProjectileType.Missile;
          _deviation = 0.5f;
          _salvo = 6;
          _rechargeTime = TimeSpan.FromSeconds(7.5);
          break;
        case Render.Weapon.WeaponType.Plasma:
          _projectileType = ProjectileType.Plasma;
          _deviation = 0f;
          _rechargeTime = TimeSpan.FromSeconds(0.5);
          break;
        case Render.Weapon.WeaponType.Shell:
          _projectileType = ProjectileType.Shell;
          _deviation = 0.25f;
          _rechargeTime = TimeSpan.FromSeconds(9);
          _barrelSmoke = BarrelSmoke.BigSmokeAndFlame;
          break;
        case Render.Weapon.WeaponType.ShellShort:
          _projectileType = ProjectileType.Shell;
          _deviation = 0.25f;
          _rechargeTime = TimeSpan.FromSeconds(3);
          _barrelSmoke = BarrelSmoke.BigSmokeAndFlame;
          break;
        case Render.Weapon.WeaponType.FlameThrower:
          _projectileType = ProjectileType.Flame;
          _deviation = 2f;
          _rechargeTime = TimeSpan.FromSeconds(0.15);
          break;
      }
      _deviation = _parent.DeviationModifier(_deviation);
    }

    public void DetermineRange()
    {
      _range = _parent.SimManager.ProjectileManager.ProjectileTypeRange(_projectileType);
    }

    enum BarrelSmoke
    {
        None,
        SmokeOnly,
        BigSmokeAndFlame
    }
    BarrelSmoke _barrelSmoke;

    /// <summary>
    /// Does nothing when inactive, so heat, reload progress and the CanHit cache all freeze while
    /// the weapon is idle.
    /// </summary>
    public void Update(GameTime gameTime, bool active)
    {
      if (active)
      {
        // Cooling speeds up as heat falls: one step above 0.5, two at or below it, three below
        // 0.33. At 0.015 per second, going from 1 to the 0.7 unlock takes 20 seconds of active
        // updates.
        float delta = (float)(_coolingRate * gameTime.ElapsedGameTime.TotalSeconds);
        _heat -= delta;

        if (_heat < 0.5f)
          _heat -= delta;
        if (_heat < 0.33f)
          _heat -= delta;

        if (_heat < _cooldownThreshold)
          _overheated = false;

        if (_heat < 0)
        {
          _heat = 0;
        }

        // Remaining recharge as a fraction of the full time: a missile launcher (7.5 s) 3 s after
        // firing shows 4.5/7.5 = 0.6, or 60 percent. It goes negative once the deadline passes,
        // which CanHit treats as ready.
        _reloadFraction = (float)((_nextValidFireTime - gameTime.TotalGameTime).TotalSeconds / _rechargeTime.TotalSeconds);
        _reloadPercentage = (int)(_reloadFraction * 100);

        _expensiveCheck -= gameTime.ElapsedGameTime.TotalSeconds;
        _renderable.PlayFireAnimation(gameTime);
      }
    }

    public bool WantsToFire { get; set; }

    public float Heat
    {
      get { return _heat; }
    }

    public Render.Weapon.WeaponType WeaponType
    {
      get { return _type; }
    }

    public bool IsOverheated
    {
      get { return _overheated; }
    }

    public bool HasFired { get; set; }

    public float CoolingRate
    {
      get { return _coolingRate; }
    }

    internal enum CheckToFireResult
    {
      Occluded, TooFar, Overheat, Success
    }

    /// <summary>
    /// Seconds until CanHit may cast another ray; decreased only during active updates.
    /// </summary>
    double _expensiveCheck;
    CheckToFireResult _lastExpensiveCheckResult;
    double _expensiveCheckDelay = 1.5;

    /// <summary>
    /// Returns the cached result while the delay runs. Otherwise it reports Overheat both for the
    /// heat lockout and for an unfinished recharge, and neither of those early answers is cached.
    /// </summary>
    internal CheckToFireResult CanHit(Actor actor)
    {
      if (_expensiveCheck > 0)
      {
        return _lastExpensiveCheckResult;
      }

      if (_overheated || _reloadFraction > 0f)
      {
        return CheckToFireResult.Overheat;
      }

      JVector pos = Conversion.ToJitterVector(_renderable.LaunchPosition[0]);

      Vector3 toActor = new Vector3(pos.X - actor.Position.X, pos.Y - actor.Position.Y, pos.Z - actor.Position.Z);
      float range = toActor.Length();

      // Compares squared distances against 0.9 times the squared range, so a range of 100 reaches
      // only to about 94.9.
      float maxRange = _range * _range * 0.9f;
      float actorRange = range * range;
      if (actorRange > maxRange)
        return CheckToFireResult.TooFar;

      // The ray is stretched 10 percent past the target distance so it can reach the target's
      // body.
      range *= 1.1f;

      JVector dir = Conversion.ToJitterVector(_renderable.LaunchDirection);

      Jitter.Dynamics.RigidBody body;
      JVector normal;
      float frac;

      // The ray follows the weapon's launch direction, not the line to the target, so Success also
      // means the weapon is aimed at it.
      bool hasCollided = _parent.SimManager.World.CollisionSystem.Raycast(pos, dir * range, _raycast, out body, out normal, out frac);

      // Only a hit on a body tagged as this actor counts. A miss, an untagged body or another
      // actor all give Occluded, and the result is cached for 1.5 seconds.
      _expensiveCheck = _expensiveCheckDelay;
      CheckToFireResult result = CheckToFireResult.Occluded;
      if (hasCollided)
      {
        if (body.Tag != null)
        {
          Actor hitActor = body.Tag as Actor;
          if (hitActor != null && hitActor == actor)
          {
            result = CheckToFireResult.Success;
          }
        }
        else
        {
          result = CheckToFireResult.Occluded;
        }
      }
      _lastExpensiveCheckResult = result;
      return result;
    }

    Jitter.Collision.RaycastCallback _raycast;

    /// <summary>
    /// Filters out the parent's own body, so the ray never stops on the shooter.
    /// </summary>
    private bool RaycastCallback(Jitter.Dynamics.RigidBody body, JVector normal, float frac)
    {
      return (_parent.Body != body);
    }

    /// <summary>
    /// Shots per minute from the recharge time: 0.25 s for the chaingun gives 240. Heat lockout and
    /// salvo size are not included.
    /// </summary>
    public float RoundsPerMinute()
    {
      return 60f / (float)_rechargeTime.TotalSeconds;
    }
  }
}
