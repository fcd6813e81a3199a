/*
 * Holds one side's game state: its colour, win conditions, scripted actions, kill statistics and
 * quit and upgrade flags. checkActions fires each enabled action whose condition holds, then
 * disposes and removes it. Actions added during that pass are queued and checked straight after.
 * checkForWin tests the win conditions against the other races' remaining actors.
 */
using MultiTerrain.Render;
using System;
using System.Collections.Generic;

namespace MultiTerrain.Log
{
    public class Race
    {
        private Render.Race _colour;
        private SimManager _simulation;
        private bool _hasWon;
        /// <summary>
        /// Actions checked by checkActions; fired ones are disposed and removed, so each fires at
        /// most once.
        /// </summary>
        private List<Action> _actions;
        /// <summary>
        /// Actions added while checkActions is iterating, merged into _actions afterwards.
        /// </summary>
        private List<Action> _newActions;
        private List<WinCondition> _winCondition;
        private bool _hasDetectedTheEnemy;
        /// <summary>
        /// Set during iteration so addActionWithCondition queues new actions instead of changing
        /// the list being enumerated.
        /// </summary>
        private bool _inCheckActions;
        private bool _quit;
        private Render.Side _side;
        private bool _wantsUpgradeControl;

        public SimManager Simulation { get { return _simulation; } }

        public bool HasWon { get { return _hasWon; } }

        public Render.Race Colour { get { return _colour; } }

        public bool wantsToQuit { get { return _quit; } }

        public PlayerType PlayerType { get; set; }

        public Race.Statistics Stats { get; set; }

        public Race(Render.Race colour, SimManager simulation)
        {
            _simulation = simulation;
            _colour = colour;
            _hasWon = false;
            _winCondition = new List<WinCondition>(3);
            _actions = new List<Action>(5);
            _newActions = new List<Action>(5);
            _quit = false;
            _wantsUpgradeControl = false;
            Stats = new Race.Statistics(this);
        }

        internal void setHasWon()
        {
            _hasWon = true;
        }

        /// <summary>
        /// Kill counts for one race; kills of its own actors count only as friendly fire, never
        /// toward TotalKills.
        /// </summary>
        public class Statistics
        {
            private int[] SentinelKills;
            private int TotalKills;
            private int FriendlyFire;
            private Race _race;

            public Statistics(Race race)
            {
                _race = race;
                // One counter per BodyType value below MAX, indexed by the enum's integer value.
                SentinelKills = new int[(int)BodyType.MAX];
                FriendlyFire = 0;
                TotalKills = 0;
            }

            public void registerKill(Actor a)
            {
                if (a.Race == _race)
                {
                    ++FriendlyFire;
                }
                else
                {
                    LogSentinel sa = a as LogSentinel;
                    if (sa != null)
                    {
                        // Only enemy LogSentinels are counted by body type, while every enemy kill
                        // counts toward TotalKills.
                        ++SentinelKills[(int)sa.StoredActorDefinition.Sentinel.BodyType];
                    }
                    ++TotalKills;
                }
            }

            public int sentinelKills(BodyType bt)
            {
                return SentinelKills[(int)bt];
            }
        }

        internal bool detectedTheEnemy()
        {
            return _hasDetectedTheEnemy;
        }

        internal void detectedTheEnemy(bool p)
        {
            this._hasDetectedTheEnemy = p;
        }

        public void checkActions()
        {
            List<Action> removing = new List<Action>(10);
            if (_newActions != null && _newActions.Count > 0)
            {
                // Pending actions are merged before iterating, so actions added between calls are
                // checked in this pass.
                _newActions.ForEach((Action a) => { _actions.Add(a); });
                _newActions.Clear();
            }
            _inCheckActions = true;
            foreach (Action a in _actions)
            {
                if (a.IsEnabled)
                {
                    if (a.checkForCondition())
                    {
                        a.fire();
                        // Removal waits until after the loop because removing from a List during
                        // foreach would throw.
                        removing.Add(a);
                    }
                }
            }
            _inCheckActions = false;
            foreach (Action r in removing)
            {
                r.Dispose();
                _actions.Remove(r);
            }
            removing.Clear();
            if (_newActions != null && _newActions.Count > 0)
            {
                _newActions.ForEach((Action a) => { _actions.Add(a); });
                _newActions.Clear();
                // Actions queued by fired actions are merged and checked at once by recursion,
                // which ends on the first pass whose fired actions queue nothing new.
                checkActions();
            }
        }

        public void enableActionWithName(String name)
        {
            // Affects every action with that name in _actions; queued actions not yet merged are
            // not affected.
            _actions.ForEach((Action a) => { if (a.hasName() && a.Name() == name) { a.enable(); } });
        }

        public void disableActionWithName(String name)
        {
            _actions.ForEach((Action a) => { if (a.hasName() && a.Name() == name) { a.disable(); } });
        }

        internal void addActionWithCondition(Render.Action action)
        {
            Condition state = new Condition(this, action.Condition);
            Action newAction = new Action(state, action);
            if (_inCheckActions)
            {
                _newActions.Add(newAction);
            }
            else
            {
                _actions.Add(newAction);
            }
        }

        /// <summary>
        /// Once won, stays won; a race with no actors left never wins. NoEnemy sets the result from
        /// whether any other non-allied race still has actors, StillAlive adds nothing, and any
        /// other condition throws.
        /// </summary>
        public bool checkForWin()
        {
            if (!_hasWon && this.hasPiecesLeft())
            {
                foreach (WinCondition condition in _winCondition)
                {
                    switch (condition)
                    {
                        case Render.WinCondition.NoEnemy:
                            {
                                bool enemyExists = false;
                                _simulation.Races.ForEach((Race r) =>
                                {
                                    // != is comparing by reference.
                                    if (r != this && !r.isAlly(this) && r.hasPiecesLeft())
                                    {
                                        enemyExists = true;
                                    }
                                });
                                _hasWon = !enemyExists;
                            }
                            break;
                        case Render.WinCondition.StillAlive:
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            }
            return _hasWon;
        }

        private bool hasPiecesLeft()
        {
            // Pieces are counted by colour, so every actor with this race's colour counts.
            return _simulation.ActorsWithColourCount(_colour) > 0;
        }

        internal void addWinCondition(WinCondition winCondition)
        {
            _winCondition.Add(winCondition);
        }

        internal bool isAlly(Race race)
        {
            return false;
        }

        public void setQuit()
        {
            _quit = true;
        }

        internal Side CreateSideDefinition()
        {
            return _side;
        }

        internal void StoreSideDefinition(Side side)
        {
            _side = side;
        }

        internal RaceSaveGameData populateRaceSaveGameData()
        {
            return new RaceSaveGameData()
                {
                    Colour = _colour
                };
        }

        /// <summary>
        /// Only positive amounts are accepted; zero or negative is refused.
        /// </summary>
        public bool CanSpendBuildPoints(int p)
        {
            return p > 0;
        }

        public bool WantsUpgradeControl()
        {
            return _wantsUpgradeControl;
        }

        public void WantsUpgradeControl(bool newValue)
        {
            _wantsUpgradeControl = newValue;
        }
    }
}
