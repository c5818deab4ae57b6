/*
 * Returns the text encoding it detects for a file given by its path.
 */
using System.Text;

namespace Contracts
{
    public interface IEncodingDetector
    {
        Encoding Detect(string file);
    }
}
