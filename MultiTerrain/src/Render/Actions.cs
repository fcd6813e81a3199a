/*
 * Holds the scripted-event data a map's content file supplies: each Action pairs a Condition with
 * an ActionType and the parameters that type might need, such as variable names, reinforcement
 * settings, a user message or an AI definition. Condition in turn picks a Check and carries
 * integer, coordinate and string parameters. Which fields matter depends on the chosen enum
 * values, and nothing here checks that the needed ones are filled in.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Content;

namespace MultiTerrain.Render
{
    public class Action
    {
        /// <summary>
        /// Optional content fields that are left out keep their default, so Name stays null and
        /// DisabledAtStart stays false unless the content sets them.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public string Name;
        
        [ContentSerializer(Optional=true)]
        public bool DisabledAtStart;

        /// <summary>
        /// Condition and ActionToApply have no Optional flag, so the content pipeline requires both
        /// in every action.
        /// </summary>
        public Condition Condition;

        public ActionType ActionToApply;

        [ContentSerializer(Optional=true)]
        public string SetVariableTrue;

        [ContentSerializer(Optional=true)]
        public string SetVariableFalse;

        /// <summary>
        /// For adding actors to the game.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public List<string> ReinforcementsPiecesSettings;

        /// <summary>
        /// Relevant text to show to the user.
        /// </summary>
        public class MessageToUser
        {
            /// <summary>
            /// Text.
            /// </summary>
            public string Text = string.Empty;
            
            /// <summary>
            /// Sound to play.
            /// </summary>
            public string Sound = string.Empty;
        }

        /// <summary>
        /// Displays message to the user.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public MessageToUser WithMessage;

        /// <summary>
        /// Behaviour to set.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public AIDefinition AI;

        /// <summary>
        /// The kind of action to apply.
        /// </summary>
        public enum ActionType
        {
            /// <summary>
            /// Each member has an explicit number, so reordering or inserting members would not
            /// shift the integer value of the existing ones.
            /// </summary>
            SetBehaviour = 0,
            SetVariables = 1,
            EnableAction = 2,
            AddReinforcements = 3,
            DisplayUserMessage = 4,
            SuicideAllAllyPieces = 5,
            SignalAllyWin = 6,
            SignalEnemyWin = 7,
            CreateSpecialBarrowHex = 8,
            SignalWin = 9,
            ExpireNamedActors = 10,
            DisableAction = 11,
            StartVisibleClock = 12,
            SetBloom = 13,
            IncrementVariable = 14,
            DisplayUpgradeControl = 15,
            SetResearchedByLocalPlayer = 16,
            SpawnNewFromIncrementedPrototype = 17,
            RemoveDebrisActor = 18
        }
    }

    public class Condition
    {
        
        public Check CheckType;
        
        [ContentSerializer(Optional=true)]
        public int IntValue;
        [ContentSerializer(Optional=true)]
        public int XValue;
        [ContentSerializer(Optional=true)]
        public int YValue;
        [ContentSerializer(Optional=true)]
        public List<string> CheckStrings;

        /// <summary>
        /// StringValue and StringValue2 start as empty strings, so an omitted value reads as empty
        /// rather than null.
        /// </summary>
        [ContentSerializer(Optional=true)]
        public string StringValue = string.Empty;
        [ContentSerializer(Optional=true)]
        public string StringValue2 = string.Empty;

        /// <summary>
        /// The kind of check to perform.
        /// </summary>
        public enum Check
        {
            /// <summary>
            /// As with ActionType, the numbers are explicit, and changing one changes what any
            /// stored integer form of a check means.
            /// </summary>
            TurnCount = 0,
            HasWon = 1,
            HexOwned = 2,
            DetectTheEnemy = 3,
            NoActorWithName = 4,
            ActorWithNameAtSettlement = 5,
            NamedActorPairRangeLess = 6,
            True = 7,
            NotAllActorsWithName = 8,
            VariableSetTrue = 9,
            VariablesSetTrueAND = 10,
            VariablesSetTrueOR = 11,
            Timer = 12,
            NoActorsWithNames = 13
        }
    }
}
