/*
 * Holds a session with the site. Cookies passed in by the caller are stored, joined into a Cookie
 * header and sent with a request to the personal-info endpoint. The reply is parsed as JSON: on a
 * zero result code the user name is copied into the AcUser and a success event is raised,
 * otherwise a failure event is raised. Whether the session counts as logged in depends only on
 * whether any cookies are held, and Reset clears both the cookies and the user.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace AcFun_Mg
{
    /// <summary>
    /// 网站操作流类
    /// </summary>
    public class AcFun
    {

        //用户信息URL
        private const string userInfoUrl = "https://www.acfun.cn/rest/pc-direct/user/personalInfo";

        /// <summary>
        /// AyncUserInfo invokes this with no null check, so a handler must be attached before
        /// syncing.
        /// </summary>
        public EventHandler<AsyncUserInfoEvt> AsyncUserEmitMsg;


        //cookies
        private Dictionary<string, string> cookies = new Dictionary<string, string>();

        private AcUser user = new AcUser();

        /// <summary>
        /// Reset swaps in a new AcUser, so a reference taken before Reset no longer reflects later
        /// syncs.
        /// </summary>
        public AcUser User { get { return user;} }

        //是否登录
        public bool Alive { get { return cookies.Count > 0; } }


        /// <summary>
        /// 异步获取用户信息
        /// </summary>
        /// <returns></returns>
        public async Task AyncUserInfo()
        {
            //获取基本用户信息
            var headers = new Dictionary<string, string>()
            {
               {"Cookie" , GetCookies() },
               { "Host","www.acfun.cn"},
            };
            // Only a JsonException from the parsing below is caught; anything thrown by this call
            // propagates to the caller.
            string resp = await Utils.GetAsync(userInfoUrl, headers, null);
            try
            {
                var result = JObject.Parse(resp);
                // A result code of 0 counts as success; any other value raises the failure event.
                if(result["result"].Value<int>() == 0)
                {
                    var info = result["info"];
                    // Only the name is taken from the reply; the other AcUser fields keep their
                    // current values.
                    user.Name = info["userName"].Value<string>();
                    
                    AsyncUserEmitMsg(this, new AsyncUserInfoEvt(EnumStateCode.AsyncInfoSuccess, "数据同步成功."));
                }
                else
                {
                    AsyncUserEmitMsg(this, new AsyncUserInfoEvt(EnumStateCode.AysncInfoFailed, "数据同步失败."));
                }
            }
            catch(JsonException)
            {
                AsyncUserEmitMsg(this, new AsyncUserInfoEvt(EnumStateCode.AysncInfoFailed, "数据同步失败."));
            }
        }


        /// <summary>
        /// 设置Cookies
        /// </summary>
        /// <param name="_cookies"></param>
        public void SetCookies(IDictionary<string,string> _cookies)
        {
            
            if(_cookies != null)
            {
                // The entries are copied, so later changes to the caller's dictionary do not
                // affect this session. A null argument leaves the current cookies in place.
                cookies = new Dictionary<string, string>(_cookies);
            }
            
        }

        public void Reset()
        {
            // After this, Alive is false until SetCookies is given a non-empty dictionary.
            cookies.Clear();
            user = new AcUser();
        }

        /// <summary>
        /// 获取Cookies
        /// </summary>
        /// <returns></returns>
        public string GetCookies()
        {
            StringBuilder sb = new StringBuilder();
            foreach(var kv in cookies)
            {
                // Each pair ends with a semicolon and no space; for example, a=1 and b=2 give
                // a=1;b=2;
                sb.Append(kv.Key + "=" + kv.Value + ";");
            }
            return sb.ToString();
        }

    }

    /// <summary>
    /// AcFun用户信息
    /// </summary>
    public class AcUser
    {
        /// <summary>
        /// 用户名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 是否签名
        /// </summary>
        public bool Signed { get; set; }

        /// <summary>
        /// 用户描述
        /// </summary>
        public string Desc { get; set; }

        /// <summary>
        /// 视频个数
        /// </summary>
        public int VideoList { get; set; }

        /// <summary>
        /// 关注人数量
        /// </summary>
        public int Following { get; set; }

        /// <summary>
        /// 粉丝数量
        /// </summary>
        public int Followers { get; set; }

        /// <summary>
        /// 香蕉数量
        /// </summary>
        public int Banans { get; set; }

        /// <summary>
        /// 金香蕉数量
        /// </summary>
        public int GoldenBanans { get; set; }

        /// <summary>
        /// 用户等级
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// 用户ID
        /// </summary>
        public int Uid { get; set; }

    }
}
