/*
 * Declares only enumerations: win conditions, actor, torso and body kinds, player and AI settings,
 * races and height-map normalisation. Several end in a MAX or count member whose value equals the
 * number of members before it.
 */
#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace MultiTerrain.Render
{
	#region Type Enums
	public enum WinCondition
	{
		/// <summary>
		/// NoEnemy is 0, so an unset WinCondition reads as NoEnemy.
		/// </summary>
		NoEnemy,
		NoEnemyHexes,
		MostHexes,
		StillAlive,
		AllAtSettlement,
		AllyWin,
		AllStartersAtSettlement,
	}

	#region Actor Type
	public enum ActorType
	{
		Barrel,
		Sentinel,
		SolidWaterTower,
		WaterTower,
		PetrolTower,
		PetrolTanks,
		Wall,
		WallLarge,
		Hut,
		DebrisSplinter,
		BridgeColumn,
		BridgeGirder,
		BridgeRoad,
		BridgeEnd,
		BridgeSection,
		/// <summary>
		/// MAX is 15, one past BridgeSection at 14.
		/// </summary>
		MAX
	};
	#endregion

	#region Bod&TorsoTypes
	public enum TorsoType
	{
		None,
		HeadOne,
		HeadOneBoostOne,
		HeadOneBoostTwo,
		Turret,
		MediumTurret,
		HeadMedium,
		/// <summary>
		/// MAX is 7, with None counted as member 0.
		/// </summary>
		MAX
	};

	public enum BodyType
	{
		None,
		SimpleRobot,
		SimpleRobotBoostOne,
		SimpleRobotBoostTwo,
		SmallTank,
		HoverTank,
		Truck,
		Tanker,
		MediumTank,
		/// <summary>
		/// MAX is 9, with None counted as member 0.
		/// </summary>
		MAX
	};
	#endregion

	#region AI Types
	public enum PlayerType
	{
		HUMAN,
		AI,
		/// <summary>
		/// nPlayerTypes is 2, the count of HUMAN and AI.
		/// </summary>
		nPlayerTypes
	};

	public enum BehaviourType
	{
		None,
		HunterSeeker,
		NavigateTo,
		MAX
	};

	public enum TetherType
	{
		None,
		TieToActor,
		MAX
	};

	public enum GenerateSmokeType
	{
		Burning,
		Orange
	};

	public enum TargetSelectionType
	{
		Closest,
		Passive,
		Sentinel,
		PassiveGoActive,
		All,
		MAX
	};

	public enum ClosingDistanceType
	{
		MaximumSingleWeapon,
		MaximumAllWeapons,
		FiftyPercentMaxAllWeapons,
		TwentyFivePercentMaxAllWeapons,
		MAX
	};

	public enum Race
	{
		Red,
		Blue,
		Green,
		Yellow,
		/// <summary>
		/// MAX is 4; the trailing comma after it adds no member.
		/// </summary>
		MAX,
	};

	#region Height Generation
	public enum HeightMapNormalisation
	{
		None,
		Normalise15,
		Normalise30,
		Normalise50,
		Normalise100,
		/// <summary>
		/// MAX is 5, with None counted as 0.
		/// </summary>
		MAX

	};
	#endregion
	#endregion
	#endregion

	#region Structures
	
	#endregion

	#region Classes
	
	#endregion
}
