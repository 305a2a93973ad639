/*
 * Checks the sound player once the shared demo run has set it up. It must be playing the song from
 * data/music under the program's folder, at a player volume of 70 on both channels. Console
 * commands issued afterwards must also reach it: s_volume sets the master volume and s_sounds 0
 * stops playback.
 */
using System;
using System.IO;
using libZPlay;
using Prirerix.Player;
using Prirerix.Systems;
using Xunit;

namespace Prirerix.Tests
{
    public class MusicTests
    {
        [Fact]
        public void PlaysTheSongAtTheConfiguredVolumeAndFollowsLaterSettings()
        {
            var demo = Shared.Demo;
            var player = SoundPlayer.soundPlayer;
            var status = new TStreamStatus();
            int left = 0, right = 0;

            player.GetStatus(ref status);
            Assert.True(status.fPlay);
            player.GetPlayerVolume(ref left, ref right);
            Assert.Equal(new[] { 70, 70 }, new[] { left, right });
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "music", "javuridemo_26.ogg"), Shared.Get<string>(player, "fileName"));

            // SoundPlayer.soundPlayer and the console settings are shared by the whole test run,
            // so the finally puts back volume 70 and sounds on even when an assertion fails.
            try
            {
                ConsoleSystem.Execute("s_volume 40");
                player.GetMasterVolume(ref left, ref right);
                Assert.Equal(new[] { 40, 40 }, new[] { left, right });

                ConsoleSystem.Execute("s_sounds 0");
                player.GetStatus(ref status);
                Assert.False(status.fPlay);
            }
            finally
            {
                ConsoleSystem.Execute("s_volume 70");
                ConsoleSystem.Execute("s_sounds 1");
            }
        }
    }
}
