using System;
using Photon.Deterministic;

namespace Quantum
{
    /// <summary>
    /// File structure that backs the .rep files used by the <see cref="ReplayFileViewer"/>.
    /// </summary>
    [Serializable]
    public class ReplayFile
    {
        public RuntimeConfig RuntimeConfig;
        public DeterministicSessionConfig DeterministicConfig;
        /// <summary>
        /// Per-tick input sets, in the form InputProvider.ImportFromList takes.
        /// </summary>
        public DeterministicTickInputSet[] InputHistory;
        public Int32 Length;
    }
}
