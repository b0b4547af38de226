/*
 * Static helpers for the rest of the library. GetAsync is the single HTTP GET path, and
 * M3u8FileParse uses it to turn a playlist into ordered absolute segment URLs. SetCookies writes
 * cookies into WinINet for the browser, ReleaseSource copies embedded resources beside the
 * program, and ConverteVideo runs ffmpeg to join the downloaded segments. Failures come back as
 * empty strings or arrays rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace AcFun_Mg
{
    /// <summary>
    /// 网络请求、m3u8解析、资源释放、Cookie写入与视频合并
    /// </summary>
    public static class Utils
    {
        //由调用方给出Cookie头, 不使用CookieContainer
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false });

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetSetCookie(string lpszUrl, string lpszCookieName, string lpszCookieData);

        /// <summary>
        /// GET请求, 失败时返回空字符串
        /// </summary>
        public static async Task<string> GetAsync(string url, IDictionary<string, string> headers = null, IDictionary<string, string> query = null)
        {
            if (query != null && query.Count > 0)
            {
                // "x?a=1" with {b: "c d"} becomes "x?a=1&b=c%20d"; keys and values are escaped and
                // the separator depends on an existing '?'.
                url += (url.Contains("?") ? "&" : "?") + string.Join("&", query.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
            }
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                foreach (var kv in headers ?? new Dictionary<string, string>())
                {
                    // Headers are added without validation; a name that still cannot go on the
                    // request is dropped silently.
                    request.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                }
                using (HttpResponseMessage response = await client.SendAsync(request))
                {
                    // A non-success status gives "", the same result as an exception or an empty
                    // body.
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 解析m3u8, 按顺序返回各分片的绝对地址
        /// </summary>
        public static string[] M3u8FileParse(string m3u8Url)
        {
            // Blocks on the async call.
            string content = GetAsync(m3u8Url).Result;
            if (content == "")
            {
                return new string[0];
            }
            Uri baseUri = new Uri(m3u8Url);
            return content.Split('\n').Select(line => line.Trim())
                .Where(line => line != "" && !line.StartsWith("#"))
                .Select(line => new Uri(baseUri, line).AbsoluteUri).ToArray();
        }

        /// <summary>
        /// 把内嵌资源释放到程序目录
        /// </summary>
        public static void ReleaseSource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // A missing resource name writes nothing and raises no error.
                if (stream == null)
                {
                    return;
                }
                // File.Create overwrites an existing file.
                using (FileStream file = File.Create(Path.Combine(AppContext.BaseDirectory, name)))
                {
                    stream.CopyTo(file);
                }
            }
        }

        /// <summary>
        /// 通过WinINet把Cookie写入浏览器
        /// </summary>
        public static void SetCookies(string host, string domain, IDictionary<string, string> cookies, string path, string expires)
        {
            foreach (var kv in cookies)
            {
                // For "10086" under ".acfun.cn", "/" and an expiry this gives "10086;
                // domain=.acfun.cn; path=/; expires=..."; an empty expires drops that attribute.
                string data = kv.Value + "; domain=" + domain + "; path=" + path + (expires != "" ? "; expires=" + expires : "");
                // The URL is always https plus the host and "/", whatever the path; the result is
                // not checked.
                InternetSetCookie("https://" + host + "/", kv.Key, data);
            }
        }

        public static string GetVideoFmt(VideoFormat fmt)
        {
            // MP4 gives "mp4".
            return fmt.ToString().ToLower();
        }

        /// <summary>
        /// 用ffmpeg合并分片, 返回输出文件路径, 失败时返回空字符串
        /// </summary>
        public static string ConverteVideo(string id, string mergeFileList, string downloadDirectory, VideoFormat fmt)
        {
            string output = Path.Combine(downloadDirectory, id + "." + GetVideoFmt(fmt));
            try
            {
                // The concat demuxer reads the list file, -safe 0 lets it hold absolute paths, -c
                // copy joins without re-encoding and -y overwrites; if ffmpeg cannot be started,
                // the exception is printed and "" is returned.
                using (Process process = Process.Start("ffmpeg", new[] { "-y", "-loglevel", "error", "-f", "concat", "-safe", "0", "-i", mergeFileList, "-c", "copy", output }))
                {
                    process.WaitForExit();
                    // Any nonzero ffmpeg exit code gives "".
                    return process.ExitCode == 0 ? output : "";
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return "";
            }
        }
    }
}
