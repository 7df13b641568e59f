/*
 * Wraps a Guid. ToString base64-encodes its 16 bytes, swaps '/' and '+' for '_' and '-', and cuts
 * the two padding characters from the 24.
 */
using System;

namespace Talberia
{
    /// <summary>
    /// A Guid written as 22 characters of URL-safe base64.
    /// </summary>
    [Serializable]
    public struct ShortGuid
    {
        private readonly Guid _guid;

        public ShortGuid(Guid guid)
        {
            _guid = guid;
        }

        public Guid ToGuid()
        {
            return _guid;
        }

        public override string ToString()
        {
            return Convert.ToBase64String(_guid.ToByteArray()).Replace("/", "_").Replace("+", "-").Substring(0, 22);
        }
    }
}
