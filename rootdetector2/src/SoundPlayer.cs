/*
 * Loads two WAV sounds from the assembly's embedded resources and plays them on request without
 * waiting for them to finish. LoadSounds must run first: until then the players are null and the
 * play methods do nothing. A failing playback is only logged.
 */
using System;
using Zennorio.Log;

namespace rootdetector2
{
    /// <summary>
    /// The two dings of the times list (embedded WAV files), played without blocking the caller.
    /// </summary>
    internal static class SoundPlayer
    {
        private static System.Media.SoundPlayer ding;
        private static System.Media.SoundPlayer dingHigh;

        public static void LoadSounds()
        {
            ding = Load("ding.wav");
            dingHigh = Load("ding_high.wav");
        }

        private static System.Media.SoundPlayer Load(string name)
        {
            // The resource name is the namespace, the Sounds folder and the file name; Load reads
            // the sound now rather than at the first Play.
            var player = new System.Media.SoundPlayer(typeof(SoundPlayer).Assembly.GetManifestResourceStream("rootdetector2.Sounds." + name));
            player.Load();
            return player;
        }

        public static void BeginPlayDing() => BeginPlay(ding);

        public static void BeginPlayDingHigh() => BeginPlay(dingHigh);

        private static void BeginPlay(System.Media.SoundPlayer player)
        {
            try
            {
                // Play returns at once while the sound plays; a null player is skipped.
                player?.Play();
            }
            catch (Exception ex)
            {
                FLog.Warn("Failed to play sound!", ex);
            }
        }
    }
}
