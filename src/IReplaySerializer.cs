/*
 * Declares loading a typed object from text, bytes or a stream, and saving one to a stream.
 */
using System.IO;

namespace Quantum
{
    public interface IReplaySerializer
    {
        T         LoadFrom<T> (string text);
        T         LoadFrom<T> (byte[] buffer);
        T         LoadFrom<T> (Stream stream);
        void      SaveTo (object obj, Stream stream);
    }
}
