/*
 * Defines a two-way gamer-services choice and the kinds of in-game HUD icon.
 */
using MultiTerrain.Log;
#region Using Statements
using System.Diagnostics.CodeAnalysis;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Jitter.LinearMath;
#endregion

namespace MultiTerrain.Log
{
	public enum UseGamerServices
	{
		Use,
		DoNotUse
	}

	public enum IngameHUDIconType
	{
		Waypoint,
		Friend,
		Enemy,
		/// <summary>
		/// None is 3, not 0, so an unset IngameHUDIconType reads as Waypoint.
		/// </summary>
		None,
		MAX
	};
}
