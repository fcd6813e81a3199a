// Stand-in for XNA 4.0's Microsoft.Xna.Framework.Storage, which MonoGame lacks: a small working
// replacement written from the game's calls. The selector completes at once with a device over a
// per-user folder (or the folder named by XNA_STORAGE_ROOT); a container is a sub-folder of it.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Microsoft.Xna.Framework.Storage
{
    /// <summary>
    /// Completes the selector and container requests at once, calling the callback before
    /// returning, and backs each container with a folder under the device root.
    /// </summary>
    public sealed class StorageDevice
    {
        readonly string _root;

        StorageDevice(string root)
        {
            _root = root;
        }

        public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
        {
            return Complete(callback, state);
        }

        public static StorageDevice EndShowSelector(IAsyncResult result)
        {
            string root = Environment.GetEnvironmentVariable("XNA_STORAGE_ROOT");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    Assembly.GetEntryAssembly().GetName().Name);
            return new StorageDevice(root);
        }

        public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
        {
            return Complete(callback, new StorageContainer(Path.Combine(_root, displayName)));
        }

        public StorageContainer EndOpenContainer(IAsyncResult result)
        {
            return (StorageContainer)result.AsyncState;
        }

        static IAsyncResult Complete(AsyncCallback callback, object state)
        {
            IAsyncResult result = new CompletedResult(state);
            if (callback != null)
                callback(result);
            return result;
        }

        sealed class CompletedResult : IAsyncResult
        {
            public CompletedResult(object state)
            {
                AsyncState = state;
                AsyncWaitHandle = new ManualResetEvent(true);
            }

            public object AsyncState { get; private set; }
            public WaitHandle AsyncWaitHandle { get; private set; }
            public bool CompletedSynchronously { get { return true; } }
            public bool IsCompleted { get { return true; } }
        }
    }

    public sealed class StorageContainer : IDisposable
    {
        readonly string _folder;

        internal StorageContainer(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        public string[] GetFileNames()
        {
            return Array.ConvertAll(Directory.GetFiles(_folder), Path.GetFileName);
        }

        public bool FileExists(string file)
        {
            return File.Exists(Path.Combine(_folder, file));
        }

        public Stream OpenFile(string file, FileMode fileMode)
        {
            return File.Open(Path.Combine(_folder, file), fileMode);
        }

        /// <summary>
        /// Does nothing here, whereas in XNA disposing a container commits its changes.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
