/*
 * Carries a transfer's start time, speed text and byte counts, derives a completion percentage
 * from them, and records when the transfer has finished.
 */
using System;

namespace kabala.sdk.upload {
    public class ProgressEventArgs {
        /// <summary>
        /// 数据感知参数
        /// </summary>
        public ProgressEventArgs() {
            isOver = false;
        }
        public ProgressEventArgs(long startTime,String speed,long dataread,long datasize) : this(){
            this.startTime = startTime;
            this.speed = speed;
            this.dataread = dataread;
            this.datasize = datasize;
            isOver = false;
        }

        public Int64 startTime {
            get;
            private set;
        }

        public String speed {
            get;
            private set;
        }

        public Int64 dataread {
            get;
            private set;
        }

        public Int64 datasize {
            get;
            private set;
        }

        public int percent {
            get;
            private set;
        }

        public bool isOver {
            get;
            private set;
        }


        /// <summary>
        /// A stored percent, which only setStatus(true) sets, takes priority. Otherwise the byte
        /// ratio is truncated: 512 of 2048 bytes gives 25, and a zero size gives 0 instead of
        /// dividing by zero.
        /// </summary>
        public int getPercent() {
            if (percent > 0) {
                return percent;
            }
            if (datasize == 0) {
                return 0;
            }
            return (int)(dataread / (double)datasize * 100);
        }

        /// <summary>
        /// A failed finish marks the transfer over but keeps the computed percentage.
        /// </summary>
        public void setStatus(bool isSuccess) {
            if (isSuccess) {
                percent = 100;
            }
            isOver = true;
        }
    }
}
