/*
 * Carries download progress as a total size and the amount received so far, and turns the pair
 * into a percentage, as text or as a whole number; the two delegates give the signatures for
 * progress and error handlers.
 */
using System;

namespace UpFile
{
    public delegate void DownLoadEvent(object sender, DownLoadEventAges e);
    public delegate void DownLoadErrorEvent(object sender, string str, bool isok);

    public class DownLoadEventAges:EventArgs
    {
        private long filesize;
        private long nowfilesize;

        public DownLoadEventAges(long filesize, long nowfilesize)
        {
            this.filesize = filesize;
            this.nowfilesize = nowfilesize;
        }

        public long FileSize
        {
            get
            {
                return this.filesize;
            }
        }

        public long NowFileSize
        {
            get
            {
                return this.nowfilesize;
            }
        }

        /// <summary>
        /// Any received amount at or above the total reports 100%, including a zero total with
        /// nothing received; 512 of 2048 gives "25%".
        /// </summary>
        public override string ToString()
        {

            if (NowFileSize >= FileSize)
            {
                return "100%";
            }
            else
            {
                return ((float)NowFileSize / (float)FileSize * 100f).ToString("F0") + "%";
            }
        }
        public int Value
        {
            get
            {
                if (NowFileSize >= FileSize)
                {
                    return 100;
                }
                // Convert.ToInt32 rounds to the nearest whole number, so 2 of 3 (66.67) gives 67
                // rather than 66.
                return Convert.ToInt32((float)NowFileSize / (float)FileSize * 100);
            }
        }
    }
}
