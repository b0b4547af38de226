/*
 * Runs a repeating job: Start launches one background thread that calls the subclass's Loop,
 * sleeps taskDelay milliseconds and repeats while the shared running flag is set. Stop only clears
 * that flag, so the thread ends on its own after its current pass.
 */
using System;
using System.Threading;

namespace AcFun_Mg
{
    /// <summary>
    /// 轮询任务基类: Start后在后台线程每隔taskDelay毫秒执行一次Loop, 直到Stop
    /// </summary>
    public abstract class BaseTask
    {
        public string Name { get; set; }
        private readonly int taskDelay;
        /// <summary>
        /// Volatile so the loop thread sees the write made by Stop on another thread.
        /// </summary>
        private volatile bool running;

        public BaseTask(string name, int taskDelay)
        {
            Name = name;
            this.taskDelay = taskDelay;
        }

        protected abstract void Loop();

        public void Start()
        {
            running = true;
            new Thread(() =>
            {
                while (running)
                {
                    // An exception from Loop is printed with the task name and polling goes on, so
                    // one failed pass does not end the task.
                    try
                    {
                        Loop();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(Name + ": " + e.Message);
                    }
                    // The sleep follows every pass, failed ones included; after Stop the thread
                    // can still finish one Loop and one full delay.
                    Thread.Sleep(taskDelay);
                }
            }) { IsBackground = true, Name = Name }.Start();
        }

        public void Stop()
        {
            running = false;
        }
    }
}
