// Stand-in for the media SDK's exception for failures of the media platform.
using System;

namespace Microsoft.Skype.Bots.Media
{
    public class SkypeMediaException : Exception
    {
        public SkypeMediaException(string message) : base(message)
        {
        }
    }
}
