/*
 * Writes one value of type T to a stream.
 */
using System.IO;

namespace Valvalix.IO
{
    public interface IStreamWriter<T>
    {
        void Write(in T data, in Stream stream);
    }
}
