/*
 * A bare holder for three strings: Sub, Key and Text.
 */
namespace Astrograph.Systems
{
    internal sealed class SinoEntry
    {
        public string Sub, Key, Text;
    }
}
