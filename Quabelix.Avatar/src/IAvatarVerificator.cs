using System.IO;

namespace Quabelix.Avatar
{
    /// <summary>
    /// A responsible class for verification and if it is needed conversion of avatar images into jpg/jpeg format.
    /// </summary>
    public interface IAvatarVerificator
    {
        /// <summary>
        /// Verify if image have jpeg mime type and if not it convert it into jpeg format.
        /// </summary>
        /// <param name="input">A stream of an original image.</param>
        /// <returns>Stream of an appropriate jpeg format.</returns>
        Stream VerifyAndConvert(Stream input);
    }
}
