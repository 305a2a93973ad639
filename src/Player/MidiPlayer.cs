using System;
using System.Linq;
using Prirerix.Loader.Resource;

namespace Prirerix.Player
{
	public class MidiPlayer
	{
		public delegate void NoteHandler(int track, Midi.Note note, double fullTime);
		public event NoteHandler NoteStart;
		public event NoteHandler NoteEnd;

		Midi midi;
		public int[] trackPos;
		public bool[, ,] noteState { get; private set; }

		public MidiPlayer(Midi midi)
		{
			this.midi = midi;
			trackPos = new int[this.midi.tracks.Length];
			noteState = new bool[this.midi.tracks.Length, 16, 128];
		}



		public void Update(double fullTime)
		{
			// get the time in Miliseconds
			uint time = (uint)(fullTime * 1000);

			// loop over all tracks
			for (int t = 0; t < midi.tracks.Length; t++)
			{
				Midi.Track track = midi.tracks[t];
				// skip an empty track
				if (track.notes.Count == 0) continue;
				// get the notes position
				int pos = trackPos[t];

				// if this track has not yet been finished
				if (pos != track.notes.Count)
				{
					// check all notes of the track from the current position on
					Midi.Note note;
					do
					{
						note = track.notes[pos++];
						if (!noteState[t, note.channel, note.key] && time >= note.start)
						{
							noteState[t, note.channel, note.key] = true;

							// raise the note Event
							if (NoteStart != null)
							{
								NoteStart(t, note, fullTime);
							}
						}

						if (time >= note.end)
						{
							noteState[t, note.channel, note.key] = false;

							trackPos[t]++;

							// raise the note Event
							if (NoteEnd != null)
							{
								NoteEnd(t, note, fullTime);
							}
						}
					}
					while (pos < track.notes.Count && time <= note.end);
				}
			}
		}
	}
}
