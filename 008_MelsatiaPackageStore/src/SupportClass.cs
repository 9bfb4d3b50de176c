using System;
using System.Text;
using System.IO;
namespace Melsatia.PackageStore
{
    /// <summary>
    /// Used for supporting some java idioms in c#
    /// </summary>
    public class SupportClass
    {
        /*******************************/
        /// <summary>
        /// Copies a byte array into a new byte array.
        /// </summary>
        /// <param name="sbyteArray">The byte array to copy</param>
        /// <returns>A new byte array with the same values</returns>
        public static byte[] ToByteArray(byte[] sbyteArray)
        {
            byte[] byteArray = null;
            if (sbyteArray != null)
            {
                byteArray = new byte[sbyteArray.Length];
                for (int index = 0; index < sbyteArray.Length; index++)
                    byteArray[index] = sbyteArray[index];
            }
            return byteArray;
        }

        /*******************************/
        /// <summary>
        /// Function which should be removed when byte[] and sbyte[] are uniformized.
        /// </summary>
        /// <param name="sourceString">The string to convert</param>
        /// <returns>A byte array containing the array of characters</returns>
        public static byte[] ToByteArray(System.String sourceString)
        {
            return System.Text.Encoding.UTF8.GetBytes(sourceString);
        }

        /*******************************/
        /// <summary>
        /// Function which converts an object array to a byte array.
        /// </summary>
        /// <param name="tempObjectArray">The object array.</param>
        /// <returns>The byte array.</returns>
        public static byte[] ToByteArray(System.Object[] tempObjectArray)
        {
            byte[] byteArray = null;
            if (tempObjectArray != null)
            {
                byteArray = new byte[tempObjectArray.Length];
                for (int index = 0; index < tempObjectArray.Length; index++)
                    byteArray[index] = (byte)tempObjectArray[index];
            }
            return byteArray;
        }

        /*******************************/
        /// <summary>
        /// Reads a number of characters from the current source Stream and writes the data to the target array at the specified index.
        /// </summary>
        /// <param name="sourceStream">The source Stream to read from.</param>
        /// <param name="target">Contains the array of characteres read from the source Stream.</param>
        /// <param name="start">The starting index of the target array.</param>
        /// <param name="count">The maximum number of characters to read from the source Stream.</param>
        /// <returns>The number of characters read. The number will be less than or equal to count depending on the data available in the source Stream. Returns -1 if the end of the stream is reached.</returns>
        public static System.Int32 ReadInput(System.IO.Stream sourceStream, byte[] target, int start, int count)
        {
            // Returns 0 bytes if not enough space in target
            if (target.Length == 0)
                return 0;

            byte[] receiver = new byte[target.Length];
            // A single Read call that may return fewer than count bytes; callers must compare the
            // count they asked for.
            int bytesRead = sourceStream.Read(receiver, start, count);

            // Returns -1 if EOF
            if (bytesRead == 0)
                return -1;

            for (int i = start; i < start + bytesRead; i++)
                target[i] = (byte)receiver[i];

            return bytesRead;
        }

        public static int ReadInput(System.IO.TextReader sourceTextReader, sbyte[] target, int start, int count)
        {
            // Returns 0 bytes if not enough space in target
            if (target.Length == 0)
                return 0;

            char[] receiver = new char[target.Length];
            int bytesRead = sourceTextReader.Read(receiver, start, count);

            // Returns -1 if EOF
            if (bytesRead == 0)
                return -1;

            for (int i = start; i < start + bytesRead; i++)
                target[i] = (sbyte)receiver[i];

            return bytesRead;
        }

        /*******************************/

        /// <summary>
        /// Convert our unsigned 32 bit int from Motorola (BIG_ENDIAN) byte order
        /// to Intel (LITTLE_ENDIAN) byte order for use on our processor.
        /// </summary>
        public static int ReverseByteOrder(int i)
        {
            // Shift left first, then shift right by 24, so the wanted byte ends up in the low 8
            // bits; the byte cast drops the sign bits the right shift brings in.
            byte c1 = (byte)((i << 8 * 3) >> 24);		//Right most byte
            byte c2 = (byte)((i << 8 * 2) >> 24);
            byte c3 = (byte)((i << 8 * 1) >> 24);
            byte c4 = (byte)((i << 8 * 0) >> 24);		//Left most byte

            int res = 0;

            res <<= 8;
            // The bytes are unsigned, so adding one into the freed low 8 bits matches an OR.
            res += c1;

            res <<= 8;
            res += c2;

            res <<= 8;
            res += c3;

            res <<= 8;
            res += c4;

            return res;
        }

        /// <summary>
        /// Convert our unsigned 64 bit int from Motorola (BIG_ENDIAN) byte order
        /// to Intel (LITTLE_ENDIAN) byte order for use on our processor.
        /// </summary>
        public static long ReverseByteOrder(long l)
        {
            byte c1 = (byte)((l << 8 * 7) >> 56);		//Right most byte
            byte c2 = (byte)((l << 8 * 6) >> 56);
            byte c3 = (byte)((l << 8 * 5) >> 56);
            byte c4 = (byte)((l << 8 * 4) >> 56);
            byte c5 = (byte)((l << 8 * 3) >> 56);
            byte c6 = (byte)((l << 8 * 2) >> 56);
            byte c7 = (byte)((l << 8 * 1) >> 56);
            byte c8 = (byte)((l << 8 * 0) >> 56);		//Left most byte
            long res = 0;

            res <<= 8;
            res += c1;

            res <<= 8;
            res += c2;

            res <<= 8;
            res += c3;

            res <<= 8;
            res += c4;

            res <<= 8;
            res += c5;

            res <<= 8;
            res += c6;

            res <<= 8;
            res += c7;

            res <<= 8;
            res += c8;

            return res;
        }

        /// <summary>
        /// Convert our unsigned 16 bit int from Motorola (BIG_ENDIAN) byte order
        /// to Intel (LITTLE_ENDIAN) byte order for use on our processor.
        /// </summary>
        public static short ReverseByteOrder(short i)
        {
            byte c1 = (byte)((i << 8 * 1) >> 8);		//Right most byte
            byte c2 = (byte)((i << 8 * 0) >> 8);		//Left most byte
            short res = 0;

            res <<= 8;
            // short += byte is allowed because compound assignment casts back to short.
            res += c1;

            res <<= 8;
            res += c2;

            return res;
        }

        public class RandomAccessFileSupport
        {

            /*******************************/
            /// <summary>
            /// Method that creates a new PackageStoreFile instance and returns 
            /// a reference.  Non-existant files are created when opened
            /// with attribute "rw".  Non-existant files are not created when
            /// opened with mode "r".  Invalid string values for mode cause
            /// a <c>ArgumentException</c> to be thrown, which is an unchecked
            /// exception.
            /// </summary>
            public static System.IO.FileStream CreateRandomAccessFile(System.String fileName, System.String mode)
            {
                System.IO.FileStream temp = null;
                if (mode.CompareTo("rw") == 0)
                {
                    temp = new System.IO.FileStream(fileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                }
                else if (mode.CompareTo("r") == 0)
                {
                    if (System.IO.File.Exists(fileName))
                    {
                        temp = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (mode.CompareTo("a") == 0)
                {
                    // Append mode opens write-only with the position at the end, so this stream
                    // can never be read.
                    temp = new System.IO.FileStream(fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write);
                    // position the file pointer at the end of the file
                    temp.Position = temp.Length;
                }
                else
                {
                    throw new System.ArgumentException();
                }
                return temp;
            }


            /*******************************/
            /// <summary>
            /// Method that creates a new PackageStoreFile instance and returns 
            /// a reference (passing in my own BufferSize).  Non-existant files are created when opened
            /// with attribute "rw".  Non-existant files are not created when
            /// opened with mode "r".  Invalid string values for mode cause
            /// a <c>ArgumentException</c> to be thrown, which is an unchecked
            /// exception.
            /// </summary>
            public static System.IO.FileStream CreateRandomAccessFile(System.String fileName, System.String mode, int bufsize)
            {
                System.IO.FileStream temp = null;
                if (mode.CompareTo("rw") == 0)
                {
                    // FileShare.None locks out other openers while the file is open for writing;
                    // "r" allows shared readers.
                    temp = new System.IO.FileStream(fileName, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, bufsize);
                }
                else if (mode.CompareTo("r") == 0)
                {
                    if (System.IO.File.Exists(fileName))
                    {
                        temp = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, bufsize);
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (mode.CompareTo("a") == 0)
                {
                    temp = new System.IO.FileStream(fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.None, bufsize);
                    // position the file pointer at the end of the file
                    temp.Position = temp.Length;
                }
                else
                {
                    throw new System.ArgumentException();
                }
                return temp;
            }

            /*******************************/
            /// <summary>
            /// Method that creates a new PackageStoreFile instance and returns
            /// a reference.  Non-existant files are created when opened
            /// with attribute "rw".  Non-existant files are not created when
            /// opened with mode "r".  Invalid string values for mode cause
            /// a <c>ArgumentException</c> to be thrown, which is an unchecked
            /// exception.
            /// </summary>
            public static System.IO.FileStream CreateRandomAccessFile(System.IO.FileInfo fileName, System.String mode)
            {
                return (CreateRandomAccessFile(fileName.FullName, mode));
            }

            /*******************************/
            /// <summary>
            /// Writes the bytes in <c>String</c> to the <c>PackageStoreFile</c>.
            /// Each character is written in byte order by throwing
            /// away the unicode high order byte.
            /// </summary>
            /// <param name="data">the string containing the characters to write.
            /// </param>
            public static void WriteBytes(System.String data, System.IO.FileStream fileStream)
            {
                int i = 0;
                int len = data.Length;
                while (i < len)
                {
                    fileStream.WriteByte((byte)data[i++]);
                }
            }

            /*******************************/
            /// <summary>
            /// Writes the characters in <c>data</c> to the
            /// <c>PackageStoreFile</c>. Each character is written in
            /// byte order by throwing away the unicode high order byte.
            /// </summary>
            /// <param name="data">string containing the characters to write.
            /// </param>
            public static void WriteChars(System.String data, System.IO.FileStream fileStream)
            {
                RandomAccessFileSupport.WriteBytes(data, fileStream);
            }

            /*******************************/
            /// <summary>
            /// This method makes it possible to write a byte array through the RandomAccessFiles wrapper.
            /// </summary>
            /// <param name="sByteArray">The byte array to write.</param>
            /// <param name="fileStream">The file to write the data to.</param>
            public static void WriteRandomFile(byte[] sByteArray, System.IO.FileStream fileStream)
            {
                // Writes a full copy of the array; a null array throws at byteArray.Length.
                byte[] byteArray = SupportClass.ToByteArray(sByteArray);
                fileStream.Write(byteArray, 0, byteArray.Length);
            }

        }

    }
}
