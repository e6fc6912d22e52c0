using System;

namespace Quantum
{
    /// <summary>
    /// Used by <see cref="ReplayFileViewer"/> to store asset database information. 
    /// </summary>
    [Serializable]
    public class DatabaseFile
    {
        /// <summary>
        /// Array of all assets. Assets are identified by their index. 
        /// </summary>
        public AssetObject[] Database;
    }
}
