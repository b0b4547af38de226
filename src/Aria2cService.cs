/*
 * Starts a local aria2c download daemon and drives it over JSON-RPC through the shared static rpc
 * client. Load must run first: rpc starts with an empty URL, and Load points it at the configured
 * host and port. Load then probes the daemon, and only if nothing answers does StartProcess copy
 * the settings into the static properties and launch aria2c.exe. Each other method sends one RPC
 * call and turns the reply into a bool, gid, task snapshots or global stats, treating a null reply
 * as failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace AcFun_Mg
{
    public class Aria2cService
    {
        /// <summary>
        /// Set only by StartProcess, so it stays null when Load finds a daemon already answering.
        /// </summary>
        public static Process aria2cProcess;

        //随机端口
        public static int Aria2cPort
        {
            // These properties are filled only in StartProcess; if a daemon was already running at
            // Load they keep their defaults (0 or null).
            get;
            set;
        }
        //Host
        public static string Aria2cHost
        {
            get;
            set;
        }
        //session地址
        public static string Aria2cSessionPath
        {
            get;
            set;
        }
        //默认下载目录
        public static string Aria2cDownLoadDirectory
        {
            get;
            set;
        }
        //下载速度限制 KB/s
        public static int Aria2cDownloadSpeed
        {
            get;
            set;
        }
        //上传速度限制 KB/s
        public static int Aria2cUploadSpeed
        {
            get;
            set;
        }
        //错误重试
        public static int Aria2cMaxRetry
        {
            get;
            set;
        }
        //链接超时
        public static int Aria2cConnectTimeOut
        {
            get;
            set;
        }
        //任务队列
        public static int Aria2cMaxConcurrentDownloads
        {
            get;
            set;
        }
        //服务端目录
        public static string Aria2cPath
        {
            get;
            set;
        }

        //RPC
        static JsonRpc rpc = new JsonRpc("");

        public static void Load(Settings settings)
        {
            rpc.Url = string.Format("http://{0}:{1}/jsonrpc", settings.GetSection("Aria2cHost"), settings.GetSection("Aria2cPort"));
            // If some aria2c already answers on that address, no process is started and the
            // settings below are not applied to it.
            if (!IsRunning())
            {
                StartProcess(settings);
            }
        }

        //开启服务进程
        private static void StartProcess(Settings settings)
        {
            Aria2cPort = (int)settings.GetSection("Aria2cPort");
            Aria2cHost = (string)settings.GetSection("Aria2cHost");
            Aria2cSessionPath = (string)settings.GetSection("Aria2cSessionPath");
            Aria2cMaxRetry = (int)settings.GetSection("Aria2cMaxRetry");
            Aria2cConnectTimeOut = (int)settings.GetSection("Aria2cConnectTimeOut");
            Aria2cDownloadSpeed = (int)settings.GetSection("Aria2cDownloadSpeed");
            Aria2cUploadSpeed = (int)settings.GetSection("Aria2cUploadSpeed");
            Aria2cMaxConcurrentDownloads = (int)settings.GetSection("Aria2cMaxConcurrentDownloads");
            Aria2cDownLoadDirectory = (string)settings.GetSection("Aria2cDownLoadDirectory");
            Aria2cPath = (string)settings.GetSection("Aria2cPath");
            // Plain concatenation with no separator, so Aria2cPath must end with one: "tools\"
            // gives "tools\aria2c.exe".
            string aria2cEXE = Aria2cPath + "aria2c.exe";
            if (!File.Exists(aria2cEXE))
            {
                Utils.ReleaseSource("aria2c.exe");
            }
            if (!File.Exists(Aria2cSessionPath))
            {
                // The same path serves as --input-file and --save-session, so an empty file is
                // created for the first start; Close releases the handle before aria2c opens it.
                File.Create(Aria2cSessionPath).Close();
            }
            try
            {
                // Passing the session path twice means tasks saved by the daemon are read back on
                // the next launch. Limits get a K suffix, so Aria2cDownloadSpeed 512 becomes
                // --max-overall-download-limit=512K.
                string exeArguments = string.Format(
                    " --enable-rpc " + //开启RPC服务
                    " --rpc-listen-all=false" + //只监听本机
                    " --rpc-listen-port={0}" + //端口
                    " -c -D" + //支持断点续传
                    " --pause" + //以等待挂起模式启动
                    " --input-file=\"{1}\"" +//任务列表
                    " --save-session=\"{2}\"" + //保存任务列表
                    " --max-concurrent-downloads={3}" +
                    " --max-tries={4}" + //重试次数
                    " --connect-timeout={5}" +//链接超时时间
                    " --dir=\"{6}\"" +// 默认下载路径
                    " --max-overall-upload-limit={7}K" +//上传速度
                    " --max-overall-download-limit={8}K", //下载速度
                    Aria2cPort, Aria2cSessionPath, Aria2cSessionPath, Aria2cMaxConcurrentDownloads, Aria2cMaxRetry, Aria2cConnectTimeOut, Aria2cDownLoadDirectory, Aria2cUploadSpeed, Aria2cDownloadSpeed
                );
                ProcessStartInfo info = new ProcessStartInfo(aria2cEXE, exeArguments);
                info.WorkingDirectory = Aria2cPath;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                info.CreateNoWindow = true;
                // CreateNoWindow only takes effect when UseShellExecute is false; the working
                // directory is the aria2c folder.
                info.UseShellExecute = false;
                info.RedirectStandardOutput = false;
                info.RedirectStandardError = false;
                aria2cProcess = Process.Start(info);
                // -D: aria2c returns once it runs as a daemon, and callers use the service right after Load
                aria2cProcess.WaitForExit();
            }
            catch (Exception e)
            {
                // Launch failures are only printed, and Load returns normally with no sign that
                // the daemon did not start.
                System.Console.WriteLine(e);
            }
        }

        //关闭服务进程
        public static bool Kill()
        {
            // Asks the daemon to shut itself down rather than ending a process, and reports
            // success only when the result is "OK".
            JObject jObject = rpc.Call("aria2.shutdown", "");
            return jObject != null && jObject.GetValue("result").Value<string>() == "OK";
        }

        public static string AddUri(string id, string[] uris, object args = null)
        {
            // The URI list is sent as one array parameter, and the options object is appended only
            // when given. The result is the new download's gid, or "" when there is no reply.
            JObject jObject = rpc.Call(
                "aria2.addUri",
                id,
                args != null ? new object[] { uris, args } : new object[] { uris }
            );
            return jObject != null ? jObject.GetValue("result").Value<string>() : "";
        }

        public static bool Remove(string gid)
        {
            // Remove, ForceRemove, Pause and UnPause count as successful only when the reply
            // echoes the same gid.
            JObject jObject = rpc.Call("aria2.remove", gid);
            return jObject != null && jObject.GetValue("result").Value<string>() == gid;
        }

        public static bool ForceRemove(string gid)
        {
            JObject jObject = rpc.Call("aria2.forceRemove", gid);
            return jObject != null && jObject.GetValue("result").Value<string>() == gid;
        }

        public static bool Pause(string gid)
        {
            JObject jObject = rpc.Call("aria2.pause", gid);
            return jObject != null && jObject.GetValue("result").Value<string>() == gid;
        }

        public static bool PauseAll()
        {
            // The *All calls and the shutdown call succeed only on a literal "OK" result.
            JObject jObject = rpc.Call("aria2.pauseAll", "");
            return jObject != null && jObject.GetValue("result").Value<string>() == "OK";
        }

        public static bool ForcePauseAll()
        {
            JObject jObject = rpc.Call("aria2.forcePauseAll", "");
            return jObject != null && jObject.GetValue("result").Value<string>() == "OK";
        }

        public static bool UnPause(string gid)
        {
            JObject jObject = rpc.Call("aria2.unpause", gid);
            return jObject != null && jObject.GetValue("result").Value<string>() == gid;
        }

        public static bool UnPauseAll()
        {
            JObject jObject = rpc.Call("aria2.unpauseAll", "");
            return jObject != null && jObject.GetValue("result").Value<string>() == "OK";
        }

        public static bool IsRunning()
        {
            JObject jObject = rpc.Call("aria2.getVersion", "");
            // True when getVersion replies with a non-empty version string; Load relies on this to
            // decide whether to launch.
            return jObject != null && jObject["result"]["version"].Value<string>() != "";
        }

        /// <summary>
        /// Aria2cTask[] TellStatus
        /// </summary>
        public static Aria2cTask[] TellStatus(string[] gids, string id = "")
        {
            // All gids go into one system.multicall, each entry shaped
            // {"params":[gid,[keys]],"methodName":"aria2.tellStatus"}, so a single round trip
            // returns every status with only the listed keys.
            JArray multicallParams = new JArray();
            foreach (string gid in gids)
            {
                JObject tellStatusCall = JObject.FromObject(new Dictionary<string, object[]>() {
                  { "params",new object[]{
                      gid,
                      new string[]{
                          "completedLength",
                          "dir",
                          "downloadSpeed",
                          "gid",
                          "status",
                          "totalLength",
                          "uploadLength",
                          "uploadSpeed",
                          "errorCode",
                          "errorMessage",
                      }
                  }}
                });
                tellStatusCall["methodName"] = "aria2.tellStatus";
                multicallParams.Add(tellStatusCall);
            }
            JObject jObject = rpc.Call("system.multicall", id, new object[] { multicallParams });
            if (jObject != null)
            {
                // The result lines up with the gids in order, and each element is a one-item array
                // holding the status object, hence the [i][0] below. An empty result, as with no
                // gids, or a null reply returns null instead of an empty array.
                JArray array = jObject.GetValue("result").Value<JArray>();
                if (array.Count != 0)
                {
                    Aria2cTask[] aria2cTasks = new Aria2cTask[array.Count];
                    for (int i = 0; i < aria2cTasks.Length; ++i)
                    {
                        string strStatus = array[i][0].Value<JObject>().GetValue("status").Value<string>();
                        int errorCode = 0;
                        string errorMessage = "";
                        // Error details are read only for complete or error tasks; other states
                        // keep 0 and "".
                        if (strStatus == "complete" || strStatus == "error")
                        {
                            errorCode = array[i][0].Value<JObject>().GetValue("errorCode").Value<int>();
                            errorMessage = array[i][0].Value<JObject>().GetValue("errorMessage").Value<string>();
                        }
                        aria2cTasks[i] = new Aria2cTask
                        {
                            Gid = array[i][0].Value<JObject>().GetValue("gid").Value<string>(),
                            Dir = array[i][0].Value<JObject>().GetValue("dir").Value<string>(),
                            CompletedLength = array[i][0].Value<JObject>().GetValue("completedLength").Value<long>(),
                            TotalLength = array[i][0].Value<JObject>().GetValue("totalLength").Value<long>(),
                            UploadLength = array[i][0].Value<JObject>().GetValue("uploadLength").Value<long>(),
                            DownloadSpeed = array[i][0].Value<JObject>().GetValue("downloadSpeed").Value<long>(),
                            UploadSpeed = array[i][0].Value<JObject>().GetValue("uploadSpeed").Value<long>(),
                            ErrorCode = errorCode,
                            ErrorMessage = errorMessage,
                            Status = (
                                strStatus == "active" ? Aria2cTaskStatus.Active :
                                strStatus == "waiting" ? Aria2cTaskStatus.Waitting :
                                strStatus == "paused" ? Aria2cTaskStatus.Paused :
                                strStatus == "error" ? Aria2cTaskStatus.Error :
                                strStatus == "complete" ? Aria2cTaskStatus.Complete :
                                strStatus == "removed" ? Aria2cTaskStatus.Removed :
                                Aria2cTaskStatus.NoStatus
                            ),
                        };
                    }
                    return aria2cTasks;
                }
            }
            return null;
        }

        public static Aria2cTaskGlobalStat GetGlobalStat()
        {
            JObject jObject = rpc.Call("aria2.getGlobalStat", "");
            if (jObject != null)
            {
                // The result object is deserialized with Newtonsoft's case-insensitive name
                // matching, so "numActive" fills NumActive and string numbers are converted to
                // int.
                return JsonConvert.DeserializeObject< Aria2cTaskGlobalStat >(jObject.GetValue("result").ToString());
            }
            return null;
        }

        public static bool Aria2cChangeGlobalOption(IDictionary<string, string> option)
        {
            // The dictionary goes as the single parameter and changes the running daemon only. The
            // static properties keep the values read at startup.
            JObject jObject = rpc.Call("aria2.changeGlobalOption", "", new object[] { option });
            return jObject != null && jObject.GetValue("result").Value<string>() == "OK";
        }

    }

    /// <summary>
    /// A snapshot of one download built by TellStatus. ErrorCode and ErrorMessage are set only when
    /// the status is Complete or Error.
    /// </summary>
    public class Aria2cTask
    {
        public string Gid
        { get; set; }
        public string Dir
        { get; set; }
        public Aria2cTaskStatus Status
        { get; set; }
        public long CompletedLength
        { get; set; }
        public long TotalLength
        { get; set; }
        public long UploadLength
        { get; set; }
        public long DownloadSpeed
        { get; set; }
        public long UploadSpeed
        { get; set; }
        public int ErrorCode
        { get; set; }
        public string ErrorMessage
        { get; set; }

    }
    /// <summary>
    /// Filled by GetGlobalStat through JSON deserialization of the aria2.getGlobalStat result.
    /// </summary>
    public class Aria2cTaskGlobalStat
    {
        public int DownloadSpeed
        { get; set; }
        public int UploadSpeed
        { get; set; }
        public int NumActive
        { get; set; }
        public int NumWaiting
        { get; set; }
        public int NumStopped
        { get; set; }
        public int NumStoppedTotal
        { get; set; }

    }
}
