/*
 * Gathers file paths along with the running sum of their sizes, so that groups can be built and
 * merged; add(FileObject) appends another group's paths and adds its total.
 */
using System.Collections.Generic;

namespace kwinhelper
{
    /// <summary>
    /// 文件对象
    /// 使用场景：根据文件类型和大小，预估可以并行操作的文件组合
    /// </summary>
    public class FileObject
    {
        private long totalSize;

        private List<string> list = new List<string>();

        public FileObject()
        {

        }

        public FileObject(string filepath, long filesize)
        {
            list.Add(filepath);
            totalSize += filesize;

        }

        public void add(FileObject info)
        {
            this.list.AddRange(info.list);
            totalSize += info.totalSize;
        }

        public void add(string filepath, long filesize)
        {
            list.Add(filepath);
            totalSize += filesize;
        }

        /// <summary>
        /// Returns how many paths are held, not bytes; a path added twice counts twice.
        /// </summary>
        public int getSize()
        {
            return this.list.Count;
        }

        public string[] toArray()
        {
            return this.list.ToArray();
        }
        public long getTotalSize()
        {
            return this.totalSize;
        }
    }
}
