/*
 * Exposes two console variables that drive one shared libZPlay player: s_sounds starts or stops
 * playback, and s_volume sets the master volume. The static constructor creates the player and a
 * class instance, then registers that instance with ConsoleSystem so the bindings exist.
 */
using Prirerix.Systems;
using SharpDX;

namespace Prirerix.Player
{
    class SoundPlayer
    {
        static SoundPlayer instance;
        private static int sounds;

        [ConsoleVariable("s_sounds")]
        public static int Sounds
        {
            get { return sounds; }
            set
            {
                // Only a changed value reaches the player, so setting 0 while the field is still
                // at its initial 0 does not stop playback.
                if (sounds != value)
                {
                    sounds = value;
                    ChangePlayerState(value);
                }
            }
        }

        private static int soundVolume;

        [ConsoleVariable("s_volume")]
        public static int SoundVolume
        {
            get { return soundVolume; }
            set
            {
                if (soundVolume != value)
                {
                    soundVolume = value;
                    ChangeVolume(value);
                }
            }
        }

        public static libZPlay.ZPlay soundPlayer;
        static SoundPlayer()
        {
            soundPlayer = new libZPlay.ZPlay();
            instance = new SoundPlayer();

            ConsoleSystem.SetBindings(instance);
        }

        public static void ChangeVolume(int value)
        {
            // The same value is used for the left and right channels.
            soundPlayer.SetMasterVolume(value, value);
        }

        public static void ChangePlayerState(int value)
        {
            // Zero stops playback; any other value, negative ones included, starts it.
            if (value == 0)
            {
                soundPlayer.StopPlayback();
            }
            else
            {
                soundPlayer.StartPlayback();
            }
        }
    }
}
