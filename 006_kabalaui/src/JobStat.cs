/*
 * Holds the mutable state of one job, shared between the job's worker threads and the code that
 * polls it. status drives pause, cancel and exit; the text fields are for display; three lists
 * record the outcome of each item.
 */
using System.Collections.Generic;

namespace kabala.ui
{
    /// <summary>
    /// 任务执行的状态日志
    /// </summary>
    public class JobStat
    {
        public JobStatus status { get; set; }
        public string title { get; set; }
        public string srcpath { get; set; }
        public string destpath { get; set; }
        
        public string totalnumber { get; set; }//成功、失败、跳过、剩余 数量
        public string totalprogress { get; set; }//进度比例
        public string currentprogress { get; set; }//当前文件进度
        public int precent { get; set; }//整个任务完成的百分比
        /// <summary>
        /// In entries written by the delete and download jobs, error entries start with the source
        /// path, which retries read.
        /// </summary>
        public List<string[]> successDatas { get; set; }
        public List<string[]> errorDatas { get; set; }
        public List<string[]> skipDatas { get; set; }

        public override string ToString()
        {
            // Leaves out status, the percent and the result lists.
            return "title=" + title + "\nsrcpath=" + srcpath + "\ndestpath=" + destpath
            + "\ntotalnumber=" + totalnumber + "\ntotalprogress=" + totalprogress
            + "\ncurrentprogress=" + currentprogress;
        }
    }
}
