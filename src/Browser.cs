/*
 * Launches an external browser at a target URL, optionally writing cookies first through
 * Utils.SetCookies. The base constructor calls the subclass's path lookup, so BrowserPath is set
 * before any launch. RunBrowser starts the process and keeps it for the BrowserProces getter. The
 * IE variant uses "iexplore.exe" and cookie path "/".
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace AcFun_Mg
{
    public abstract class Browser
    {
        public string Name
        { get; set; }
        public string BrowserPath
        { get; set; }
        public Process BrowserProces
        {
            get
            {
                return browserProces;
            }
        }
        protected Process browserProces;

        public Browser(string name)
        {
            Name = name;
            // Virtual call from the base constructor: the override runs before the subclass
            // constructor body.
            GetBrowserPath();
        }
        //跳转浏览器并携带cookie
        public abstract void RunWithCookies(string target, string host, string domain, IDictionary<string, string> cookies, string expires = "");

        //跳转浏览器
        public void RunBrowser(string target)
        {
            Process process = Process.Start(BrowserPath, target);
            // Replaces any earlier process reference; Process.Start may return null when no new
            // process starts.
            browserProces = process;
        }

        //获取浏览器路径
        protected abstract void GetBrowserPath();

    }

    //IE浏览器
    public class IEBrowser : Browser
    {
        public IEBrowser(string name) : base(name)
        {
        }

        protected override void GetBrowserPath()
        {
            BrowserPath = "iexplore.exe";
        }

        public override void RunWithCookies(string target, string host, string domain, IDictionary<string, string> cookies, string expires = "")
        {
            string path = "/";
            // Cookies are set before launching, so the browser can send them with its first
            // request.
            Utils.SetCookies(host, domain, cookies, path, expires);
            RunBrowser(target);
        }
    }
}
