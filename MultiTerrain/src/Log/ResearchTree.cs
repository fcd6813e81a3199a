/*
 * Holds the research options as one tree per research type, each tree a root item with its
 * upgrades as children. BuildDefaultTree must run first: it fills the dictionary with Engine, Body
 * and Weapon roots and hands each root to a helper that appends its child items. Callers then
 * fetch a root by type and walk Children, while setMatchingItemToResearched marks items by
 * recursing down from whichever node it is called on. No Sensor root is built.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Render = MultiTerrain.Render;


namespace MultiTerrain.Log
{
    //display and manipulate a tree of research items available to the player
    public class ResearchTree
    {

        /// <summary>
        /// One node of a research tree; Children keeps insertion order and is the only link
        /// followed when walking down from a root.
        /// </summary>
        public class ResearchItem
        {
            //note parent item child items are of the same type
            public enum ResearchType { Weapon, Sensor, Body, Engine };
            public ResearchType Type;
            /// <summary>
            /// Identifies an item within its type's tree; values 1 to 3 recur in the Engine, Body
            /// and Weapon trees, so a SubType only means something together with the root it is
            /// searched from.
            /// </summary>
            public int SubType;
            public int ResearchCost;
            /// <summary>
            /// Defaults to 0 when an initializer leaves it out, as the Engine and Body roots do.
            /// </summary>
            public int BuildCost;
            public string DisplayTexture = string.Empty;
            public string Model = string.Empty;
            public List<ResearchItem> Children = new List<ResearchItem>(4);
            public ResearchItem Parent;
            public string Name = string.Empty;
            public string Description = string.Empty;
            /// <summary>
            /// Starts false unless an initializer sets it; setMatchingItemToResearched can set it
            /// to true, and nothing here sets it back.
            /// </summary>
            public bool ResearchedByLocalPlayer;

            /// <summary>
            /// Ignores level and returns true, so every item counts as available.
            /// </summary>
            public bool AvailableToResearchByLocalPlayer(string level)
            {
                return true;
            }

            /// <summary>
            /// Depth-first walk that marks this node and every descendant whose SubType equals
            /// subType, without stopping at the first hit; calling it on the Weapon root with 3
            /// marks Flame Thrower, and calling it on the Engine root with 2 marks Speed Boost I.
            /// </summary>
            public void setMatchingItemToResearched(int subType)
            {
                if (SubType == subType)
                {
                    ResearchedByLocalPlayer = true;
                }
                foreach (var r in Children)
                {
                    r.setMatchingItemToResearched(subType);
                }
            }
        }

        /// <summary>
        /// One root per research type; null until BuildDefaultTree runs.
        /// </summary>
        Dictionary<ResearchItem.ResearchType, ResearchItem> _tree;

        /// <summary>
        /// Uses the dictionary indexer, so it throws KeyNotFoundException for a type with no root,
        /// such as Sensor, and NullReferenceException before BuildDefaultTree.
        /// </summary>
        public ResearchItem TreeForResearchType(ResearchItem.ResearchType type)
        {
            return _tree[type];
        }

        //create a default research tree
        public void BuildDefaultTree()
        {
            // Creates a fresh dictionary, so calling this again discards every researched flag set
            // so far.
            _tree = new Dictionary<ResearchItem.ResearchType, ResearchItem>(10);

            // The Engine root is the starting engine, marked researched and built from a body
            // model path; its Speed Boost upgrades are added as children next.
            _tree[ResearchItem.ResearchType.Engine] = new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Engine,
                SubType = 1,
                ResearchCost = 0,
                DisplayTexture = "textures/controls/rtree/SimpleRobot",
                Model = Render.Sentinel.pathForBodyType(Render.BodyType.SimpleRobot),
                Name = "Basic Engine",
                Description = "A reasonable default engine with good all around capabilities",
                ResearchedByLocalPlayer = true //always researched
            };
            AddBodyTypeResearchItems(_tree[ResearchItem.ResearchType.Engine]);

            // The Body root is built from a torso model path; it also starts researched and gets
            // Health Boost children.
            _tree[ResearchItem.ResearchType.Body] = new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Body,
                SubType = 1,
                ResearchCost = 0,
                DisplayTexture = "textures/controls/rtree/headone",
                Model = Render.Sentinel.pathForTorsoType(Render.TorsoType.HeadOne),
                Name = "Basic Droid Chassis",
                Description = "A good all rounder default chassis with reasonable resilience to damage and light weight",
                ResearchedByLocalPlayer = true
            };

            AddTorsoTypeResearchItems(_tree[ResearchItem.ResearchType.Body]);

            // The Weapon root is the Chaingun, the only root given a nonzero BuildCost.
            _tree[ResearchItem.ResearchType.Weapon] = new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Weapon,
                SubType = 1,
                ResearchCost = 0,
                BuildCost = 1,
                DisplayTexture = "textures/ui/weapon_icon0",
                Model = Render.Sentinel.pathForWeaponType(Render.Weapon.WeaponType.Chaingun),
                Name = "Chaingun",
                Description = "A basic weapon with\na high rate of fire but\nprone to overheating",
                ResearchedByLocalPlayer = true
            };

            AddWeaponResearchItems(_tree[ResearchItem.ResearchType.Weapon]);
        }

        /// <summary>
        /// Adds two Engine upgrades, SubTypes 2 and 3, with BuildCost rising from 7 to 10; both
        /// start unresearched and have a ResearchCost of 0. The newline escapes in Description
        /// split the text into display lines.
        /// </summary>
        private void AddBodyTypeResearchItems(ResearchItem root)
        {
            root.Children.Add(new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Engine,
                SubType = 2,
                ResearchCost = 0,
                DisplayTexture = "textures/controls/rtree/SimpleRobot",
                Model = Render.Sentinel.pathForBodyType(Render.BodyType.SimpleRobotBoostOne),
                Name = "Speed Boost I",
                Description = "A reasonable default chassis\nwith good all around capabilities\nand speed boost level one",
                ResearchedByLocalPlayer = false,
                BuildCost = 7
            });

            root.Children.Add(new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Engine,
                SubType = 3,
                ResearchCost = 0,
                DisplayTexture = "textures/controls/rtree/SimpleRobot",
                Model = Render.Sentinel.pathForBodyType(Render.BodyType.SimpleRobotBoostTwo),
                Name = "Speed Chassis Boost II",
                Description = "A reasonable default chassis\nwith good all around capabilities\nand speed boost level two",
                ResearchedByLocalPlayer = false,
                BuildCost = 10
            });
        }

        /// <summary>
        /// Adds two Body upgrades, SubTypes 2 and 3, with BuildCost 15 and 20; both start
        /// unresearched with a ResearchCost of 0.
        /// </summary>
        private void AddTorsoTypeResearchItems(ResearchItem root)
        {
            root.Children.Add(new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Body,
                SubType = 2,
                ResearchCost = 0,
                DisplayTexture = "textures/controls/rtree/headone",
                Model = Render.Sentinel.pathForTorsoType(Render.TorsoType.HeadOneBoostOne),
                Name = "Health Boost I",
                Description = "A good all rounder default\nchassis with upgraded\nresilience boost I",
                ResearchedByLocalPlayer = false,
                BuildCost = 15
            });

            root.Children.Add(new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Body,
                SubType = 3,
                ResearchCost = 0,
                DisplayTexture = "textures/controls/rtree/headone",
                Model = Render.Sentinel.pathForTorsoType(Render.TorsoType.HeadOneBoostTwo),
                Name = "Health Boost II",
                Description = "A good all rounder default\nchassis with upgraded\nresilience boost II",
                ResearchedByLocalPlayer = false,
                BuildCost = 20
            });
        }

        /// <summary>
        /// Adds four weapon children in the order Shell Thrower, Flame Thrower, Missile Launcher,
        /// Plasma Cannon, so Children follows this order rather than SubType order (6, 3, 2, 4).
        /// </summary>
        private void AddWeaponResearchItems(ResearchItem root)
        {
            // Shell Thrower starts researched even though its ResearchCost is 1.
            root.Children.Add(new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Weapon,
                SubType = 6,
                ResearchCost = 1,
                BuildCost = 3,
                DisplayTexture = "textures/ui/weapon_icon6",
                Model = Render.Sentinel.pathForWeaponType(Render.Weapon.WeaponType.ShellShort),
                Name = "Shell Thrower",
                Description = "A primitive ballistic gun\nwith rudimentary recoil\nsystem. Slow rate of\nfire with high damage.",
                ResearchedByLocalPlayer = true
            });

            root.Children.Add(new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Weapon,
                SubType = 3,
                ResearchCost = 4,
                BuildCost = 3,
                DisplayTexture = "textures/ui/weapon_icon3",
                Model = Render.Sentinel.pathForWeaponType(Render.Weapon.WeaponType.FlameThrower),
                Name = "Flame Thrower",
                Description = "Short range but highly destructive",
                ResearchedByLocalPlayer = false
            });

            root.Children.Add(new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Weapon,
                SubType = 2,
                ResearchCost = 4,
                BuildCost = 9,
                DisplayTexture = "textures/ui/weapon_icon2",
                Model = Render.Sentinel.pathForWeaponType(Render.Weapon.WeaponType.MissileLauncher),
                Name = "Missile Launcher",
                Description = "A multi-launcher missile\ntube. Prone to erratic\npaths. Very high damage.",
                ResearchedByLocalPlayer = false
            });

            // Plasma Cannon has the highest costs in the weapon tree: ResearchCost 8 and BuildCost
            // 15.
            root.Children.Add(new ResearchItem()
            {
                Type = ResearchItem.ResearchType.Weapon,
                SubType = 4,
                ResearchCost = 8,
                BuildCost = 15,
                DisplayTexture = "textures/ui/weapon_icon4",
                Model = Render.Sentinel.pathForWeaponType(Render.Weapon.WeaponType.Plasma),
                Name = "Plasma Cannon",
                Description = "A rapid fire device\nfor wanton destruction.",
                ResearchedByLocalPlayer = false
            });
        }
    }
}
