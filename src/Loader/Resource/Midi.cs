/*
 * Parses a Standard MIDI File into tracks of notes, each with a start time, end time, channel and
 * key. The constructor reads the header, derives timeFactor from the time division, then reads
 * every track chunk in turn from the same reader, which is disposed when the constructor ends.
 * GetTrackInfo walks each event, using readVariableLengthValue for delta times and lengths and
 * Read for big-endian fields; it pairs note offs with stored note on times and skips other events
 * by their sizes. timeFactor is shared by all tracks: tempo events overwrite it and it is not
 * reset between tracks, so a tempo from one track carries into the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace Prirerix.Loader.Resource {
    public class Midi {

        public struct MidiHeader {
            public string chunkID;
            public uint chunkSize;
            public ushort format;
            public ushort numberOfTracks;
            public ushort timeDivision;
        }


        /// <summary>
        /// Start and end are in the units currentTime uses in GetTrackInfo: raw ticks while
        /// timeFactor is still 1, milliseconds once an SMPTE division or a tempo event has set it.
        /// </summary>
        public struct Note {
            public uint start;
            public uint end;
            public byte channel;
            public byte key;
        }

        public struct Track {
            public int index;
            public List<Note> notes;
        }

        public Track[] tracks;
        /// <summary>
        /// Multiplier from ticks to milliseconds applied to each delta time; it starts at 1, is set
        /// from an SMPTE division, and is replaced by every tempo meta event.
        /// </summary>
        private float timeFactor;
        private ushort ticksPerBeat;

        public Midi(string filename) {
            using BinaryReader br = new BinaryReader(new FileStream(filename, FileMode.Open));

            MidiHeader header = GetHeaderInfo(br);

            ticksPerBeat = 120;
            timeFactor = 1;

            // Bit 15 set means SMPTE timing: the high byte holds minus the frames per second and
            // the low byte the ticks per frame. For 0xE728, 0xE7 as sbyte is -25, giving 25 fps,
            // and 0x28 is 40 ticks per frame, so timeFactor = 1000 / (25 * 40) = 1 ms per tick.
            if ((header.timeDivision & (1 << 15)) != 0) {
                byte framesPerSecond = (byte)-(sbyte)(header.timeDivision >> 8);
                byte ticksPerFrame = (byte)((header.timeDivision & 0x00FF));
                timeFactor = 1000f / (framesPerSecond * ticksPerFrame);
            }
            else {
                ticksPerBeat = (ushort)(header.timeDivision & ~(1 << 15));
            }

            tracks = new Track[header.numberOfTracks];
            // Tracks are read back to back from the same stream, so each call must leave the
            // reader at the end of its own chunk.
            for (int i = 0; i < header.numberOfTracks; ++i) {
                tracks[i] = GetTrackInfo(br, i);
            }
        }

        private MidiHeader GetHeaderInfo(BinaryReader br) {
            return new MidiHeader {
                chunkID = Read<string>(br, 4),
                chunkSize = Read<uint>(br),
                format = Read<ushort>(br),
                numberOfTracks = Read<ushort>(br),
                timeDivision = Read<ushort>(br)
            };
        }

        private Track GetTrackInfo(BinaryReader br, int index) {
            // Start time of the latest note on for each of 16 channels and 128 keys; a second note
            // on for the same key overwrites the first, and a note off with no earlier note on
            // takes start 0.
            uint[,] activeNoteStarts = new uint[16, 128];
            Track track = new Track();
            track.notes = new List<Note>();
            track.index = index;

            string chunkID = Read<string>(br, 4);
            uint chunkSize = Read<uint>(br);
            uint currentTime = 0;
            byte runningStatus = 0;

            //read song from position to position + chunkSize
            long startPos = br.BaseStream.Position;
            // chunkSize counts the bytes after the size field, so the loop stops at the end of
            // this track's chunk.
            long endPos = startPos + chunkSize;
            while (br.BaseStream.Position < endPos) {
                /*
                 * Meta events: FF
                 * Sysex events: F0
                 * Sysex events continuation: F7
                 * MIDI Events: 0xzx - x is the channel, z is the event described by:
                 * 8: Note off: 2 bytes
                 * 9: Note on: 2 bytes
                 * A: Polyphonic pressure: 2 bytes
                 * B: Control/Mode change: 2 bytes
                 * C: Program change: 1 byte
                 * D: Channel Pressure: 1 byte
                 * E: Pitch bend: 2 bytes
                 * F: reset
                 */

                // read next event
                uint deltaTime = readVariableLengthValue(br);
                byte eventType = Read<byte>(br);
                // The delta is scaled with the timeFactor in force before this event, so a tempo
                // change only affects later deltas; the fraction of each scaled delta is dropped
                // before it is added.
                currentTime += (uint)(deltaTime * timeFactor);
                if (eventType < 0x80) {
                    // running status: the last MIDI event's status byte is left out, this is its first data byte
                    eventType = runningStatus;
                    // Stepping back one byte lets the branches below read this byte again as the
                    // first data byte.
                    br.BaseStream.Seek(-1, SeekOrigin.Current);
                }
                else if (eventType < 0xF0) {
                    runningStatus = eventType;
                }

                if (eventType == 0xFF) {
                    // FF: Meta event
                    byte type = Read<byte>(br); // Meta event type
                    uint length = readVariableLengthValue(br);
                    if (type == 0x51) {
                        // Tempo change = ms/tick/(ticks/beat) = ms/beat/(ticks/beat)
                        uint microsecondsPerBeat = (uint)Read<byte>(br) << 16 | (uint)Read<byte>(br) << 08 | Read<byte>(br);
                        // For 500000 microseconds per beat and 480 ticks per beat this gives
                        // 500000 / 480000 ≈ 1.04 ms per tick.
                        timeFactor = (float)microsecondsPerBeat / (ticksPerBeat * 1000);
                    }
                    else {
                        //not important for now
                        br.BaseStream.Seek(length, SeekOrigin.Current);
                    }
                }
                else if (eventType == 0xF0) {
                    // F0: Sysex event
                    uint length = readVariableLengthValue(br);
                    br.BaseStream.Seek(length, SeekOrigin.Current);
                }
                else if (eventType == 0xF7) {
                    // F7: Continue sysex event
                    uint length = readVariableLengthValue(br);
                    br.BaseStream.Seek(length, SeekOrigin.Current);
                }
                else {
                    // Midi event
                    byte eventID = (byte)((eventType & 0xF0) >> 4);
                    byte channel = (byte)(eventType & 0x0F);
                    if (eventID == 0x9) {
                        // a note on with velocity 0 is a note off
                        if (br.ReadBytes(2)[1] == 0) eventID = 0x8;
                        // Both peeked bytes are put back so the note on or note off branch below
                        // reads key and velocity itself.
                        br.BaseStream.Seek(-2, SeekOrigin.Current);
                    }

                    if (eventID == 0xC || eventID == 0xD) {
                        //Program change or Channel Pressure are 1 byte
                        Read<byte>(br);
                    }
                    else if (eventID == 0xE) {
                        //Pitch Bend are more than one byte
                        Read<byte>(br);
                        Read<byte>(br);
                    }
                    else if (eventID == 0x9) {
                        //Note On: Notekey, velocity
                        byte noteKey = Read<byte>(br);
                        Read<byte>(br);
                        //currentTime = time
                        //noteKey = key
                        //channel = channel
                        activeNoteStarts[channel, noteKey] = currentTime;
                    }
                    else if (eventID == 0x8) {
                        //Note off: Notekey, velocity
                        //currentTime = time
                        //noteKey = key
                        //channel = channel
                        byte noteKey = Read<byte>(br);
                        Read<byte>(br);
                        Note note = new Note();
                        // Pairs with the stored note on time for this channel and key; the entry
                        // is not cleared, so it stays until the next note on for that key.
                        note.start = activeNoteStarts[channel, noteKey];
                        note.end = currentTime;
                        note.channel = channel;
                        note.key = noteKey;
                        track.notes.Add(note);

                    }
                    else {
                        //Note Key and velocity or Polyphonic pressure, control change, pitch bend
                        Read<byte>(br);
                        Read<byte>(br);
                    }
                }
            }
            return track;
        }

        /// <summary>
        /// Reads a MIDI variable-length number: each byte adds its low 7 bits and a set high bit
        /// means another byte follows. Bytes 0x81 0x48 give (1 &lt;&lt; 7) | 0x48 = 200.
        /// </summary>
        private uint readVariableLengthValue(BinaryReader br) {
            uint value = 0;

            int numBytesRead = 0;
            byte b;
            do {
                b = Read<byte>(br);
                value = (value << 7) | (uint)(b & 0x7F);
                numBytesRead++;
            }
            while ((b & 0x80) != 0);

            return value;
        }

        /// <summary>
        /// Reads count bytes, or the marshalled size of T when count is -1, so strings need an
        /// explicit count. Numbers are stored big-endian in the file; reversing the bytes puts them
        /// in the order BitConverter reads on a little-endian machine. Types other than those
        /// listed throw ArgumentException.
        /// </summary>
        private T Read<T>(BinaryReader br, int count = -1) {
            var type = typeof(T);

            if (count == -1)
                count = Marshal.SizeOf(type);

            var data = br.ReadBytes(count);

            object value = null;
            if (type == typeof(string)) {
                value = Encoding.ASCII.GetString(data);
            }
            else if (type == typeof(byte[])) {
                value = data.Reverse().ToArray();
            }
            else {
                var reversedData = data.Reverse().ToArray();
                if (type == typeof(byte)) {
                    value = reversedData[0];
                }
                else if (type == typeof(int)) {
                    value = BitConverter.ToInt32(reversedData, 0);
                }
                else if (type == typeof(uint)) {
                    value = BitConverter.ToUInt32(reversedData, 0);
                }
                else if (type == typeof(short)) {
                    value = BitConverter.ToInt16(reversedData, 0);
                }
                else if (type == typeof(ushort)) {
                    value = BitConverter.ToUInt16(reversedData, 0);
                }
                else if (type == typeof(float)) {
                    value = BitConverter.ToSingle(reversedData, 0);
                }
                else if (type == typeof(double)) {
                    value = BitConverter.ToDouble(reversedData, 0);
                }
                else {
                    throw new ArgumentException("Unsupported datatype");
                }
            }

            return (T)value;
        }





    }
}
