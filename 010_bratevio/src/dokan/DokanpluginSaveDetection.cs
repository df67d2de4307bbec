/*
 * Rejects a suspect save to a PDF. WriteDetection returns false and shows a tray error only when
 * the writing process is on the strict-write list and the write starts at offset 0 and its first
 * 16 bytes contain "obj" after index 0. Every other write returns true.
 */
using com.zalsalio.kabala.commons;
using System;
using System.Text;

namespace bratevio.dokan
{
    /// <summary>
    /// 写入文件过程中的保存检测
    /// </summary>
    class DokanpluginSaveDetection
    {


        public static bool WriteDetection(string processName, string localpath, byte[] buffer, int offset, int count)
        {
            // Only the write that starts the file is inspected; later chunks always pass.
            if (offset != 0)
            {
                return true;
            }

            if (KStringTools.eq(KFileTools.getFileExt(localpath), "pdf"))
            {

                if (DokanProcess.includeProcess(KParam.Driver_PdfStrictWrite, processName))
                {
                    // 捕获PDF保存不完整问题
                    if (getWriteText(buffer, 16).IndexOf("obj") > 0)
                    {
                        // The check is > 0, so "obj" at index 0 is not flagged; returning false is
                        // how the caller is told to refuse the write.
                        Tray.ShowErrorInfo(KFileTools.getName(localpath), "文件保存失败,请尝试另存到本地");
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }

            return true;
        }
        private static string getWriteText(byte[] buffer, int count)
        {
            // At most count bytes are decoded with the system default code page, e.g. a 10-byte
            // buffer with count 16 yields 10 bytes.
            int readcount = (buffer.Length >= count ? count : buffer.Length);
            byte[] padding2 = new byte[readcount];
            for (int i = 0; i < readcount; i++)
            {
                padding2[i] = buffer[i];
            }
            return System.Text.Encoding.Default.GetString(padding2);
        }

    }
}
