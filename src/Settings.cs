/*
 * Holds fixed default settings in a dictionary and hands them out by name. GetSection returns
 * object, so callers cast to int or string, and an unknown name throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AcFun_Mg
{
    /// <summary>
    /// 程序设置, 各项为int或string; aria2c以守护进程运行, 路径均为绝对路径
    /// </summary>
    public class Settings
    {
        private readonly Dictionary<string, object> sections = new Dictionary<string, object>()
        {
            { "Aria2cHost", "localhost" },
            { "Aria2cPort", 6800 },
            { "Aria2cSessionPath", Path.Combine(AppContext.BaseDirectory, "aria2c.session") },
            { "Aria2cMaxRetry", 5 },
            { "Aria2cConnectTimeOut", 60 },
            { "Aria2cDownloadSpeed", 0 },
            { "Aria2cUploadSpeed", 0 },
            { "Aria2cMaxConcurrentDownloads", 5 },
            { "Aria2cDownLoadDirectory", Path.Combine(AppContext.BaseDirectory, "Download") },
            { "Aria2cPath", AppContext.BaseDirectory },
            { "Aria2cWorkerDelay", 5 },
        };

        public object GetSection(string name)
        {
            // Nothing is read from disk; every call returns these built-in values.
            return sections[name];
        }
    }
}
