/*
 * Enumerates the kinds of projectile.
 */
namespace MultiTerrain
{
	#region Projectile Data and Types
	public enum ProjectileType
	{
		Bullet,
		Missile,
		Shell,
		Plasma,
		Flame,
		Grenade
	};
	#endregion

}
