// Stand-in for the outside byte stream of the merge (namespace Obtanix.Utility) and the settings
// writing contract (namespace Obtanix.SettingsConversion).
using System;
using System.Collections.Generic;
using System.Text;

namespace Obtanix.Utility
{
    /// <summary>Collects encoded values in the byte order given.</summary>
    public class MemoryDataStream
    {
        private readonly bool _isLittleEndian;
        private readonly List<byte> _data = new List<byte>();

        public MemoryDataStream(bool isLittleEndian, bool growable)
        {
            _isLittleEndian = isLittleEndian;
        }

        public byte[] EncodedData { get { return _data.ToArray(); } }

        /// <summary>Appends a value given in the machine's byte order.</summary>
        internal void Write(byte[] value)
        {
            if (BitConverter.IsLittleEndian != _isLittleEndian)
            {
                Array.Reverse(value);
            }
            _data.AddRange(value);
        }

        internal void WriteText(string text)
        {
            _data.AddRange(Encoding.ASCII.GetBytes(text));
            _data.Add(0);
        }
    }
}

namespace Obtanix.SettingsConversion
{
    public interface ISettingsWrite1
    {
    }
}
