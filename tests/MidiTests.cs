using System.Collections.Generic;
using System.IO;
using System.Linq;
using Prirerix.Loader.Resource;
using Prirerix.Player;
using Xunit;

namespace Prirerix.Tests
{
    public class MidiTests
    {
        static byte[] BigEndian(uint value, int bytes)
        {
            // Most significant byte first, as MIDI stores numbers: 0x1234 over 2 bytes gives 0x12,
            // 0x34.
            return Enumerable.Range(0, bytes).Select(i => (byte)(value >> (8 * (bytes - 1 - i)))).ToArray();
        }

        static byte[] Track(params byte[] events)
        {
            // Each track closes with delta 0 and the end-of-track meta event FF 2F 00.
            var body = events.Concat(new byte[] { 0, 0xFF, 0x2F, 0 }).ToArray();
            return "MTrk".Select(c => (byte)c).Concat(BigEndian((uint)body.Length, 4)).Concat(body).ToArray();
        }

        /// <summary>
        /// A format 1 file of a tempo track and one track of events
        /// </summary>
        static Midi Song(ushort division, uint tempo, params byte[] events)
        {
            // A tempo of 0 writes no tempo event, for the timecode division case where no tempo
            // applies.
            var tempoTrack = tempo == 0 ? Track() : Track(new byte[] { 0, 0xFF, 0x51, 3 }.Concat(BigEndian(tempo, 3)).ToArray());
            var file = Path.Combine(Shared.TempFolder(), "song.mid");
            // Header: length 6, format 1, two tracks, then the division.
            File.WriteAllBytes(file, "MThd".Select(c => (byte)c).Concat(BigEndian(6, 4)).Concat(BigEndian(1, 2)).Concat(BigEndian(2, 2))
                .Concat(BigEndian(division, 2)).Concat(tempoTrack).Concat(Track(events)).ToArray());
            return new Midi(file);
        }

        // delta 0x81 0x00 = 128 ticks; program change, pitch bend, controller and sysex are passed over;
        // the last note ends with a note on of velocity 0 under running status (its 0x94 left out)
        static readonly byte[] Notes = {
            0x81, 0x00, 0x93, 60, 100, 0, 0xC3, 5, 0, 0xE3, 0, 64, 0, 0xB3, 7, 100, 0, 0xF0, 2, 1, 2, 0x40, 0x83, 60, 0,
            0, 0x94, 62, 90, 0x81, 0x00, 62, 0 };

        [Theory]
        [InlineData((ushort)128, 1000000u, 1000u)] // ticks a beat and a tempo: ms a tick = tempo / (ticks a beat * 1000)
        [InlineData((ushort)(0xE700 | 2), 0u, 2560u)] // -25 frames a second (two's complement) and 2 ticks a frame: 20 ms a tick
        public void ReadsNoteTimesFromTheHeaderAndTempo(ushort division, uint tempo, uint msPer128Ticks)
        {
            // Track 0 holds only the tempo, so the notes are in track 1.
            var notes = Song(division, tempo, Notes).tracks[1].notes;

            // Note times are scaled back to ticks. Note 60 on channel 3 runs from 128 to 192 (the
            // 0x40 delta after the passed-over events). Note 62 on channel 4 runs from 192 to 320.
            Assert.Equal(new[] { 3, 60, 1 * 128, 192, 4, 62, 192, 320 }.Select(v => (uint)v),
                notes.SelectMany(n => new uint[] { n.channel, n.key, n.start * 128 / msPer128Ticks, n.end * 128 / msPer128Ticks }));
        }

        [Fact]
        public void PlayerRaisesEachNoteStartOnceAndItsEndAfterIt()
        {
            // 1000000 at 128 ticks a beat makes 128 ticks last 1 s, so note 60 plays 1 to 1.5 s
            // and note 62 plays 1.5 to 2.5 s.
            var player = new MidiPlayer(Song(128, 1000000, Notes));
            var events = new List<string>();
            player.NoteStart += (track, note, time) => events.Add("start " + note.key + " at " + time);
            player.NoteEnd += (track, note, time) => events.Add("end " + note.key + " at " + time);

            // The updates at 1.2 and 1.6 fall inside notes, and must raise nothing a second time.
            foreach (var time in new[] { 0.5, 1.0, 1.2, 1.5, 1.6, 2.0, 2.5 }) player.Update(time);

            Assert.Equal(new[] { "start 60 at 1", "end 60 at 1.5", "start 62 at 1.5", "end 62 at 2.5" }, events);
        }
    }
}
