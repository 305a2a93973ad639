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
        public uint sec;
        public uint ms;
        public uint samples;
    }

    public struct TStreamStatus
    {
        public bool fPlay;
    }

    public class ZPlay
    {
        private string fileName;
        private bool playing;
        private uint position;
        private int playerLeft = 100;
        private int playerRight = 100;
        private int masterLeft = 100;
        private int masterRight = 100;

        /// <summary>Succeeds only for a file that exists.</summary>
        public bool OpenFile(string fileName, TStreamFormat format)
        {
            if (!File.Exists(fileName))
            {
                return false;
            }
            this.fileName = fileName;
            playing = false;
            position = 0;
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

        /// <summary>Keeps the position, given in milliseconds or seconds from the beginning; false when no file is open.</summary>
        public bool Seek(TTimeFormat timeFormat, ref TStreamTime time, TSeekMethod method)
        {
            if (fileName == null || method != TSeekMethod.smFromBeginning)
            {
                return false;
            }
            switch (timeFormat)
            {
                case TTimeFormat.tfMillisecond:
                    position = time.ms;
                    return true;
                case TTimeFormat.tfSecond:
                    position = time.sec * 1000;
                    return true;
                default:
                    return false;
            }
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

        /// <summary>The kept position (it does not advance: nothing plays).</summary>
        public void GetPosition(ref TStreamTime time)
        {
            time.ms = position;
            time.sec = position / 1000;
            time.samples = 0;
        }
    }
}
