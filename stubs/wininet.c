/* Stand-in for Windows' WinINet (wininet.dll): InternetSetCookie appends the cookie to the
   cookie-store file named by WININET_COOKIES, one "url<TAB>name<TAB>data" line a cookie. */
#include <stdio.h>
#include <stdlib.h>

int InternetSetCookie(const char *url, const char *name, const char *data)
{
    const char *store = getenv("WININET_COOKIES");
    FILE *file = fopen(store ? store : "wininet-cookies.txt", "a");
    if (!file)
        return 0;
    fprintf(file, "%s\t%s\t%s\n", url, name, data);
    return fclose(file) == 0;
}
