/*
 * Runs one scripted mission action for a race once its condition holds. Each instance pairs a
 * Condition with a Render.Action settings object; fire applies the effect chosen by ActionToApply,
 * then shows the optional attached message. Several effects reuse the settings' generic fields:
 * SetVariableTrue and SetVariableFalse as names, texts or numbers, and
 * ReinforcementsPiecesSettings as a list of names or number pairs. Some effects queue new actions
 * on the race, which lets a spawn action schedule its own cleanup, reward and repetition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Globalization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;

namespace MultiTerrain.Log
{
    class Action: IDisposable
    {
        private Condition _condition;
        private Render.Action _action;

        private bool _enabled;
        public bool IsEnabled { get { return _enabled; } }
        public Render.Action ActionSettings { get { return _action; } }

        /// <summary>
        /// Enabling also clears DisabledAtStart on the shared settings object before notifying the
        /// condition; disable only clears the local flag.
        /// </summary>
        public void enable() { _enabled = true; _action.DisabledAtStart = false; _condition.actionHasBecomeEnabled(); }
        public void disable() { _enabled = false; }

        public Action(Condition cond, Render.Action action)
        {
            _condition = cond;
            _action = action;
            // Starts enabled unless the settings mark it as disabled at start.
            _enabled = !action.DisabledAtStart;
        }

        public void fire()
        {
            // the action might effect this condition, or any other condition
            switch (_action.ActionToApply)
            {
                case Render.Action.ActionType.SetVariables:
                    {
                        // Either name may be empty, in which case that half is skipped.
                        if (!String.IsNullOrEmpty(_action.SetVariableTrue)) StorageManager.Instance().setGlobalVariable(_action.SetVariableTrue, true);
                        if (!String.IsNullOrEmpty(_action.SetVariableFalse)) StorageManager.Instance().setGlobalVariable(_action.SetVariableFalse, false);
                    }
                    break;
                case Render.Action.ActionType.IncrementVariable:
                    {
                        // one variabes pr string
                        if (!String.IsNullOrEmpty(_action.SetVariableTrue)) StorageManager.Instance().setGlobalIntegerVariable(_action.SetVariableTrue, StorageManager.Instance().globalIntegerVariable(_action.SetVariableTrue) + 1);
                        // Every name in the list is incremented, and a name listed twice is
                        // incremented twice; the spawn case below relies on this to add one build
                        // point per spawned name.
                        if (_action.ReinforcementsPiecesSettings != null) _action.ReinforcementsPiecesSettings.ForEach(delegate(string s) { StorageManager.Instance().setGlobalIntegerVariable(s, StorageManager.Instance().globalIntegerVariable(s) + 1);});
                    }
                    break;
                case Render.Action.ActionType.EnableAction:
                    {
                        if (!String.IsNullOrEmpty(_action.SetVariableTrue)) _condition.Race.enableActionWithName(_action.SetVariableTrue);
                        if (_action.ReinforcementsPiecesSettings != null) _action.ReinforcementsPiecesSettings.ForEach(delegate(string s) { _condition.Race.enableActionWithName(s); });
                    }
                    break;
                case Render.Action.ActionType.DisableAction:
                    {
                        // Unlike EnableAction, only SetVariableTrue is used, and it is passed on
                        // without an emptiness check.
                        _condition.Race.disableActionWithName(_action.SetVariableTrue);
                    }
                    break;
                case Render.Action.ActionType.DisplayUpgradeControl:
                    { 
                        _condition.Race.WantsUpgradeControl(true);
                    }
                  break;
            
                case Render.Action.ActionType.StartVisibleClock:
                    {
                        // SetVariableTrue names the clock and the action's own condition supplies
                        // its IntValue.
                        _condition.Race.Simulation.AddVisibleCountDownClock(_action.SetVariableTrue, _action.Condition.IntValue);
                    }

                    break;
                case Render.Action.ActionType.DisplayUserMessage:
                    {
                        // Here SetVariableTrue is the message text and SetVariableFalse the sound
                        // asset name, which, as on the WithMessage path at the end, is loaded
                        // only when it is not empty.
                        DesiredUserMessage message = new DesiredUserMessage(_action.SetVariableTrue, _action.SetVariableFalse);
                        if (message.wantsToPlaySound) message.SoundEffect = _condition.Race.Simulation.Terrain.Content.Load < SoundEffect>(message.Sound);
                        _condition.Race.Simulation.addUserMessage(message);
                    }
                    break;

                case Render.Action.ActionType.SignalEnemyWin:
                    {
                        // Every race that is neither this race nor its ally is marked as having
                        // won.
                        foreach (Race r in _condition.Race.Simulation.Races)
                            if (!r.isAlly(_condition.Race) && r != _condition.Race) r.setHasWon();
                    }
                    break;
                
                case Render.Action.ActionType.CreateSpecialBarrowHex:
                    {
                        fireCreateSpecialBarrowHex();
                    }
                    break;

                case Render.Action.ActionType.SignalWin:
                    {
                        _condition.Race.setHasWon();
                       
                    }
                    break;


                case Render.Action.ActionType.ExpireNamedActors:
                    {
                         // Found actors expire one after another: names A, B and C with B missing
                         // give A delay 1 and C delay 2, since only a found actor advances the
                         // delay.
                         float delay = 1;
                         _action.ReinforcementsPiecesSettings.ForEach(delegate(string s)
                          {
                              // local to each

                              Actor act = _condition.Race.Simulation.MatchingActorByName(s);
                              if (act != null)
                              {
                                  act.SetBehaviour(new BehaviourExpireActor(act, delay));
                                  delay++;
                              }
                          });
                       

                    }
                    break;


                case Render.Action.ActionType.SetBehaviour:
                    {
                        _action.ReinforcementsPiecesSettings.ForEach(delegate(string s)
                        {
                            // local to each
                            Actor act = _condition.Race.Simulation.MatchingActorByName(s);
                            if (act != null)
                            {
                                // The same AI setting is applied to every named actor that exists;
                                // names with no matching actor are skipped.
                                _condition.Race.Simulation.ActorFactory.CreateAndAssignBehaviour(act, _action.AI);
                            }
                        });
                    }
                    break;

                case Render.Action.ActionType.RemoveDebrisActor:
                    {
                        _action.ReinforcementsPiecesSettings.ForEach(delegate(string s)
                        {
                          _condition.Race.Simulation.RemoveDebrisActorByName(s);
                        });
                    }
                    break;


                case Render.Action.ActionType.SetBloom:
                    {
                        int n;
                        // Linear search of the presets by name; if none matches, n ends at the
                        // array length and falls back to preset 0.
                        for (n = 0; n < Render.BloomSettings.PresetSettings.Length; n++)
                        {
                            if (Render.BloomSettings.PresetSettings[n].Name == _action.SetVariableTrue)
                                break;
                        }
                         if (n == Render.BloomSettings.PresetSettings.Length ) n = 0;
                         Render.BloomSettings bs = Render.BloomSettings.PresetSettings[n];
                         // SetVariableFalse holds a number parsed with the invariant culture, so
                         // 0.5 reads the same in every locale; text that is not a number throws.
                         _condition.Race.Simulation.DesiredBloomSettings(bs, double.Parse(_action.SetVariableFalse, CultureInfo.InvariantCulture)); 
                    }
                    break;
                   
                case Render.Action.ActionType.SetResearchedByLocalPlayer:
                    {
                        // The list holds pairs of research type number and level: 3, 2, 5, 1 marks
                        // type 3 at level 2 and type 5 at level 1. A trailing unpaired entry is
                        // left out by the Count - 1 bound.
                        for (int n = 0; n < _action.ReinforcementsPiecesSettings.Count-1; n+=2)
                        {
                            ResearchTree.ResearchItem.ResearchType tp = (ResearchTree.ResearchItem.ResearchType)int.Parse(_action.ReinforcementsPiecesSettings[n]);
                            int level = int.Parse(_action.ReinforcementsPiecesSettings[n + 1]);

                            _condition.Race.Simulation.setItemToResearched(tp, level);     
                        }

                    }
                    break;

                case Render.Action.ActionType.SpawnNewFromIncrementedPrototype:
                    {
                        _action.ReinforcementsPiecesSettings.ForEach(delegate(string s)
                        {
                            // For each name: look up its actor definition, upgrade it at the map's
                            // spawn location, override its AI when this action has one, then
                            // create, add and fix up every resulting actor.
                            Render.ActorDefinition wdef = _condition.findMatchingActorDefinition(s);
                            _condition.Race.Simulation.ActorFactory.UpgradeActorDefinition(ref wdef, _condition.Race.Simulation.MapDefinition.SpawnLocation);

                            if (_action.AI != null) wdef.AI = _action.AI;

                            List<Actor> actl = _condition.Race.Simulation.ActorFactory.CreateActor(wdef);
                            foreach (Actor spawned in actl)
                            {
                                _condition.Race.Simulation.Add(spawned);
                                _condition.Race.Simulation.postLoadfixupActor(spawned);
                                // Each created actor also queues a RemoveDebrisActor action for
                                // its name on a timer 60 seconds past the current game time, so a
                                // definition that creates several actors queues several removals.
                                spawned.PostCompleteLoadFixup();

                                // a racey action to remove the actors spawned 
                                _condition.Race.addActionWithCondition(new Render.Action() { ActionToApply = Render.Action.ActionType.RemoveDebrisActor, ReinforcementsPiecesSettings = new List<string>() { s }, Condition = new Render.Condition() { CheckType = Render.Condition.Check.Timer, IntValue = (int)_condition.Race.Simulation.GameTimeSeconds() + 60 } });
                            }
                        });

                        // Queues one BuildPoints increment per spawned name, guarded by an
                        // always-true check and carrying a sound message.
                        Render.Action accountact = new Render.Action() { ActionToApply = Render.Action.ActionType.IncrementVariable, Condition = new Render.Condition() { CheckType = Render.Condition.Check.True }, WithMessage = new Render.Action.MessageToUser() { Sound = "levels/level4/build_points" } };
                        accountact.ReinforcementsPiecesSettings = new List<string>(_action.ReinforcementsPiecesSettings.Count);
                        for (int i = 0; i != _action.ReinforcementsPiecesSettings.Count; i++)
                        {
                            accountact.ReinforcementsPiecesSettings.Add("BuildPoints");
                        }
                        // Next, the same spawn is queued again, guarded by a NoActorsWithNames
                        // check on the same names; both lists are copied with ToList so the new
                        // action shares no list with this one.
                        _condition.Race.addActionWithCondition(accountact);

                        // racey action to keep spawning new units
                        _condition.Race.addActionWithCondition(new Render.Action() { ActionToApply = Render.Action.ActionType.SpawnNewFromIncrementedPrototype, ReinforcementsPiecesSettings = _action.ReinforcementsPiecesSettings.ToList(), Condition = new Render.Condition() { CheckType = Render.Condition.Check.NoActorsWithNames, CheckStrings = _action.ReinforcementsPiecesSettings.ToList() }, WithMessage = new Render.Action.MessageToUser() { Sound = "levels/level4/enemy_threat" } });
                    }
                    break;

                default:
                    // Any action type without a case above throws, so a new ActionType needs its
                    // own case here.
                    throw new NotImplementedException();
            }

            // Runs after every handled effect, including ones that already showed a message of
            // their own.
            if (_action.WithMessage != null)
            {
                DesiredUserMessage message = new DesiredUserMessage(_action.WithMessage.Text, _action.WithMessage.Sound);
                if (!String.IsNullOrEmpty(message.Sound)) message.SoundEffect = _condition.Race.Simulation.Terrain.Content.Load<SoundEffect>(message.Sound);
                _condition.Race.Simulation.addUserMessage(message);
            }
        }


        internal bool checkForCondition()
        {
            return _condition.checkForCondition();
        }

        internal void fireCreateSpecialBarrowHex()
        {
        }

         internal bool hasName() { return !String.IsNullOrEmpty(_action.Name); }
         internal string Name() { return _action.Name; }

        public void Dispose() //IDisposable
        {
            // The action owns its condition and disposes it along with itself.
            _condition.Dispose();
        }
    }
}
