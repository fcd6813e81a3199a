/*
 * Describes a scripted voice-over as an ordered list of script elements loaded from content. Each
 * element names a trigger, an optional actor and control highlight, the buttons it waits for or
 * lets through, a sound and text to present, and an optional camera move. The camera type enum is
 * declared on the outer class and used from the nested camera settings.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace SentinelSettings
{
    public class VoiceOverSettings
    {
        public List<ScriptElement> Script;

        public class ScriptElement 
        {
            public Trigger Condition;
            
            [ContentSerializer(Optional=true)]
            public string ConditionActor = string.Empty;

            [ContentSerializer(Optional=true)]
            public bool HighlightControl = false;

            [ContentSerializer(Optional=true)]
            public ControlElementToHighlight Highlight;

            /// <summary>
            /// InterceptButtons and DesiredButton are required in the XML; PassThroughButton has no
            /// initializer, so it stays null when omitted.
            /// </summary>
            public bool InterceptButtons;
            public List<Buttons> DesiredButton;

            [ContentSerializer(Optional=true)]
            public List<Buttons> PassThroughButton;

            [ContentSerializer(Optional=true)]
            public string SoundToPlay = string.Empty;

            /// <summary>
            /// SimulationActive and PassOnCorrectButtons default to true, so omitting them means
            /// true rather than false.
            /// </summary>
            [ContentSerializer(Optional=true)]
            public bool SimulationActive = true;

            [ContentSerializer(Optional=true)]
            public string DisplayText = string.Empty;

            [ContentSerializer(Optional=true)]
            public bool StageAutoTerminates = false;

            [ContentSerializer(Optional=true)]
            public bool PassOnCorrectButtons = true;

            /// <summary>
            /// Camera stays null when the element is omitted.
            /// </summary>
            [ContentSerializer(Optional=true)]
            public CameraSettings Camera;

            public enum ControlElementToHighlight
            {
                BuildQueueControl, Map, EndTurn, FullGui,
            }

            public enum Trigger
            {
                AtStart, AfterPreviousEntry,
                ActorDied, NotSelectedCount,
                SelectedNoMoves, ReinforcementsAvailable, DeployingReinforcement,
                MapNotActive, Attacking,
                NewStageOnButtonPress, AlreadyStarted, NewStageOnceFlagAvailable,
            }

            public class CameraSettings
            {
                public CameraType Type;

                /// <summary>
                /// Action falls back to LookAt when it is omitted.
                /// </summary>
                [ContentSerializer(Optional=true)]
                public ActionType Action = ActionType.LookAt;

                [ContentSerializer(Optional=true)]
                public string TargetActor = string.Empty;

                /// <summary>
                /// Duration defaults to 1 and Offset to zero; Type has no Optional mark and must be
                /// given.
                /// </summary>
                [ContentSerializer(Optional=true)]
                public float Duration = 1;

                [ContentSerializer(Optional=true)]
                public Vector3 Offset = Vector3.Zero;

                public enum ActionType
                {
                    LookAt, SnapTo, SnapToAndLookAt, MoveToAndLookAt,
                    CameraMove, SetThenFollow, SetOnThenMove, SetCamera,
                }
            }
        }
        
        public enum CameraType
        {
            Free, Sentinel3rdPerson, Sentinel1stPerson,
        }
    }
}
