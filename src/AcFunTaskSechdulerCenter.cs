/*
 * Keeps the program's set of download workers. It reads settings once, turns an m3u8 playlist into
 * a TaskItem with one segment per listed URL, wraps that item in a TaskWorker and stores the
 * worker in a concurrent map keyed by worker Id. Initialize must run before AddWorker, because the
 * map and the divider are created there. Removal and the active count work on the same map.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AcFun_Mg
{
    public class AcFunTaskSechdulerCenter
    {

        public EventHandler<TaskWorker> TaskEvtEmit;

        public Settings Settings;
       

        public int MaxConcurrentDownloads { get; private set; }
        public ConcurrentDictionary<string, TaskWorker> WorkerMap { get; private set; }
        public TaskDynamicDivide Divider { get; private set; }
        /// <summary>
        /// 通过Aria2cUtils对AcFun下载任务进行管理调高
        /// </summary>
        /// <param name="settings"></param>
        public void Initialize(Settings settings)
        {
            
            this.Settings = settings;
            WorkerMap = new ConcurrentDictionary<string, TaskWorker>();
            Divider = new TaskDynamicDivide(this);
            // Read once here, so changing the setting later does not change this limit.
            MaxConcurrentDownloads = (int)settings.GetSection("Aria2cMaxConcurrentDownloads");

            // 初始化Aria2cService
            Aria2cService.Load(settings);
        }


        /// <summary>
        /// 增加TaskItem
        /// </summary>
        /// <param name="sourceUrl"></param>
        /// <param name="m3u8Url"></param>
        /// <param name="downloadDirectory"></param>
        /// <param name="fileName"></param>
        /// <param name="priority"></param>
        /// <returns></returns>
        public TaskWorker AddWorker(string sourceUrl,string m3u8Url ,String downloadDirectory,string fileName = "", TaskPriority priority = TaskPriority.Normal)
        {
            // An empty playlist yields null instead of a worker, so callers must check the result.
            var items = Utils.M3u8FileParse(m3u8Url);
            if (items.Length == 0) return null;
            TaskItem taskItem = new TaskItem(fileName, sourceUrl);
            foreach(var item in items)
            {
                // The query string is cut off before the name is taken. For example,
                // .../seg.12.ts?k=v gives seg.12.ts, which splits into seg, 12 and ts, so the
                // index is 12 and the name is seg.12. A name whose second part is not a number
                // makes int.Parse throw.
                var cleanTsUrl = item.Split("?".ToCharArray())[0];
                var splitName = cleanTsUrl.Substring(cleanTsUrl.LastIndexOf("/")+1).Split(".".ToCharArray());
                int index = int.Parse(splitName[1]);
                TaskSubItem task = new TaskSubItem(splitName[0] + "." + splitName[1], item,index, Aria2cTaskStatus.StandBy);
                // Segments are keyed by their fresh Guid Id, so duplicate URLs still become
                // separate entries.
                taskItem.SubFiles.Add(task.Id, task);
            }
            //对每一个TaskItem创建TaskWorker

            TaskWorker worker = new TaskWorker(fileName,taskItem.Id,downloadDirectory,this, taskItem,priority,VideoFormat.MP4);
            // If the map already holds this Id, TryAdd leaves the map unchanged, but the worker is
            // still returned.
            WorkerMap.TryAdd(worker.Id, worker);
            //返回TaskWorker
            return worker;
        }

        /// <summary>
        /// 移除Worker
        /// </summary>
        /// <param name="workerId"></param>
        /// <returns></returns>
        public bool RemoveWorker(string workerId)
        {
            // Returns false both for an unknown Id and when another thread removed the entry
            // between the check and TryRemove.
            if(WorkerMap.ContainsKey(workerId))
            {
                return WorkerMap.TryRemove(workerId, out _);
            }
            return false;
        }
        
        public int ActivesTask()
        {
            // Counts workers that are Active, Paused or Waitting. StandBy, Complete, Error and
            // Removed workers are not counted.
            return WorkerMap.Values.Where(item => item.TaskStatus == Aria2cTaskStatus.Active || item.TaskStatus == Aria2cTaskStatus.Paused || item.TaskStatus == Aria2cTaskStatus.Waitting).Count();
        }
    }
}
