using System;
using System.Collections.Generic;

namespace VELBELIO.Msg
{
    /// <summary>
    /// 基类 消息
    /// </summary>
    [Serializable]
    public class BaseInfomation
    {
        /// <summary>
        /// Elements are typed as object, so each must be serializable itself or serializing the
        /// packet fails.
        /// </summary>
        public List<object> Params = new List<object>();
    }
    /// <summary>
    /// 空通讯包数据主题
    /// </summary>
    [Serializable]
    public class DataNULL
    {
    
    }
    /// <summary>
    /// 实体消息数据包
    /// </summary>
    [Serializable]
    public class Information : BaseInfomation
    {
        public MessageEnum Fenum;
        /// <summary>
        /// Without a parameterless constructor, every packet is created with its request type.
        /// </summary>
        public Information(MessageEnum Fenum)
        {
            this.Fenum = Fenum;
            Params = new List<object>();
        }
    }
    /// <summary>
    /// 空消息
    /// </summary>
    [Serializable]
    public class InformationNULL
    {

    }
    /// <summary>
    /// 处理过程中发生异常
    /// </summary>
    [Serializable]
    public class SysError
    {

    }
    /// <summary>
    /// 通讯成功 但是不返回任何数据
    /// </summary>
    [Serializable]
    public class RetDataNULL
    {

    }
}
