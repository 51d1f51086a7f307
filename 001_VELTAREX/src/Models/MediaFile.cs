/*
 * Holds one file in memory: its name, path, extension and raw bytes.
 */
namespace VELTAREX.Models
{
    public class MediaFile
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Extension { get; set; }
        public byte[] Byte { get; set; }
    }
}
