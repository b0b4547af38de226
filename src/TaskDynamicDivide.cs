/*
 * Splits the center's MaxConcurrentDownloads across unfinished workers and gives finished workers
 * zero, writing each share to AllocatedTask.
 */
using System;
using System.Linq;

namespace AcFun_Mg
{
    /// <summary>
    /// 把最大并发数分给未完成的TaskWorker, 每个至少一个; 已完成的分配0
    /// </summary>
    public class TaskDynamicDivide
    {
        public AcFunTaskSechdulerCenter Context { get; private set; }

        public TaskDynamicDivide(AcFunTaskSechdulerCenter context)
        {
            Context = context;
        }

        public void DispatcherTask()
        {
            // With no unfinished workers the loop below never runs, so there is no division by
            // zero.
            var workers = Context.WorkerMap.Values.Where(item => !item.IsCompleted).ToList();
            foreach (TaskWorker worker in Context.WorkerMap.Values.Where(item => item.IsCompleted))
            {
                worker.AllocatedTask = 0;
            }
            for (int i = 0; i < workers.Count; i++)
            {
                // 余数分给前面的worker
                int share = Context.MaxConcurrentDownloads / workers.Count + (i < Context.MaxConcurrentDownloads % workers.Count ? 1 : 0);
                // With 7 workers and 5 slots the last two would get 0 and are raised to 1, so the
                // total can exceed the maximum.
                workers[i].AllocatedTask = Math.Max(1, share);
            }
        }
    }
}
