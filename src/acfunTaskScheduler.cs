/*
 * Two BaseTask subclasses poll aria2 through Aria2cService. TaskSatusUpdater refreshes the status
 * fields of every segment currently in any worker's batch in the scheduler's WorkerMap.
 * TaskGlobalStat fetches the global statistics and passes them to GlobalStatEventHandle with the
 * scheduler as sender. Each does one poll per Loop call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AcFun_Mg
{
    public class TaskSatusUpdater : BaseTask
    {
        public AcFunTaskSechdulerCenter Context;
        public TaskSatusUpdater(string name, int taskDelay, AcFunTaskSechdulerCenter context) : base(name, taskDelay)
        {
            this.Context = context;
            this.Name = name;
        }
        /// <summary>
        /// Joins every worker's CurrentTaskItem into one list, so a single TellStatus call covers
        /// all live segments. Unlike TaskWorker.Update, this raises no TaskEvtEmit.
        /// </summary>
        protected override void Loop()
        {
            IEnumerable<TaskSubItem> list = new List<TaskSubItem>();
            foreach (TaskWorker item in Context.WorkerMap.Values)
            {
                list = list.Concat(item.CurrentTaskItem);
            }
            if (list.Count() > 0)
            {
                Dictionary<string, TaskSubItem> gidItemMap = list.ToDictionary(item => item.Gid, item => item);
                string[] gidArr = gidItemMap.Keys.ToArray();
                if (gidArr.Length > 0)
                {
                    try
                    {
                        Aria2cTask[] tasks = Aria2cService.TellStatus(gidArr, "");
                        if (tasks != null)
                        {
                            foreach (Aria2cTask task in tasks)
                            {
                                gidItemMap[task.Gid].TaskStatus = task.Status;
                                gidItemMap[task.Gid].CompletedLength = task.CompletedLength;
                                gidItemMap[task.Gid].UploadSpeed = task.UploadSpeed;
                                gidItemMap[task.Gid].DownloadSpeed = task.DownloadSpeed;
                                gidItemMap[task.Gid].TotalLength = task.TotalLength;
                                gidItemMap[task.Gid].ErrorCode = task.ErrorCode;
                                gidItemMap[task.Gid].ErrorMessage = task.ErrorMessage;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
            
        }
    }

    public class TaskGlobalStat : BaseTask
    {
        public AcFunTaskSechdulerCenter Context;
        /// <summary>
        /// Called on each Loop with Context as sender and the freshly fetched global stat; nothing
        /// is called when no handler is attached.
        /// </summary>
        public EventHandler<Aria2cTaskGlobalStat> GlobalStatEventHandle;
        public TaskGlobalStat(string name, int taskDelay, AcFunTaskSechdulerCenter context) : base(name, taskDelay)
        {
            this.Context = context;
            this.Name = name;
        }
        protected override void Loop()
        {
            Aria2cTaskGlobalStat stat = Aria2cService.GetGlobalStat();
            GlobalStatEventHandle?.Invoke(Context, stat);
        }
    }
}
