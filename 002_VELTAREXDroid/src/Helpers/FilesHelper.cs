/*
 * Reads a whole stream into a byte array and returns null if any exception is thrown.
 */
using System;
using System.IO;

namespace VELTAREX.Droid.Helpers
{
    public static class FilesHelper
    {
      
        public static byte[] Getfile(Stream stream)
        {
            try
            {
                using (var binReader = new BinaryReader(stream))
                {
                    // Needs a stream that reports its Length; disposing the reader also closes the
                    // stream.
                    return binReader.ReadBytes((int)stream.Length);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

    }
}
