/*
 * Downloads one video as a set of segment files through aria2 and then merges them into a single
 * output file. Start runs Run on a pool thread. Run waits until the scheduler has a free slot
 * under its concurrency limit, then sends batches of at most AllocatedTask segments to
 * Aria2cService.AddUri and polls them with Update. When the FileBody status becomes terminal, a
 * completed download is merged from a list file by Utils.ConverteVideo, and the temporary files
 * are deleted. Pause and Unpause toggle a flag that Run waits on before each step, and progress is
 * reported through the scheduler's TaskEvtEmit callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;

namespace AcFun_Mg
{
    //视频下载任务
    public class TaskWorker
    {
        /// <summary>
        /// Per-video description whose SubFiles are the segments to fetch. Most read-only
        /// properties below forward straight to it, so it must be set through the second
        /// constructor before they or Run are used.
        /// </summary>
        public TaskItem FileBody;

        public VideoFormat VideoFmt { get; set; }
        public TaskPriority Priority { get; set; }
        /// <summary>
        /// Set only by the second constructor, to DownloadDirectory/tmp. Segments are downloaded
        /// here, the merge list is written here, and DeleteTempFiles searches only this folder.
        /// </summary>
        public string ACTempForlder;
        public string DownloadDirectory { get; set; }
        /// <summary>
        /// Same path that Run moves the merged file to and that Remove deletes. For example,
        /// directory D, name abc and MP4 give D/abc plus the extension from Utils.GetVideoFmt.
        /// </summary>
        public string FullName
        {
            get { return Path.Combine(DownloadDirectory, Name + "." + Utils.GetVideoFmt(VideoFmt)); }
        }
        /// <summary>
        /// Read afresh on every pass of Run's loop. Zero or less makes Run only sleep, and a
        /// positive value caps how many segments one batch sends to aria2.
        /// </summary>
        public int AllocatedTask { get; set; }//分配的任务属性
        public long TaskAddTime { get; private set; }//任务添加时间
        public string Name { get; set; }
        public string Id { get; private set; }
        public AcFunTaskSechdulerCenter Context { get; private set; }
        /// <summary>
        /// Run calls WaitOne on this flag before each step, Pause resets it and Unpause sets it.
        /// IsPauseing reports the reverse of IsSet.
        /// </summary>
        private ManualResetEventWithFlag stopFlag = new ManualResetEventWithFlag(true);
        /// <summary>
        /// Segments of the batch currently handed to aria2. Update and the scheduler's
        /// TaskSatusUpdater refresh these items by Gid, and DownloadSpeed sums them.
        /// </summary>
        public List<TaskSubItem> CurrentTaskItem = new List<TaskSubItem>();
        public Queue<Aria2cTaskStatus> SigalQueue = new Queue<Aria2cTaskStatus>();
        public TaskWorker(string name, string taskId, string downloadDirectory, TaskPriority priority = TaskPriority.Normal, VideoFormat videoFmt = VideoFormat.MP4)
        {
            this.Name = name;
            this.Id = taskId;
            this.DownloadDirectory = downloadDirectory;
            this.Priority = priority;
            this.VideoFmt = videoFmt;
            this.ConverteStatus = ConverteStatus.Incorrected;
            // Whole seconds since the Unix epoch taken from the local clock, because DateTime.Now
            // is not converted to UTC before the subtraction.
            this.TaskAddTime = (Int64)(DateTime.Now - DateTime.UnixEpoch).TotalSeconds;
        }
        public TaskWorker(string name, string taskId, string downloadDirectory,
                            AcFunTaskSechdulerCenter context, TaskItem fileBody,
                            TaskPriority priority = TaskPriority.Normal, VideoFormat videoFmt = VideoFormat.MP4)
            : this(name, taskId, downloadDirectory, priority, videoFmt)
        {
            this.Context = context;
            this.FileBody = fileBody;
            // The tmp folder is created up front so that aria2 downloads and the merge list file
            // have a place to be written.
            string tmp = Path.Combine(downloadDirectory, "tmp");
            if (!Directory.Exists(tmp))
            {
                Directory.CreateDirectory(tmp);
            }
            ACTempForlder = tmp;
        }

        //TaskWorker的属性为，当前TaskItem中此属性的聚合
        public long CompletedLength
        {
            get
            {
                return FileBody.CompletedLength;
            }
        }
        public long DownloadSpeed
        {
            get
            {
                // Unlike the neighbouring properties, this sums only the live batch, so it reads
                // zero whenever CurrentTaskItem has been cleared.
                return CurrentTaskItem.Sum(item => item.DownloadSpeed);
            }
        }
        public long UploadSpeed
        {
            get
            {
                return FileBody.UploadSpeed;
            }
        }
        public int TotalFilesCount
        {
            get
            {
                return FileBody.TotalFilesCount;
            }
        }
        public int CompleteFileCount
        {
            get
            {
                return FileBody.CompleteFileCount;
            }
        }
        public ConverteStatus ConverteStatus { get; set; }
        public Dictionary<string, int> ErrorCode
        {
            get
            {
                return FileBody.ErrorCode;
            }
        }
        public Dictionary<string, string> ErrorMessage
        {
            get
            {
                return FileBody.ErrorMessage;
            }
        }
        public Aria2cTaskStatus TaskStatus
        {
            get
            {
                return FileBody.TaskStatus;
            }
        }

        //开始
        public void Start()
        {
            // Returns at once; all waiting and polling happens inside Run on the started task.
            Task.Factory.StartNew(() =>
            {
                Run();
            });
        }
        private void Run()
        {
            // The setting is in units of 100 ms, so a value of 5 gives a 500 ms sleep between
            // polls.
            int delay = (int)Context.Settings.GetSection("Aria2cWorkerDelay") * 100;
            // Segments not yet sent to aria2; the batch loop below dequeues them in SubFiles
            // order.
            Queue<TaskSubItem> queue = new Queue<TaskSubItem>(FileBody.SubFiles.Values);

            //等待并发数
            while (Context.ActivesTask() >= Context.MaxConcurrentDownloads)
            {
                // Each wait cycle still honours pause and reports through TaskEvtEmit before it
                // sleeps and rechecks the active-task count.
                stopFlag.WaitOne();
                Context.TaskEvtEmit?.Invoke(Context, this);
                Thread.Sleep(delay);
            }
            // The divider is run once this worker has passed the concurrency gate; AllocatedTask
            // is read from here on.
            Context.Divider.DispatcherTask();
            while (true)
            {
                // Local copy, so the decrements in the batch loop below leave the property
                // unchanged.
                int allocated = this.AllocatedTask;//可分配任务数
                if (allocated > 0)
                {
                    stopFlag.WaitOne();
                    // Refreshes the current batch from aria2 before the status checks.
                    Update();
                    if (TaskStatus == Aria2cTaskStatus.Complete || TaskStatus == Aria2cTaskStatus.Error
                        || TaskStatus == Aria2cTaskStatus.Removed)
                    {
                        if (TaskStatus == Aria2cTaskStatus.Complete)
                        {
                            // Emptying the batch stops these items from counting toward
                            // DownloadSpeed and from being polled by TaskSatusUpdater.
                            CurrentTaskItem.Clear();
                            // The list is named after the task Id, so Id 42 gives tmp/42.txt. It
                            // gets one file '<segment path>' line per segment, in SubFiles order.
                            string mergeFileList = Path.Combine(ACTempForlder, Id + ".txt");
                            using FileStream fs = File.Create(mergeFileList);

                            //创建临时mergefilelist
                            foreach (TaskSubItem item in FileBody.SubFiles.Values)
                            {
                                string filename = Path.Combine(ACTempForlder, item.Name + "." + item.Ext);

                                // A missing segment aborts the whole merge: the status becomes
                                // CorrectError, the list file and temporary files are deleted, and
                                // the divider is asked to redistribute before Run returns.
                                if (!File.Exists(filename))
                                {
                                    this.ConverteStatus = ConverteStatus.CorrectError;
                                    //删除ts文件
                                    try
                                    {
                                        // The prefix is the first segment's name up to its first
                                        // dot: abc.001 gives abc, so every abc*.ts and abc*.aria2
                                        // file in tmp is deleted.
                                        var NameHead = this.FileBody.SubFiles.First().Value.Name.Split(".".ToCharArray())[0];
                                        DeleteTempFiles(NameHead + "*.ts", NameHead + "*.aria2");
                                        // The list file is still open for writing here, so it is
                                        // closed before File.Delete is tried.
                                        fs.Close();
                                        if (File.Exists(mergeFileList))
                                        {
                                            File.Delete(mergeFileList);
                                        }
                                        Context.TaskEvtEmit?.Invoke(Context, this);
                                    }
                                    catch(Exception e)
                                    {
                                        Console.WriteLine(e.Message);
                                    }
                                    Context.Divider.DispatcherTask();
                                    return;
                                }
                                string mergeContent = "file '" + filename + "'" + Environment.NewLine;
                                byte[] mergeBytes = Encoding.UTF8.GetBytes(mergeContent);
                                fs.Write(mergeBytes, 0, mergeBytes.Length);
                                // Set on every appended line, so Correcting holds while the list
                                // is written until the conversion result replaces it.
                                this.ConverteStatus = ConverteStatus.Correcting;
                            }
                            fs.Close();
                            // An empty return counts as a failed conversion; any other value is
                            // taken as the path of the converted file.
                            string convertFile = Utils.ConverteVideo(Id, mergeFileList, DownloadDirectory, VideoFmt);

                            if (convertFile != string.Empty)
                            {
                                string filename = Path.Combine(DownloadDirectory, Name + "." + Utils.GetVideoFmt(VideoFmt));
                                // If a file already exists at the final name, it is kept and the
                                // new conversion is deleted.
                                if (!File.Exists(filename))
                                {
                                    File.Move(convertFile, filename);
                                }
                                else
                                {
                                    File.Delete(convertFile);
                                }
                                this.ConverteStatus = ConverteStatus.Corrected;
                            }
                            else
                            {
                                this.ConverteStatus = ConverteStatus.CorrectError;
                            }
                            //合并完成后删除下载文件
                            try
                            {
                                // Same prefix rule as in the missing-segment branch; the outer
                                // catch also logs any failure of First or Split.
                                var NameHead = this.FileBody.SubFiles.First().Value.Name.Split(".".ToCharArray())[0];
                                DeleteTempFiles(NameHead + "*.ts", NameHead + "*.aria2");
                                if (File.Exists(mergeFileList))
                                {
                                    File.Delete(mergeFileList);
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                            // Raised after cleanup so that listeners see the final ConverteStatus.
                            Context.TaskEvtEmit?.Invoke(Context, this);
                        }
                        // The divider runs for every terminal status, Complete, Error or Removed,
                        // and then break ends Run.
                        Context.Divider.DispatcherTask();
                        break;
                    }
                    else if (CurrentTaskItem.All(item => item.TaskStatus == Aria2cTaskStatus.Complete))
                    {
                        // All is true on an empty list, so the first pass starts the first batch.
                        // Later passes wait until every segment in the batch is Complete.
                        CurrentTaskItem.Clear();
                        while (allocated > 0 && queue.Count > 0)
                        {
                            try
                            {
                                // A pause can stall a batch between two submissions.
                                stopFlag.WaitOne();

                                TaskSubItem subitem = queue.Dequeue();
                                // Each segment goes to aria2 with the tmp folder as its dir
                                // option. The returned Gid is how Update and TaskSatusUpdater find
                                // the item again.
                                string gid = Aria2cService.AddUri(subitem.Id, new string[] { subitem.Url },
                                    new Dictionary<string, string> { { "dir", ACTempForlder } });

                                subitem.Gid = gid;
                                CurrentTaskItem.Add(subitem);

                                allocated -= 1;
                                Update();
                                Thread.Sleep(delay);
                            }
                            catch (InvalidOperationException)
                            {
                                // An InvalidOperationException ends the batch with whatever was
                                // already added.
                                break;
                            }
                        }
                    }
                }

                // Poll interval of the outer loop, which also applies while AllocatedTask is zero.
                Thread.Sleep(delay);
            }
        }
        public bool IsPauseing
        {
            get
            {
                return !stopFlag.IsSet();
            }
        }
        public bool IsCompleted
        {
            get
            {
                // Same terminal set that ends Run. It says nothing about whether the merge
                // succeeded; ConverteStatus records that.
                return TaskStatus == Aria2cTaskStatus.Complete || TaskStatus == Aria2cTaskStatus.Error
                        || TaskStatus == Aria2cTaskStatus.Removed;
            }
        }
        /// <summary>
        /// If the task is already paused, returns false without touching the flag; otherwise
        /// returns the result of Reset.
        /// </summary>
        public bool Pause()
        {
            if (stopFlag.IsSet())
            {
                return stopFlag.Reset();
            }
            return false;
        }
        /// <summary>
        /// Mirror of Pause: returns false when not paused, otherwise the result of Set.
        /// </summary>
        public bool Unpause()
        {
            if (!stopFlag.IsSet())
            {
                return stopFlag.Set();
            }
            return false;
        }

        public async Task Remove(bool removeResult = false)
        {
            await Task.Factory.StartNew(() =>
            {
                // For a finished task, only the merged output file may be deleted, and only when
                // removeResult is true; delete errors are ignored.
                if (TaskStatus == Aria2cTaskStatus.Complete)
                {
                    if (removeResult)
                    {
                        string filename = Path.Combine(DownloadDirectory, Name + "." + Utils.GetVideoFmt(VideoFmt));
                        if (File.Exists(filename))
                        {
                            try
                            {
                                File.Delete(filename);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                else
                {
                    // Only sub-items whose last known state is Active, Paused, Error or Waitting
                    // are force-removed from aria2.
                    var runingSubTask = FileBody.SubFiles.Values.Where(item => item.TaskStatus == Aria2cTaskStatus.Active
                                        || item.TaskStatus == Aria2cTaskStatus.Paused || item.TaskStatus == Aria2cTaskStatus.Error
                                        || item.TaskStatus == Aria2cTaskStatus.Waitting).ToList();
                    foreach (var subtask in runingSubTask)
                    {
                        Aria2cService.ForceRemove(subtask.Gid);
                    }
                    //移除下载的ts文件和aria2文件
                    try
                    {
                        var NameHead = this.FileBody.SubFiles.First().Value.Name.Split(".".ToCharArray())[0];
                        // Uses the pattern .ts.aria2, narrower than the *.aria2 used in Run. If
                        // SubFiles is empty, First throws, the catch swallows it and nothing is
                        // deleted.
                        DeleteTempFiles(NameHead + "*.ts", NameHead + "*.ts.aria2");
                    }
                    catch (Exception)
                    {
                        //do nothing
                    }


                }

            });
        }

        /// <summary>
        /// Each pattern is tried separately, so an error on one does not stop the next, though it
        /// skips the remaining files of that pattern.
        /// </summary>
        private void DeleteTempFiles(params string[] patterns)
        {
            foreach (string pattern in patterns)
            {
                try
                {
                    foreach (string file in Directory.GetFiles(ACTempForlder, pattern))
                    {
                        File.Delete(file);
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                catch (ArgumentException) { }
            }
        }

        /// <summary>
        /// Refreshes only this worker's batch and raises TaskEvtEmit only when TellStatus returns a
        /// non-null array. A Gid returned by aria2 that is missing from the map throws on lookup;
        /// like any TellStatus failure, it is logged and ends that refresh.
        /// </summary>
        private void Update()
        {
            if (CurrentTaskItem.Count() > 0)
            {
                Dictionary<string, TaskSubItem> gidItemMap = CurrentTaskItem.ToDictionary(item => item.Gid, item => item);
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
                            Context.TaskEvtEmit?.Invoke(Context, this);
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
}
