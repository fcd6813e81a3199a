/*
 * Evaluates one victory or defeat check for a race, described by a Render.Condition. The first
 * checkForCondition call looks up the named actors in the race's simulation, records their stored
 * definitions and registers as an observer on each actor it finds. Each later call tests the check
 * type against the race, the game clock, the bound actors or StorageManager's global variables.
 * BeNotified clears an actor's slot when that actor is about to be removed, which is what makes
 * the missing-actor checks turn true; Dispose unregisters from the actors still held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Render = MultiTerrain.Render;


namespace MultiTerrain.Log
{
    //via Gang of Four's "Observer"
    //we shall keep track of certain Actors for our defeat/victory condition on levels
#pragma warning disable 660,661
    class Condition : IObserver, IDisposable
#pragma warning restore 660,661
    {
        Render.Condition _condition;
        Race _race;
        /// <summary>
        /// Slot 0 holds the actor named by StringValue and slot 1 the actor named by StringValue2;
        /// actors for CheckStrings follow from index 2. A slot is null when no actor matched or the
        /// actor has since been removed.
        /// </summary>
        List<Actor> _actors;
        List<Render.ActorDefinition> _actorDefs;
        /// <summary>
        /// The lookup runs once, on the first check rather than in the constructor, so actors
        /// created as the level begins can be found.
        /// </summary>
        bool _bindActorsRequired = true;

        public Race Race
        {
            get { return _race; }
        }

        /// <summary>
        /// Null until the first checkForCondition; after that it holds definitions only for actors
        /// that were found, so its indices do not line up with _actors.
        /// </summary>
        public List<Render.ActorDefinition> ActorDefinitions
        {
            get { return _actorDefs; }
        }

        public Condition(Race race, Render.Condition condition)
        {
            _race = race;
            _condition = condition;
            // Two null placeholders reserve the fixed slots even when StringValue or StringValue2
            // is empty.
            _actors = new List<Actor>(2) { null, null };
        }

        public bool checkForCondition()
        {
            bool result = false;

            //any tied actors found after the level begins
            if (_bindActorsRequired)
            {
                if (!string.IsNullOrEmpty(_condition.StringValue))
                {
                    _actors[0] = _race.Simulation.MatchingActorByName(_condition.StringValue);
                }
                if (!string.IsNullOrEmpty(_condition.StringValue2))
                {
                    _actors[1] = _race.Simulation.MatchingActorByName(_condition.StringValue2);
                }

                //multiple strings
                if (_condition.CheckStrings != null && _condition.CheckStrings.Count > 0)
                {
                    // Each name appends one entry, null when unmatched, so CheckStrings[n] maps to
                    // _actors[n + 2].
                    foreach (string s in _condition.CheckStrings)
                    {
                        Actor actor = _race.Simulation.MatchingActorByName(s);
                        _actors.Add(actor);
                    }
                }

                _bindActorsRequired = false;

                // _actors always holds at least the two reserved slots, so the definitions list is
                // created on the first call.
                if (_actors.Count > 0)
                {
                    _actorDefs = new List<Render.ActorDefinition>(_actors.Count);
                }

                //record in actor definitions
                for (int n = 0; n != _actors.Count; n++)
                {
                    if (_actors[n] != null)
                    {
                        _actorDefs.Add(_actors[n].StoredActorDefinition);
                        _actors[n].AddObserver(this);
                    }
                }
            }

            switch (_condition.CheckType)
            {
                case Render.Condition.Check.Timer:
                    // IntValue is in seconds; after actionHasBecomeEnabled it is an absolute game
                    // time, so IntValue 30 enabled at 12 seconds turns true at 42.
                    result = _race.Simulation.GameTimeSeconds() >= _condition.IntValue;
                    break;
                case Render.Condition.Check.HasWon:
                    result = _race.HasWon;
                    break;
                case Render.Condition.Check.True:
                    result = true;
                    break;
                case Render.Condition.Check.DetectTheEnemy:
                    result = _race.detectedTheEnemy();
                    break;
                case Render.Condition.Check.NoActorWithName:
                    result = _actors[0] == null;
                    break;
                case Render.Condition.Check.NamedActorPairRangeLess:
                    // Both actors must still exist; if either is missing the check is false.
                    if (_actors[0] != null && _actors[1] != null)
                    {
                        Vector2 vec2 = Vector2.Zero;
                        vec2.X = _actors[0].Position.X - _actors[1].Position.X;
                        vec2.Y = _actors[0].Position.Z - _actors[1].Position.Z;
                        // Distance is taken on the X and Z ground plane, and squares avoid a
                        // square root: an offset of (3, 4) gives 25, below 6 * 6 = 36, so with
                        // IntValue 6 the result is true.
                        result = vec2.LengthSquared() < _condition.IntValue * _condition.IntValue;
                    }
                    else
                    {
                        result = false;
                    }
                    break;
                case Render.Condition.Check.NotAllActorsWithName:
                    // True as soon as any CheckStrings actor is missing; with no CheckStrings the
                    // result stays false.
                    for (int n = 2; n < _actors.Count; n++)
                    {
                        if (_actors[n] == null)
                        {
                            result = true;
                            break;
                        }
                    }
                    break;
                case Render.Condition.Check.NoActorsWithNames:
                    result = true;
                    // True only when every CheckStrings actor is missing, including when there are
                    // none.
                    for (int n = 2; n < _actors.Count; n++)
                    {
                        if (_actors[n] != null)
                        {
                            result = false;
                            break;
                        }
                    }
                    break;
                case Render.Condition.Check.VariableSetTrue:
                    result = StorageManager.Instance().globalVariable(_condition.StringValue);
                    break;
                case Render.Condition.Check.VariablesSetTrueAND:
                    result = true;
                    // Stops at the first unset variable; an empty list leaves the result true.
                    foreach (var s in _condition.CheckStrings)
                    {
                        if (!StorageManager.Instance().globalVariable(s))
                        {
                            result = false;
                            break;
                        }
                    }
                    break;
                case Render.Condition.Check.VariablesSetTrueOR:
                    result = false;
                    foreach (var s in _condition.CheckStrings)
                    {
                        // Reads every variable without stopping early; an empty list leaves the
                        // result false.
                        result |= StorageManager.Instance().globalVariable(s);
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }

            return result;
        }

        internal void actionHasBecomeEnabled()
        {
            //the intVal must include current game time since this action has become active
            if (_condition.CheckType == Render.Condition.Check.Timer)
            {
                // Turns the relative timer into an absolute deadline; the cast drops the fraction
                // of a second, and because _condition is changed in place each further call pushes
                // the deadline out again.
                _condition.IntValue += (int)_race.Simulation.GameTimeSeconds();
            }
        }

        //IObserver
        //our Actor has gone
        public bool BeNotified(Actor subject, Actor.Events e, object clientData)
        {
            bool getNextNotification = true;

            // Only removal matters; other events return true and keep the observer registered,
            // while removal returns false so the departed actor sends no more.
            if (e == Actor.Events.AboutToBeRemoved)
            {
                getNextNotification = false;
                //our actor gone
                for (int n = 0; n != _actors.Count; n++)
                {
                    // Every slot holding this actor is cleared, not only the first.
                    if (subject == _actors[n])
                    {
                        _actors[n] = null;
                    }
                }
            }
            return getNextNotification;
        }

        //IDisposable
        public void Dispose()
        {
            //unregister observers
            for (int n = 0; n != _actors.Count; n++)
            {
                // Removed actors are already null here, so only actors still alive are
                // unregistered.
                if (_actors[n] != null)
                {
                    _actors[n].RemoveObserver(this);
                    _actors[n] = null;
                }
            }
        }

        /// <summary>
        /// Matches the recorded definitions by name and falls back to the first one when none
        /// match; call it only after the first checkForCondition, because _actorDefs is null before
        /// then.
        /// </summary>
        internal Render.ActorDefinition findMatchingActorDefinition(string s)
        {
            foreach (Render.ActorDefinition d in _actorDefs)
            {
                if (d.Name == s)
                {
                    return d;
                }
            }
            return _actorDefs[0];
        }
    }
}
