/*
 * Reads a byte buffer line by line: _pos marks where the next ReadLine starts, and each call
 * returns the bytes up to the next LF as a ByteString, then moves _pos past that LF.
 */
namespace Melsatia.WebServer
{
    internal class ByteParser
    {
        private byte[] _bytes;
        private int _pos;

        public ByteParser(byte[] bytes)
        {
            _bytes = bytes;
            _pos = 0;
        }

        public int CurrentOffset
        {
            get
            {
                return _pos;
            }
        }

        public ByteString ReadLine()
        {
            ByteString line = null;
            for (int i = _pos; i < _bytes.Length; i++)
            {
                if (_bytes[i] == 0xA)
                {
                    int len = i - _pos;
                    // A CR just before the LF is dropped, so the bytes "ab\r\n" give the line
                    // "ab".
                    if (len > 0 && _bytes[i - 1] == 0xD)
                        len--;
                    line = new ByteString(_bytes, _pos, len);
                    _pos = i + 1;
                    return line;
                }
            }
            // An unterminated last line is returned once; every later call returns null.
            if (_pos < _bytes.Length)
            {
                line = new ByteString(_bytes, _pos, _bytes.Length - _pos);
            }
            _pos = _bytes.Length;
            return line;
        }
    }
}
