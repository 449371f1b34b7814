/*
 * Lists the request kinds the messaging layer can name, each pinned to an explicit integer code.
 * An Information packet carries one of these in its Fenum field to say which operation its Params
 * belong to. Members are grouped by a name prefix, and each group mostly takes its own block of
 * codes, such as 1xxxx for Login and 2xxxx for ZNSys. Because every value is written out, the
 * numbers rather than the member order identify a message. All listed values are distinct, so each
 * code maps back to exactly one member.
 */
namespace VELBELIO.Msg
{
    /// <summary>
    /// 消息枚举
    /// </summary>
    public enum MessageEnum
    {
        /// <summary>
        /// Codes 1 and 2 stand apart from the prefixed groups, whose blocks all start at 7001 or
        /// higher.
        /// </summary>
        Test = 1,
        /// <summary>
        /// 连接测试
        /// </summary>
        Conn = 2,
        /// <summary>
        /// 登陆
        /// </summary>
        Login_Login = 10001,
        /// <summary>
        /// 充值
        /// </summary>
        Login_Recharge = 10002,
        /// <summary>
        /// 充值确认
        /// </summary>
        Login_RechargeCheck = 10003,
        /// <summary>
        /// Members without a doc comment still need their value kept as written, since changing any
        /// number here changes which member a peer decodes for that code.
        /// </summary>
        Login_getPhoneCode = 10004,
        Login_CreateNo = 10005,                  //生成账号
        Login_CreateParentNo = 10006,            //生成家长账号
        Login_SetPwd = 10007,                    //更新密码
        Login_ActivateCard = 10008,              //激活充值卡
        Login_Exit = 10009,
        /// <summary>
        /// This value is 100010, six digits. It still lies outside the StudyAnalysis block of
        /// 100001 to 100007, so no two members share a code.
        /// </summary>
        Login_Test = 100010,                 

        ZNSys_LoadStudentInfo = 20001,          //加载个人信息
        ZNSys_UpdateProvinces = 20002,          //获取省份
        ZNSys_UpdateCity = 20003,               //获取城市
        ZNSys_UpdateArea = 20004,               //获取地区
        ZNSys_GetSetting = 20005,
        ZNSys_GetSchools = 20006,
        ZNSys_SaveStudent = 20007,
        ZNSys_GetGradeSubjectVersion = 20008,
        ZNSys_GetCharp = 20009,
        ZNSys_SaveParent = 20010,
        ZNSys_SetPhone = 20011,
        ZNSys_GetPhoneCode = 20012,
        ZNSys_GetFullRecord = 20013,
        ZNSys_ExpendGoldSilvercoin = 20014,
        FreeTest_GetTreeMenu = 30001,
        FreeTest_State = 30002,
        FreeTest_GetTopic = 30003,
        FreeTest_Preview = 30004,
        FreeTest_GetTopics = 30005,
        FreeTest_SubmitResult = 30006,
        CompetitionGame_GetServerList = 40001,
        CompetitionGame_Login = 40002,
        CompetitionGame_CreateRoom = 40003,
        CompetitionGame_GetRoomList = 40004,
        CompetitionGame_InRoom = 40005,
        CompetitionGame_Ready = 40006,
        CompetitionGame_PlaceStart = 40007,
        CompetitionGame_PlaceOut = 40008,
        CompetitionGame_GetTopics = 40009,
        /// <summary>
        /// From its tenth member on, this block writes codes as 400010, 400011 and so on.
        /// Numerically these sort after 40009, so a range check of 40001 to 40009 would not include
        /// them.
        /// </summary>
        CompetitionGame_GetRoomInfo = 400010,
        CompetitionGame_Grab = 400011,
        CompetitionGame_PassOrTimeout = 400012,
        CompetitionGame_SubmitAnswer = 400013,
        CompetitionGame_TopicOver = 400014,
        CompetitionGame_Exit = 400015,
        CompetitionGame_ServerTest = 400016,
        FlashGame_GetUserInfo_2 = 50001,     //获取个人信息
        FlashGame_SetUserInfo_2 = 50002,     //设置个人信息
        FlashGame_getWord_2 = 50003,       //获取词
        FlashGame_serverList_2 = 50004,      //获取服务器列表
        FlashGame_roomList_2 = 50005,        //获取房间列表
        FlashGame_ceretRoom_2 = 50006,       //创建房间
        FlashGame_inRoom_2 = 50007,              //进入房间
        FlashGame_ExitRoom_2 = 50008,            //退出房间
        FlashGame_tellPlayerIsRead_2 = 50009,        //玩家准备状态
        FlashGame_UPSeat_2 = 500010,             //上下座位
        /// <summary>
        /// 500011 is not used, so this block runs 500010 and then 500012 through 500018. Casting
        /// 500011 to MessageEnum still compiles and runs, but it gives a value with no member name,
        /// and Enum.IsDefined reports false for it.
        /// </summary>
        FlashGame_TimeOver_2 = 500012,           //时间到服务器统计

        FlashGame_Win_2 = 500013,                //玩过一局游戏游戏胜利
        FlashGame_init_2 = 500014,           //初始化金币  金币没有的时候需要用超级道具来初始化金币
        FlashGame_prop_2 = 500015,           //获取道具的情况
        FlashGame_Say_2 = 500016,            //互相聊天
        FlashGame_Team_2 = 500017,           //获取战队的数据（分数）
        FlashGame_LoginTest_2 = 500018,          //连接Openfire服务器登陆
        MediaTheatre_MeidaGetType = 60001,           //媒体剧场 获取年级
        MediaTheatre_MediaGetSynchroStudyOneTwo = 60002,     //媒体剧场 获取段号（一二段）
        MediaTheatre_MediatGetQuarterClassList = 60003,      //媒体剧场 获取课程季
        MediaTheatre_GetMediatByGrade = 60004,               //媒体剧场 通过年级选择获取媒体数据
        MediaTheatre_GetMediatByQuarterClass = 60005,        //媒体剧场 通过课程季选择获取媒体数据
        MediaTheatre_MediaGetSingleWord = 60006,             //媒体剧场 通过mediaid 获取单词表
        MediaTheatre_GetQuestionByMediat = 60007,            //媒体剧场 点击媒体获取相对应的课后习题
        MediaTheatre_GetQuestionListByID = 60008,            //根据获取的媒体ID 获取相对应的习题题号
        MediaTheatre_MediaGetNewWord = 60009,                //媒体剧场 通过mediaid 获取生词表
        MediaTheatre_SingleWord = 600010,                    //单词预习表显示
        MediaTheatre_CH_SingleWord = 600011,                 //中文单词预习表显示
        MediaTheatre_ChineseNewWordSearch = 600012,              //中文生词查询
        MediaTheatre_ChineseNewWordAddSearch = 600013,               //中文生词增补搜索
        MediaTheatre_GetSingleWord = 600014,                 //预习模块显示的文件
        /// <summary>
        /// The download group uses four-digit codes 7001 to 7007, which sit below the Login codes
        /// rather than in a ten-thousand block of their own.
        /// </summary>
        MediadownloadFactory_downoladFile = 7001,            //媒体剧场，生词本，预习本下载
        MediadownloadFactory_downoladImage = 7002,           //媒体剧场，生词本，预习本
        MediadownloadFactory_DownFlashFile = 7003,           //课程习题库下载文件
        MediadownloadFactory_DownNewWord = 7004,             //新增生词查询列表下载
        MediadownloadFactory_DownSingleWord = 7005,          //中文预习查询列表下载
        
        MediadownloadFactory_DownSingleWordList = 7006,      //预习模块下载文件
        MediadownloadFactory_DownNewWordList = 7007,         //生词模块下载文件

        /// <summary>
        /// Say codes run 80001 to 80009 and then 800010 to 800012, so a lookup by leading digits
        /// must allow for both widths.
        /// </summary>
        Say_getTeacherList = 80001,                          //获取教师列表
        Say_sayInfoToTeacher = 80002,                    //向教师发送消息
        Say_GetOffLinemsg = 80003,                           //获取离线消息
        Say_TeacherLogin = 80004,                            //教师登陆
        Say_getStudentList = 80005,                          //获取学生列表
        Say_sayInfoToStudent = 80006,                        //向学生发送消息
        Say_StudentLogin = 80007,                            //学生登陆
        Say_GerAllStudent = 80008,                           //获取服务器所有在线学生
        Say_TeacherRegistration = 80009,                 //教师登陆历史
        Say_StudentRegistration = 800010,                    //学生登陆历史
        Say_VoiceLink = 800011,                          //专属教师登陆内部
        Say_TeacherRegistration2 = 800012,                   //教师登陆2 内部AI
        /// <summary>
        /// Tutor takes 90001 to 90005, the last five-digit block before the codes widen to six
        /// digits.
        /// </summary>
        Tutor_SubjectsChoiceLoad = 90001,                    //智能辅导 学科选择，获取习题树
        Tutor_IntelligenttutoringLoad = 90002,               //智能辅导 通过学科章节，获取内容
        Tutor_IntelligenttutoringGetQuestionDetail = 90003,  //智能辅导 通过习题id获取习题详情
        Tutor_ResultstatisticsGetMedia = 90004,              //智能辅导 获取图文数据
        Tutor_IntelligenttutoringSubmit = 90005,             //智能辅导 习题提交答卷
        /// <summary>
        /// StudyAnalysis continues with 1000xx codes, which stay clear of both the Tutor block and
        /// the 100010 Login member.
        /// </summary>
        StudyAnalysis_GetStudentQueInfo = 100001,           //学习分析：获取我的信息
        StudyAnalysis_GetGradeInfo = 100002,                //学习分析 获取年级
        StudyAnalysis_GetVersionInfo = 100003,              //学习分析 获取版本
        StudyAnalysis_GetQueErrorCount = 100004,            //学习分析：统计错题
        StudyAnalysis_GetAllStudentTopicByError = 100005,   //学习分析：班级情况统计
        StudyAnalysis_GetQuestionListByQuestionID = 100006, //学习分析 根据习题Id获取习题
        StudyAnalysis_RecordStudyTime = 100007,             //学习分析 统计学习时长
        /// <summary>
        /// FunExercises uses seven-digit codes from 1100001 to 1100004. These fit in the int that
        /// an enum uses by default, so no explicit underlying type is needed for them.
        /// </summary>
        FunExercises_SaveData = 1100001,       //趣味练习：提交每次成绩
        FunExercises_ReaderData = 1100002,     //趣味练习：查看每次成绩
        FunExercises_GetTopicids = 1100003,    //趣味练习：获取某模块（听见啊 看动画）反正是子模块的习题树id
        FunExercises_GetTopic = 1100004,       //趣味练习：获取某id 的题型（具体的题）
    }
}
