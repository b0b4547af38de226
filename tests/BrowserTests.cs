/*
 * Opens the browser with two cookies, then reads the files named by WININET_COOKIES and
 * IEXPLORE_LOG to check that each cookie was written and the browser received the target link.
 */
using AcFun_Mg;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

// Run through stubs/run: WinINet and iexplore.exe are stand-ins that share a cookie-store file.
public class BrowserTests
{
    [Fact]
    public void OpensTheBrowserWithTheCookies()
    {
        string target = "https://www.acfun.cn/v/ac1001?from=test";
        IEBrowser browser = new IEBrowser("IE");
        browser.RunWithCookies(target, "www.acfun.cn", ".acfun.cn",
            new Dictionary<string, string> { { "auth_key", "10086" }, { "acPasstoken", "tok" } }, "Sun, 20 Dec 2026 08:00:00 GMT");
        // Waits for exit so both files are complete before they are read.
        browser.BrowserProces.WaitForExit();
        string[] store = File.ReadAllLines(Environment.GetEnvironmentVariable("WININET_COOKIES"));
        foreach (string cookie in new[] { "auth_key\t10086", "acPasstoken\ttok" })
        {
            // Each expected line is the tab-separated URL, name and data; the URL holds only the
            // host, not the target's path or query.
            Assert.Contains($"https://www.acfun.cn/\t{cookie}; domain=.acfun.cn; path=/; expires=Sun, 20 Dec 2026 08:00:00 GMT", store);
        }
        Assert.Contains(target, File.ReadAllLines(Environment.GetEnvironmentVariable("IEXPLORE_LOG")));
    }
}
