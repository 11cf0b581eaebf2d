using System.Collections.Generic;

namespace TelveLia
{
    // store calibration informations from the server api.
    public class Calibration
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string PartNumber { get; set; }
        public LinkedList<int> blockStart { get; set; }
        public LinkedList<int> blockEnd { get; set; }
        public byte[] sa2 { get; set; } // keep security access tape content in memory
        public string url { get; set; }
        public string crc32 { get; set; }
    }
}
