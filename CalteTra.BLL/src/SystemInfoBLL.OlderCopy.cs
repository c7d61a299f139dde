/*
 * Forwards system information reads and writes to SystemInfoDAL without extra checks, and each
 * method returns the DAL's result. The methods cover the top system record, version, shutdown and
 * wait flags, the registration flag, paths, background music, and token and VIP info fields.
 */
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class SystemInfoBLL
    {
        DataHelper20251029 dataHelper;

        private SystemInfoDAL mSystemInfoDAL;

        private UserInfoBLL mUserInfoBLL;

        public SystemInfoBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            this.mSystemInfoDAL = new SystemInfoDAL(this.dataHelper);
            // UserInfoBLL shares the same data helper instance.
            this.mUserInfoBLL = new UserInfoBLL(this.dataHelper);
        }
        public int Insert(SystemInfoModel m)
        {
            return this.mSystemInfoDAL.Insert(m);
        }

        public int UpdateEndTime(DateTime EndTime)
        {
            return this.mSystemInfoDAL.UpdateEndTime(EndTime);
        }

        public SystemInfoModel? GetTop1Model()
        {
            return this.mSystemInfoDAL.GetTop1Model();
        }

        public SystemInfoModel? GetVersion()
        {
            return this.mSystemInfoDAL.GetVersion();
        }

        public int SetShutDown(int si_shutdown)
        {
            return this.mSystemInfoDAL.SetShutDown(si_shutdown);
        }
        /// <summary>
        /// Flags are passed as bool; how they are stored is left to the DAL.
        /// </summary>
        public int SetWaitConvertVideo(bool ConvertVideo)
        {
            return this.mSystemInfoDAL.SetWaitConvertVideo(ConvertVideo);
        }

        public int SetWaitGetThumbnail(bool GetThumbnail)
        {
            return this.mSystemInfoDAL.SetWaitGetThumbnail(GetThumbnail);
        }

        public int SetForbiddenReg(bool ForbiddenReg)
        {
            return this.mSystemInfoDAL.SetForbiddenReg(ForbiddenReg);
        }

        public int SetPaths(string paths)
        {
            return this.mSystemInfoDAL.SetPaths(paths);
        }

        /// <summary>
        /// The five strings go to the DAL in the same order; time values stay strings and are not
        /// parsed here.
        /// </summary>
        public int UpdateTokenAndVipInfo(string si_phone, string si_ui_token, string si_stime, string si_etime, string si_server_time)
        {
            return this.mSystemInfoDAL.UpdateTokenAndVipInfo(si_phone, si_ui_token, si_stime, si_etime, si_server_time);
        }

        public int Update(SystemInfoModel m)
        {
            return this.mSystemInfoDAL.Update(m);
        }
        public int SetBgMusic(string si_homepage_bg_music)
        {
            return this.mSystemInfoDAL.SetBgMusic(si_homepage_bg_music);
        }
    }
}
