/*
 * Contract for checking an avatar stream and converting it where needed.
 */
using System.IO;

namespace Quabelix.Avatar
{
    public interface IAvatarVerifier
    {
        Stream VerifyAndConvert(Stream input);
    }
}
