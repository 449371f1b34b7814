/*
 * Defines the command codes, event delegate signatures and the data direction enum used by the
 * communication code. Each delegate carries a uint key, and most also carry a payload and a
 * DataBuffEnum or a remote IPEndPoint.
 */
using System.Net;

namespace VELBELIO.GARVEVAN
{
    /// <summary>
    /// 通讯使用的参数枚举
    /// </summary>
    public enum CommandEnum : int
    {
        Top = 1,      //请求状态回应
        SendOver = 2, //数据发送完毕
        ReviceInfo = 3, //收到的包
        ReviceOver = 4, //数据收取完成
        ResviceTimeOut = 5, //数据接收超时
        Conn = 6,
        DataInfo = 7, //传输的数据
        OnlyOne = 8,//第一个数据包
        OnlyOneWait = 9,//第一个包请求确认
        ConnAgree = 10, //初步通讯达成一致
        ConnTest = 11,  //通讯协商以后握手包
        ConnError = 12, //Key不一致通讯发送的错误
        ConnTestOK = 13, //网络握手包回应
        Online = 14,     //在线用户查询
        ConnNotKey = 15, //尚未接受到Key的控制信令
        Unknown= 99,
    }


    public delegate void WordEvent ( uint key , uint bnum , byte [] data , DataBuffEnum dbf );
    public delegate void WordInEvent ( uint key , uint bnum , byte [] data , DataBuffEnum dbf , int Pro );
    public delegate void ConnectBaseEvent ( ConnectControl ci , DataBag db, IPEndPoint RIP );
    public delegate void WordLinkEvent ( uint key , bool link , IPEndPoint RIP );

    public enum DataBuffEnum : int
    {
        Send =1,
        Resive=0,
        /// <summary>
        /// File and String reuse the values of Send (1) and Resive (0), so a comparison or switch
        /// cannot tell them apart.
        /// </summary>
        File = Send,
        String = Resive
    }
}
