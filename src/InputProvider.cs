/*
 * Holds replay input as one input set per tick, each with a slot for every player. It serves
 * stored inputs and RPC data back to the session by frame and player. Confirmed inputs are
 * injected into the matching tick's slot and marked sent. A frame is ready only when its set is
 * present, every slot is filled and all are sent. Playback is finished once the last completed
 * frame reaches the highest stored tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Deterministic;

namespace Quantum
{
    /// <summary>
    /// Used by <see cref="ReplayFileViewer"/> to feed inputs to the <see cref="DeterministicSession"/>. 
    /// </summary>
    public class InputProvider : IDeterministicReplayProvider
    {
        private int lastFrame;

        /// <summary>
        /// Players 0 to playerCount - 1 become local, and that count sets the slot count of every
        /// new input set.
        /// </summary>
        public InputProvider(int playerCount)
        {
            for (int i = 0; i < playerCount; i++) _localPlayerSet.Add(i);
        }

        /// <summary>
        /// The sorted dictionary's last key is its highest tick, so a provider with no sets reports
        /// finished immediately.
        /// </summary>
        public bool Finished => _inputSets == null || _inputSets.Count == 0 || lastFrame >= _inputSets.Last().Key;

        public HashSet<int> LocalPlayerSet { get => _localPlayerSet; }

        public void FrameIsDone(int frame)
        {
            lastFrame = frame;
        }

        public void ImportFromList(DeterministicTickInputSet[] inputList)
        {
            for (int i = 0; i < inputList.Length; i++)
            {
                // SortedDictionary.Add throws on a duplicate tick, whether it comes from an
                // earlier import or an earlier injected input.
                _inputSets.Add(inputList[i].Tick, inputList[i]);

                // The assignment lambda returns true, so All visits every element and sets Sent on
                // each input. Every slot is dereferenced, so all slots must be non-null here.
                inputList[i].Inputs.All(x => x.Sent = true);
            }
        }

        public DeterministicTickInputSet[] ExportToList(int verifiedFrame)
        {
            DeterministicTickInputSet[] result = _inputSets.Values.ToArray();
            // Sets are removed only from the end of the list. With ticks 1 to 10 and verifiedFrame
            // 8, the sets for ticks 10 and 9 are dropped, assuming their inputs carry those ticks.
            // Trimming stops at the first complete, verified set, and earlier sets are left
            // unchecked.
            while (result.Length != 0 && result.Last().Inputs.Any(x => x == null || x.Tick > verifiedFrame))
            {
                System.Array.Resize(ref result, result.Length - 1);
            }
            return result;
        }

        private HashSet<int> _localPlayerSet = new HashSet<int>();

        private SortedDictionary<int, DeterministicTickInputSet> _inputSets = new SortedDictionary<int, DeterministicTickInputSet>();

        public void OnInputConfirmed(QuantumGame game, DeterministicTickInput input)
        {
            Profiler.Start("QuantumGame.RecordingInput");
            InjectInput(input, true);
            Profiler.End();
        }

        public void InjectInput(DeterministicTickInput input, bool localReplay)
        {
            if (!_inputSets.ContainsKey(input.Tick))
            {
                // The slot array is sized when the tick is first seen, so changing the local
                // player set later does not resize existing sets.
                _inputSets.Add(input.Tick, new DeterministicTickInputSet()
                {
                    Tick = input.Tick,
                    Inputs = new DeterministicTickInput[LocalPlayerSet.Count]
                });
            }

            // PlayerIndex must lie between 0 and the slot count minus 1. A second input for the
            // same tick and player overwrites the first.
            _inputSets[input.Tick].Inputs[input.PlayerIndex] = input;
            // Marking recorded inputs as sent lets HasAllInputForFrame treat the frame as finished
            // once every slot is filled.
            if (localReplay) input.Sent = true;
        }

        public byte[] GetRPCDataForFrame(int frame, int player)
        {
            // The dictionary indexer throws if the frame was never stored.
            return _inputSets[frame].Inputs[player].Rpc;
        }

        public Tuple<byte[], DeterministicInputFlags> GetInputForFrame(int frame, int player)
        {
            return Tuple.Create(_inputSets[frame].Inputs[player].Data, _inputSets[frame].Inputs[player].Flags);
        }

        public bool HasAllInputForFrame(int frame, int playerCount)
        {
            // Checking ContainsKey first avoids the indexer exception for a missing frame.
            return _inputSets.ContainsKey(frame) && _inputSets[frame].IsFinished();
        }
    }

    /// <summary>
    /// Some helper extensions to determine when an input set is completed and whether all inputs have been sent.
    /// </summary>
    public static class DeterministicTickInputSetExtensions
    {
        public static bool IsComplete(this DeterministicTickInputSet set)
        {
            return set.Inputs.All(x => x != null);
        }

        public static bool IsFinished(this DeterministicTickInputSet set)
        {
            // IsComplete runs first, so Sent is read only after every slot is known to be
            // non-null.
            return set.IsComplete() && set.Inputs.All(x => x.Sent);
        }
    }
}
