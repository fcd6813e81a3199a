using System;
using MultiTerrain.Log;

namespace TerrainTest
{
#if WINDOWS || XBOX

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            var gamerServices = UseGamerServices.Use;
            foreach (var arg in args)
            {
                if (arg == "-nogamer")
                {
                    gamerServices = UseGamerServices.DoNotUse;
                }
            }
            if (System.Diagnostics.Debugger.IsAttached)
            {
                using (SentinelGame game = new SentinelGame(gamerServices))
                {
                    game.Run();
                }
            }
            else
            try
            {
                using (SentinelGame game = new SentinelGame(gamerServices))
                {
                    game.Run();
                }
            }
            catch(Exception exc)
            {
                using(var game = new ErrorReporting.ExceptionGame(exc))
                {
                    game.Run();
                }
            }

        }
    }
#endif
}
