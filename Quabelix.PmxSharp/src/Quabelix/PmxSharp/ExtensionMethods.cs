/*
 * Extension method that turns a MediaType into a lowercase name string.
 */
namespace Quabelix.PmxSharp
{
    public static class ExtensionMethods
    {
        public static string GetName(this MediaType value)
        {
            switch (value)
            {
                case MediaType.Audio:
                    return "audio";
                case MediaType.Video:
                    return "video";
            }

            // Any value other than Audio or Video falls through to null.
            return null;
        }
    }
}
