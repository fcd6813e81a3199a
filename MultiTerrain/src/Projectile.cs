/*
 * Represents one projectile in flight: motion vectors, size, colour, type, payload byte, id and
 * time-to-live, plus a Jitter RigidBody for collision. The constructor zeroes everything and
 * builds an inactive particle body tagged with the projectile; Hit records that it struck
 * something and where.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Jitter.LinearMath;
using Jitter.Collision.Shapes;
using Jitter.Collision;
using Jitter.Dynamics;
using Jitter.Dynamics.Constraints;
namespace MultiTerrain
{
    public class Projectile
    {
        public Vector3 PreviousPosition, Position, Velocity, Acceleration;
        public float Size;
        public Color Color;
        public ProjectileType Type;
        public byte Payload;
        public int Id;
        public float TTL;
        public RigidBody Body;

        public Vector3 HitLocation;
        public bool HitObject;

        public Projectile()
        {
            PreviousPosition = Position = Velocity = Acceleration = Vector3.Zero;
            Size = 0;
            Payload = 0;
            Id = 0;
            TTL = 0;
            Type = ProjectileType.Bullet;
            Size = 0;
            // A 0.1-radius sphere that ignores gravity and starts inactive; Tag points back to
            // this Projectile so code holding only the body can reach it.
            Body = new RigidBody(new SphereShape(0.1f));
            Body.AffectedByGravity = false;
            Body.IsParticle = true;
            Body.IsActive = false;
            Body.Tag = this;
            HitObject = false;
        }

        public void Hit(Vector3 hitLocation)
        {
            HitObject = true;
            HitLocation = hitLocation;
        }
    }
}
