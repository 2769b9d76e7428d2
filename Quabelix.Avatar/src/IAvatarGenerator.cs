/*
 * Contract for producing an avatar image stream from a name.
 */
using System.IO;

namespace Quabelix.Avatar
{
    public interface IAvatarGenerator
    {
        Stream GenerateAvatarByName(string name, int width, int height);
    }
}
