using VELBELIO.GARVEVAN;

namespace VELBELIO.MsgControl
{
    /// <summary>
    /// 进度条
    /// </summary>
    public interface IPro
    {
        /// <summary>
        /// 增加进度
        /// </summary>
        /// <param name="key">连接</param>
        /// <param name="num">包编号</param>
        /// <param name="Prostr">显示信息</param>
        /// <param name="Provalue">进度值</param>
        void AddProItem(uint key, uint num,string Title,string Prostr , int Provalue);

        /// <summary>
        /// 删除进度
        /// </summary>
        /// <param name="key">连接</param>
        /// <param name="num">包编号</param>
        void DelProItem(uint key, uint num);

        /// <param name="key">连接</param>
        /// <param name="num">包编号</param>
        /// <param name="Prostr">显示信息</param>
        /// <param name="Provalue">进度值</param>
        void SetProItem(uint key, uint num, string Prostr, int Provalue);

        /// <param name="key">连接</param>
        /// <param name="num">包编号</param>
        void TimeOutProItem(uint key, uint num, string Prostr, object obj,bool notsendto);

        /// <summary>
        /// 显示
        /// </summary>
        void ShowMsg(string msg);

        /// <summary>
        /// 显示
        /// </summary>
        void TestMsg(string msg);
    }
}
