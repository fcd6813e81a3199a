// Stand-in for XNA 4.0's Microsoft.Xna.Framework.GamerServices, which MonoGame lacks: a plain local
// sign-in and billing replacement written from the game's calls. One local profile signs in on
// PlayerIndex.One when the component starts; nobody is signed in to the online service, nobody may
// purchase, and the game stays in trial mode (unpaid).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        static readonly List<SignedInGamer> _signedIn = new List<SignedInGamer>();

        public static SignedInGamerCollection SignedInGamers
        {
            get { return new SignedInGamerCollection(_signedIn); }
        }

        public string Gamertag { get; protected set; }

        internal static void SignIn(SignedInGamer gamer)
        {
            _signedIn.Add(gamer);
            SignedInGamer.RaiseSignedIn(gamer);
        }

        internal static void SignOutAll()
        {
            _signedIn.Clear();
        }
    }

    public sealed class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;

        internal SignedInGamer(string gamertag, PlayerIndex playerIndex)
        {
            Gamertag = gamertag;
            PlayerIndex = playerIndex;
            Privileges = new GamerPrivileges();
        }

        public PlayerIndex PlayerIndex { get; private set; }

        public bool IsSignedInToLive
        {
            get { return false; }
        }

        public GamerPrivileges Privileges { get; private set; }

        internal static void RaiseSignedIn(SignedInGamer gamer)
        {
            if (SignedIn != null)
                SignedIn(null, new SignedInEventArgs());
        }
    }

    public sealed class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> gamers)
            : base(new List<SignedInGamer>(gamers))
        {
        }
    }

    public sealed class GamerPrivileges
    {
        public bool AllowPurchaseContent
        {
            get { return false; }
        }
    }

    public class SignedInEventArgs : EventArgs
    {
    }

    public static class Guide
    {
        static bool _isTrialMode = true;

        public static bool IsVisible
        {
            get { return false; }
        }

        public static bool IsTrialMode
        {
            get { return _isTrialMode; }
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
        }
    }

    /// <summary>
    /// Signs the local profile in on PlayerIndex.One when the game initializes its components, and
    /// signs everybody out when the game is disposed.
    /// </summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game)
            : base(game)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            Gamer.SignIn(new SignedInGamer(Environment.UserName, PlayerIndex.One));
        }

        protected override void Dispose(bool disposing)
        {
            Gamer.SignOutAll();
            base.Dispose(disposing);
        }
    }
}
