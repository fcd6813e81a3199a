/*
 * Keeps one shared manager that binds to a player's storage device. It writes and reads XML saved
 * games and an options file in a single storage container, and holds the boolean and integer story
 * variables that every save carries. Control starts when a gamer signs in: if no device is bound,
 * the selector is shown, and its callback binds the device, reads every save into an in-memory
 * list and applies the saved volumes. Saving copies the current variable pools into the save
 * object before serializing it, then appends it to the list so the per-gamer queries see it
 * without re-reading. Signing out drops the device and empties both pools.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Storage;
using System.Xml.Serialization;
using System.IO;
using System.Globalization;

namespace MultiTerrain.Log
{
    public class StorageManager : IDisposable
    {
        /// <summary>
        /// Set only by CreateInstance; Instance returns null until that has run.
        /// </summary>
        static StorageManager _instance;
        private StorageDevice _storageDevice;
        private PlayerIndex _player;
        /// <summary>
        /// Holds the saves read from the container plus those written this session. It stays null
        /// until a device has been bound through the selector callback, and the per-gamer queries
        /// return null while it is.
        /// </summary>
        List<SaveGameData> _savedGames;
        /// <summary>
        /// Story flags keyed by name; persistGame splits them into the save's true and false name
        /// lists.
        /// </summary>
        private Dictionary<string, bool> _globalVariable;
        private Dictionary<string, int> _globalIntegerVariable;
        private bool _useGamerServices;

        public PlayerIndex Player
        {
            get { return _player; }
            set
            {
                _player = value;
                // Subscribes to sign-in events so that a device is requested as soon as a gamer
                // signs in.
                Microsoft.Xna.Framework.GamerServices.SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            }
        }

        /// <summary>
        /// Unbinds the device, so later saves and option writes are skipped. It also replaces the
        /// variable pools with empty ones, so no flags carry over to the next gamer.
        /// </summary>
        public void playerSignedOut()
        {
            _storageDevice = null;
            createNewGlobalVariablePool();
        }

        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            // Prompts only when nothing is bound yet; an already bound device is kept across
            // sign-ins.
            if (!HasStorageDevice())
                StorageManager.Instance().BeginShowSelector();
        }

        public static StorageManager Instance()
        {
            return _instance;
        }

        /// <summary>
        /// Must run before Instance is used. Calling it again replaces the manager, losing its
        /// device, saves and variables.
        /// </summary>
        public static void CreateInstance(UseGamerServices ugs)
        {
            _instance = new StorageManager(ugs);
        }

        private StorageManager(UseGamerServices ugs)
        {
            _useGamerServices = (ugs == UseGamerServices.Use);
            createNewGlobalVariablePool();
        }

        /// <summary>
        /// Starts both pools empty; reading a name before it is set then throws from the dictionary
        /// indexer.
        /// </summary>
        public void createNewGlobalVariablePool() {
            _globalVariable = new Dictionary<string, bool>(10);
            _globalIntegerVariable = new Dictionary<string, int>(10);
        }

        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        /// <summary>
        /// The selector finishes asynchronously in ShowStorageCallback, with this manager passed as
        /// the state object. Any exception from starting it is swallowed, leaving no device bound.
        /// </summary>
        public void BeginShowSelector()
        {
            try
            {
                StorageDevice.BeginShowSelector(new AsyncCallback(ShowStorageCallback), this);
            }
            catch
            {
            }
        }

        public bool HasStorageDevice()
        {
            return (_storageDevice != null);
        }

        /// <summary>
        /// Finds the signed-in gamer whose controller index equals Player; returns null when none
        /// matches or the enumeration throws.
        /// </summary>
        public Microsoft.Xna.Framework.GamerServices.SignedInGamer getSignedInGamer()
        {
            try
            {
                foreach (Microsoft.Xna.Framework.GamerServices.SignedInGamer sig in Microsoft.Xna.Framework.GamerServices.SignedInGamer.SignedInGamers)
                {
                    if (sig.PlayerIndex == _player)
                    {
                        return sig;
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        public enum SaveType
        {
            Autosave,
            UserSave
        }
        #region Save games

        /// <summary>
        /// Writes a save and returns the file name it chose. Autosaves always reuse one name, so
        /// each replaces the last. User saves get a name stamped with the local time to the second,
        /// so two saves in the same second share a file. With no device the name is still returned
        /// but nothing is written, and any failure while writing is absorbed the same way.
        /// </summary>
        public string persistGame(SaveGameData saveGame, StorageManager.SaveType saveType)
        {
            String filename;

            if(saveType == StorageManager.SaveType.Autosave) {
                filename = "autosave.sav";
            } else {
                filename = String.Format("OuterRim-{0}.sav", DateTime.Now.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture));
            }
            if (_storageDevice == null)
                return filename;

            try
            {
                using (StorageContainer container = OpenContainer(_storageDevice, "OuterRimStorage"))
                {
                    // Stamped onto the object before serializing, so the stored XML and the cached
                    // copy carry the same name and time.
                    saveGame.Filename = filename;
                    saveGame.SaveTime = DateTime.Now;

                    // Each flag lands in exactly one of the two lists, according to its current
                    // value.
                    foreach (KeyValuePair<String, bool> global in _globalVariable)
                    {
                        if (global.Value)
                        {
                            saveGame.SetVariablesToTrue.Add(global.Key);
                        }
                        else
                        {
                            saveGame.SetVariablesToFalse.Add(global.Key);
                        }
                    }

                    foreach (KeyValuePair<String, int> global in _globalIntegerVariable)
                    {
                        saveGame.SetIntegerVariableValues.Add(global.Key, global.Value);
                    }

                    using (Stream stream = container.OpenFile(filename, FileMode.Create))
                    {
                        // The extra types are passed so that objects of these types inside the
                        // save can be written; the reader in enumerateSavedGames passes the same
                        // list so files round-trip.
                        XmlSerializer serializer = new XmlSerializer(typeof(SaveGameData), new Type[] { typeof(RaceSaveGameData), typeof(PieceSaveGameData), 
                            typeof(PieceUpgradeSaveGameData), typeof(PieceUpgradeSaveGameData), typeof(BuildQueueEntrySaveGameData), typeof(BuildQueueUpgradeEntrySaveGameData) });
                        serializer.Serialize(stream, saveGame);
                        // Added to the in-memory list only after Serialize returns, so a save that
                        // failed to write is not listed; it replaces the entry of the file it overwrote.
                        _savedGames.RemoveAll(sg => sg.Filename == filename);
                        _savedGames.Add(saveGame);
                    }
                }
            }
            catch (Exception)
            {
            }
            return filename;
        }

        /// <summary>
        /// Turns the asynchronous open into a blocking call by waiting on the handle. It returns
        /// null when opening fails, in which case the callers' first use of the container throws
        /// inside their own catch.
        /// </summary>
        private static StorageContainer OpenContainer(StorageDevice storageDevice, string saveGameName)
        {
    
            try
            {
                IAsyncResult result = storageDevice.BeginOpenContainer(saveGameName,
                    null, null);

                // Wait for the WaitHandle to become signaled.
                result.AsyncWaitHandle.WaitOne();

                StorageContainer container = storageDevice.EndOpenContainer(result);


                // Close the wait handle.
                result.AsyncWaitHandle.Close();

                return container;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Runs when the selector closes: binds the chosen device, then loads the save list and the
        /// options from it, both of which need the device. If EndShowSelector throws, the device
        /// stays as it was.
        /// </summary>
        public static void ShowStorageCallback(IAsyncResult state)
        {
            if ((state != null) && (state.IsCompleted))
            {
                try
                {
                    StorageManager sm = (StorageManager)state.AsyncState;
                    sm._storageDevice = StorageDevice.EndShowSelector(state);
                    sm.enumerateSavedGames();
                    sm.loadOptions();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Rebuilds the save list from scratch on each call, so saves recorded earlier are replaced
        /// by what the container holds.
        /// </summary>
        private void enumerateSavedGames()
        {
            _savedGames = new List<SaveGameData>(10);
            try
            {
                using (StorageContainer container = OpenContainer(_storageDevice, "OuterRimStorage"))
                {
                    String[] filenames = container.GetFileNames();
                    foreach (String filename in filenames)
                    {
                        System.Console.WriteLine("Saved game name {0}", filename);

                        // Keeps only names ending in .sav; the length test guards Substring, and
                        // this filter also skips the options file.
                        if (filename.Length > 4)
                        {
                            if (filename.Substring(filename.Length - 4, 4) == ".sav")
                            {
                                // A file whose XML cannot be read is logged and skipped, so one
                                // bad save does not hide the others.
                                try
                                {
                                    using (Stream stream = container.OpenFile(filename, FileMode.Open))
                                    {
                                        XmlSerializer serializer = new XmlSerializer(typeof(SaveGameData), new Type[] { typeof(RaceSaveGameData), typeof(PieceSaveGameData), 
                                            typeof(PieceUpgradeSaveGameData), typeof(PieceUpgradeSaveGameData), typeof(BuildQueueEntrySaveGameData), typeof(BuildQueueUpgradeEntrySaveGameData) });
                                        SaveGameData savedGame = new SaveGameData();
                                        savedGame = (SaveGameData)serializer.Deserialize(stream);
                                        _savedGames.Add(savedGame);
                                    }
                                }
                                catch (InvalidOperationException i)
                                {
                                    System.Console.WriteLine("Error in the XML {0}", i.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the last entry after sorting the signed-in gamer's saves with the recency
        /// comparer. It returns null when the list was never loaded, nobody is signed in on
        /// Player's index, or the gamer has no saves.
        /// </summary>
        public SaveGameData latestSignedInPlayerGame()
        {
            if (_savedGames == null )
            {
                return null;
            }

            List<SaveGameData> potential = new List<SaveGameData>();

            Microsoft.Xna.Framework.GamerServices.SignedInGamer gamer = getSignedInGamer();
            if (gamer == null)
            {
                return null;
            }

            foreach (SaveGameData sg in _savedGames)
            {
                // Saves are matched to gamers by the tag stored inside them, not by file name.
                if (sg.PlayerTag == gamer.Gamertag)
                {
                    potential.Add(sg);
                }
            }
            if (potential.Count == 0)
            {
                return null;
            }
            potential.Sort(new SaveGameDataRecentComparer());

            return potential.Last();    // Returns most recent
        }

        /// <summary>
        /// Uses the same filter and sort as latestSignedInPlayerGame, then reverses the order, so
        /// the first entry here is the one that method returns. Gives null rather than an empty
        /// list when nothing matches.
        /// </summary>
        public List<SaveGameData> signedInGamerSavedGames()
        {
            if (_savedGames == null)
            {
                return null;
            }

            List<SaveGameData> potential = new List<SaveGameData>();

            Microsoft.Xna.Framework.GamerServices.SignedInGamer gamer = getSignedInGamer();
            if (gamer == null)
            {
                return null;
            }
            foreach (SaveGameData sg in _savedGames)
            {
                if (sg.PlayerTag == gamer.Gamertag)
                {
                    potential.Add(sg);
                }
            }
            if (potential.Count == 0)
            {
                return null;
            }
            potential.Sort(new SaveGameDataRecentComparer());
            potential.Reverse();

            return potential;
        }
        #endregion

        #region Global variables
        /// <summary>
        /// Throws KeyNotFoundException for a name never set or added since the pool was last reset.
        /// </summary>
        public bool globalVariable(String p)
        {
            return _globalVariable[p];

        }
        /// <summary>
        /// The indexer adds a missing name or overwrites an existing one.
        /// </summary>
        public void setGlobalVariable(String p, bool newValue)
        {
            _globalVariable[p] = newValue;
        }

        public void setGlobalIntegerVariable(String p, int newValue)
        {

            _globalIntegerVariable[p] = newValue;
        }

        public int globalIntegerVariable(String p)
        {
            return _globalIntegerVariable[p];
        }

        /// <summary>
        /// Either branch leaves name mapped to value, the same end state as setGlobalVariable.
        /// </summary>
        public void checkAndAddGlobalVariableToPool(String name, bool value)
        {
            if (_globalVariable.ContainsKey(name))
            {
                setGlobalVariable(name, value);
            }
            else
            {
                _globalVariable.Add(name, value);
            }
        }
        #endregion

        #region Options
        /// <summary>
        /// Applies only the music and effects volumes from the options file. When no device is
        /// bound, the file is absent or reading fails, the current volumes stay.
        /// </summary>
        public void loadOptions()
        {
            if (_storageDevice == null)
                return;

            try
            {
                using (StorageContainer container = OpenContainer(_storageDevice, "OuterRimStorage"))
                {
                    String filename = "OuterRimOptions.opt";

                    if (container.FileExists(filename))
                    {
                        using (Stream stream = container.OpenFile(filename, FileMode.Open))
                        {
                            XmlSerializer serializer = new XmlSerializer(typeof(OptionsData));
                            OptionsData options = new OptionsData();
                            options = (OptionsData)serializer.Deserialize(stream);

                            TomlinCraftEngine.Sound.SoundManager.Instance().MusicVolume(options.MusicVolume);
                            TomlinCraftEngine.Sound.SoundManager.Instance().SfxVolume(options.SfxVolume);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites any earlier options file; nothing is written without a bound device.
        /// </summary>
        public void persistOptions(OptionsData options)
        {
            if (_storageDevice == null)
                return;
            try
            {
                using (StorageContainer container = OpenContainer(_storageDevice, "OuterRimStorage"))
                {
                    using (Stream stream = container.OpenFile("OuterRimOptions.opt", FileMode.Create))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(OptionsData));
                        serializer.Serialize(stream, options);
                    }
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
