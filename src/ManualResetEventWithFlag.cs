/*
 * A manual-reset EventWaitHandle whose IsSet tests the signal with a zero timeout, so it never
 * blocks and never clears the signal.
 */
using System.Threading;

namespace AcFun_Mg
{
    /// <summary>
    /// 可查询是否已置位的手动重置事件
    /// </summary>
    public class ManualResetEventWithFlag : EventWaitHandle
    {
        public ManualResetEventWithFlag(bool initialState) : base(initialState, EventResetMode.ManualReset)
        {
        }

        public bool IsSet()
        {
            return WaitOne(0);
        }
    }
}
