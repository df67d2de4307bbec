/*
 * Holds one entry's name, attributes, nullable timestamps, length and file flag, and formats them
 * as one brace-wrapped line of text.
 */
namespace bratevio.dokan
{
    using System;
    using System.IO;

    public class KFileInformation
    {
        public string Name { get; set; }
        public FileAttributes Attributes { get; set; }
        public DateTime? LastAccessTime { get; set; }
        public DateTime? LastWriteTime { get; set; }
        public DateTime? CreationTime { get; set; }
        public long Length { get; set; }
        public bool isfile { get; set; }

        /// <summary>
        /// An unset timestamp prints as empty text, because ToString on a nullable DateTime without
        /// a value returns an empty string.
        /// </summary>
        public string ToString()
        {
            return "{name:" + this.Name + ", attr:" + this.Attributes.ToString() +
                ", LastAccessTime: " + LastAccessTime.ToString() + " , LastWriteTime:" + LastWriteTime.ToString()
                + ", CreationTime: " + CreationTime.ToString()
                + ",Length:" + Length.ToString() + "}";
        }
    }
}
