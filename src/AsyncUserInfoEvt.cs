/*
 * Event arguments carrying a state code and a message, both set once in the constructor and
 * read-only afterwards.
 */
using System;

namespace AcFun_Mg
{
    public class AsyncUserInfoEvt : EventArgs
    {
        private string message;
        private EnumStateCode code;
        public EnumStateCode Code { get => code; }
        public string Message { get => message; }
        public AsyncUserInfoEvt(EnumStateCode _code, string msg)
        {
            message = msg;
            code = _code;
        }
    }
}
