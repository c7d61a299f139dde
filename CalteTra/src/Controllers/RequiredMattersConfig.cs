namespace CalteTra.Controllers
{
    /// <summary>
    /// 重要事项（提醒）接口的常量：请求的Act、提醒类型、日期格式和返回信息
    /// </summary>
    public static class RequiredMattersConfig
    {
        //日期、时间格式（与数据库中的提醒日期、时间一致）
        public const string DATE_FORMAT = "yyyy-MM-dd";
        public const string TIME_FORMAT = "HH:mm";

        //请求的Act
        public const string Msg_GetList_UserOfAdmin = "GetList_UserOfAdmin";
        public const string Msg_GetList_Scripts = "GetList_Scripts";
        public const string Msg_GetList = "GetList";
        public const string Msg_GetTitleIsExits = "GetTitleIsExits";
        public const string Msg_AddReqeust = "Add";
        public const string Msg_UpdateReqeust = "Update";
        public const string Msg_DeleteReqeust = "Delete";
        public const string Msg_DelayReqeust = "Delay";
        public const string Msg_FinishReqeust = "Finish";
        public const string Msg_DeleteAllReqeust = "DeleteAll";

        //提醒类型
        public const string Msg_Type_A001 = "单次";
        public const string Msg_Type_A002 = "重复";
        public const string Msg_Type_A003 = "每日";
        public const string Msg_Type_A004 = "每周";
        public const string Msg_Type_A005 = "每月";
        public const string Msg_Type_A006 = "每季";
        public const string Msg_Type_A007 = "每年";

        //默认提醒时间
        public const string Msg_Default_Notice_eventTime = "09:00";

        //标题是否存在（返回的Act）
        public const string Msg_GetTitleIsExits_Yes = "Yes";
        public const string Msg_GetTitleIsExits_No = "No";

        //是否为管理员
        public const string Msg_True = "1";
        public const string Msg_False = "0";

        //返回信息
        public const string Msg_Success = "success";
        public const string Msg_ErrToken = "Token无效，请重新登录";
        public const string Msg_NoData = "暂无数据";
        public const string Msg_NoData_Json = "提醒事项不存在";
        public const string Msg_Err_NoMatter = "暂无提醒事项";
        public const string Msg_Err_Para = "请选择要删除的提醒事项";
        public const string Msg_Err_PlayCount = "播放次数不能为负数";
        public const string Msg_Err_Agr_Id = "缺少主键Id";
        public const string Msg_Err_Agr_notice_date = "请选择日期";
        public const string Msg_Err_Agr_notice_dayFormat = "日期格式不正确";
        public const string Msg_Err_Agr_notice_time = "请选择具体时间";
        public const string Msg_Err_Agr_notice_repeattime = "分钟数必须是数字";
        public const string Msg_Err_Agr_notice_week = "请选择 星期几";
        public const string Msg_Err_Agr_notice_day = "请选择 每月几号";
        public const string Msg_Err_Agr_notice_dayNumber = "必须是数字";
        public const string Msg_Err_Agr_notice_dayRange = "必须是1-31之间的数字";
        public const string Msg_ErrNotice_Tt = "已存在相同标题的提醒事项";
        public const string Msg_Opt_DelayOe = "设置延迟失败";
        public const string Msg_Opt_FinishOe = "设置完成失败";
        public const string Msg_Upd_ID = "ID：";
        public const string Msg_Upd_Err = "操作失败，记录可能不存在";
        public const string Msg_Upd_Success = "修改成功";
    }
}
