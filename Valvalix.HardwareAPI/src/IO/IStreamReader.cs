/*
 * Reads one value of type T from a stream.
 */
using System.IO;

namespace Valvalix.IO
{
    public interface IStreamReader<T>
    {
        T Read(in Stream stream);
    }
}
