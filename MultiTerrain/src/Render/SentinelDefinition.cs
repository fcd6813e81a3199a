/*
 * Describes a sentinel's build: its body, its torso, a weapon for each side and whether it uses
 * hover motion. The constructor sets the defaults (simple robot, first head, no weapons, no
 * hover). DeepCopy builds a new instance and copies all five fields into it by assignment.
 */
#region Using Directives

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TomlinCraftEngine;

#endregion

namespace MultiTerrain.Render
{
    public class SentinelDefinition
    {
        public BodyType BodyType;

        public TorsoType TorsoType;

        public Weapon.WeaponType LeftWeapon;
        public Weapon.WeaponType RightWeapon;

        public bool HoverMotion;

        public SentinelDefinition()
        {
            BodyType = BodyType.SimpleRobot;
            TorsoType = TorsoType.HeadOne;
            this.LeftWeapon = Weapon.WeaponType.None;
            this.RightWeapon = Weapon.WeaponType.None;
            HoverMotion = false;
        }

        /// <summary>
        /// A field added later must also be listed here, or the copy silently takes the constructor
        /// default.
        /// </summary>
        public SentinelDefinition DeepCopy() 
        {
            return new SentinelDefinition() 
            {
                BodyType = BodyType,
                HoverMotion = HoverMotion,
                LeftWeapon = this.LeftWeapon,
                RightWeapon = RightWeapon,
                TorsoType = TorsoType
            };
        }
    }
}
