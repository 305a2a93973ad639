// Stand-in for libZPlay (its libzplay.dll is not served anywhere, and there is no sound device here): a player that keeps its state and answers from it, decoding nothing.
using System.IO;

namespace libZPlay
{
    public enum TStreamFormat
    {
        sfUnknown = 0,
        sfMp3 = 1,
        sfOgg = 2,
        sfWav = 3,
        sfPCM = 4,
        sfFLAC = 5,
        sfFLACOgg = 6,
        sfAC3 = 7,
        sfAacADTS = 8,
        sfWaveIn = 9,
        sfAutodetect = 1000
    }

    public enum TTimeFormat
    {
        tfMillisecond = 1,
        tfSecond = 2,
        tfHMS = 4,
        tfSamples = 8
    }

    public enum TSeekMethod
    {
        smFromBeginning = 1,
        smFromEnd = 2,
        smFromCurrentForward = 4,
        smFromCurrentBackward = 8
    }

    public struct TStreamTime
    {
        public uint ms;
    }

    public struct TStreamStatus
    {
        public bool fPlay;
    }

    public class ZPlay
    {
        private string fileName;
        private bool playing;
        private int playerLeft = 100;
        private int playerRight = 100;
        private int masterLeft = 100;
        private int masterRight = 100;

        /// <summary>Succeeds only for a file that exists.</summary>
        public bool OpenFile(string fileName, TStreamFormat format)
        {
            // The format argument is ignored and the file is never read, so any existing file
            // opens, where libZPlay would fail on one it cannot decode.
            if (!File.Exists(fileName))
            {
                return false;
            }
            this.fileName = fileName;
            playing = false;
            return true;
        }

        public bool StartPlayback()
        {
            if (fileName == null)
            {
                return false;
            }
            playing = true;
            return true;
        }

        public bool StopPlayback()
        {
            playing = false;
            return true;
        }

        /// <summary>Accepted from the beginning while a file is open; nothing plays, so there is no position to keep.</summary>
        public bool Seek(TTimeFormat timeFormat, ref TStreamTime time, TSeekMethod method)
        {
            return fileName != null && method == TSeekMethod.smFromBeginning;
        }

        public bool SetPlayerVolume(int leftVolume, int rightVolume)
        {
            playerLeft = leftVolume;
            playerRight = rightVolume;
            return true;
        }

        public bool SetMasterVolume(int leftVolume, int rightVolume)
        {
            masterLeft = leftVolume;
            masterRight = rightVolume;
            return true;
        }

        public void GetStatus(ref TStreamStatus status)
        {
            // Stays true from StartPlayback until StopPlayback or the next OpenFile, since nothing
            // ever reaches its end here, unlike libZPlay, where fPlay turns false once the stream
            // finishes.
            status.fPlay = playing;
        }

        public void GetPlayerVolume(ref int leftVolume, ref int rightVolume)
        {
            leftVolume = playerLeft;
            rightVolume = playerRight;
        }

        public void GetMasterVolume(ref int leftVolume, ref int rightVolume)
        {
            leftVolume = masterLeft;
            rightVolume = masterRight;
        }
    }
}
