/*
 * Exception type carrying only a message, passed unchanged to Exception.
 */
using System;

namespace AcFun_Mg
{
    public class UrlTypeError:Exception
    {
        public UrlTypeError(string msg):base(msg)
        {
        }
    }
}
