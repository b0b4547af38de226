/*
 * Models a download job as a parent TaskItem that holds a dictionary of TaskSubItem segments. Each
 * segment is a single fetch with its own progress, speed, error and status fields. The parent
 * hides the base counters with read-only properties that recompute totals from its segments on
 * every read, so callers update only the segments. The parent's status comes from a fixed priority
 * order over segment states. Its error fields become per-segment maps keyed by segment Id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AcFun_Mg
{
    /// <summary>
    /// 下载项目基础
    /// </summary>
    public class TaskItemBase
    {
        public string Gid { get; set; }

        public string Name { get; private set; }

        public string Id { get; private set; }

        public long CompletedLength { get; set; }

        public long DownloadSpeed { get; set; }

        public long UploadSpeed { get; set; }

        public long TotalLength { get; set; }

        public string Url { get; private set; }

        public int ErrorCode { get; set; }

        public string ErrorMessage { get; set; }

        public Aria2cTaskStatus TaskStatus { get; set; }

        /// <summary>
        /// Each item gets a fresh Id, a Guid written as 32 hex digits with no hyphens ("N" format).
        /// Gid is left unset here.
        /// </summary>
        public TaskItemBase(string name,string url) { Name = name;Url = url;Id = Guid.NewGuid().ToString("N"); }

    }

    /// <summary>
    /// 子下载项目基础
    /// </summary>
    public class TaskSubItem:TaskItemBase
    {
        public int Index { get; private set; }
        /// <summary>
        /// Every segment reports the fixed extension ts, whatever its URL ends with.
        /// </summary>
        public string Ext => "ts";

        /// <summary>
        /// Status defaults to StandBy, so a new segment counts as not yet started.
        /// </summary>
        public TaskSubItem(string name, string url,int index,Aria2cTaskStatus status = Aria2cTaskStatus.StandBy):base(name,url) { Index = index;TaskStatus = status; }
    }

    public class TaskItem : TaskItemBase
    {

        public string M3u8Url { get; private set; }

        /// <summary>
        /// Keyed by each segment's own Id, so each key is unique per segment. This is a public
        /// mutable field that the scheduler fills directly.
        /// </summary>
        public Dictionary<string, TaskSubItem> SubFiles = new Dictionary<string, TaskSubItem>();

        /// <summary>
        /// 下载项目
        /// </summary>
        /// <param name="name"></param>
        /// <param name="url"></param>
        public TaskItem(string name, string url) : base(name, url) { }


        /// -------统计数据项------///
        public new long CompletedLength
        {
            get
            {
                // Sums only positive segment values, so zero or negative entries are ignored; for
                // example, segments at 100, 0 and 250 give 350. Because these members are declared
                // new, the sum is seen only through a TaskItem reference. Through a TaskItemBase
                // reference, the base auto-property is read instead.
                return SubFiles.Where(item => item.Value.CompletedLength > 0).Sum(item => item.Value.CompletedLength);
            }
        }
        public new long DownloadSpeed
        {
            get
            {
                return SubFiles.Where(item => item.Value.DownloadSpeed > 0).Sum(item => item.Value.DownloadSpeed);
            }
        }
        public new long TotalLength
        {
            get
            {
                // Segments whose TotalLength is still zero add nothing, so this total grows as
                // segment sizes are filled in.
                return SubFiles.Where(item => item.Value.TotalLength > 0).Sum(item => item.Value.TotalLength);
            }
        }
        public new long UploadSpeed
        {
            get
            {
                return SubFiles.Where(item => item.Value.UploadSpeed > 0).Sum(item => item.Value.UploadSpeed);
            }
        }

        public int TotalFilesCount { get { return SubFiles.Count; } }
        /// <summary>
        /// Counts only Complete segments; together with TotalFilesCount it gives progress such as 3
        /// of 10.
        /// </summary>
        public int CompleteFileCount { get { return SubFiles.Where(item => item.Value.TaskStatus == Aria2cTaskStatus.Complete).Count(); } }
        /// <summary>
        /// 获取当前TaskItem状态的ID值
        /// </summary>
        public new Aria2cTaskStatus TaskStatus
        {
            get
            {
                // The checks run in this order, so a single Active segment makes the whole item
                // Active even if others are in Error. For example, a mix of Paused and Error
                // segments gives Paused.
                if (SubFiles.Any(item => item.Value.TaskStatus == Aria2cTaskStatus.Active))
                {
                    return Aria2cTaskStatus.Active;
                }
                else if (SubFiles.Any(item => item.Value.TaskStatus == Aria2cTaskStatus.Paused))
                {
                    return Aria2cTaskStatus.Paused;
                }
                else if (SubFiles.Any(item => item.Value.TaskStatus == Aria2cTaskStatus.Error))
                {
                    return Aria2cTaskStatus.Error;
                }
                else if (SubFiles.Any(item => item.Value.TaskStatus == Aria2cTaskStatus.Waitting))
                {
                    return Aria2cTaskStatus.Waitting;
                }
                else if (SubFiles.All(item => item.Value.TaskStatus == Aria2cTaskStatus.Complete))
                {
                    // Reached only when no segment is Active, Paused, Error or Waitting. All is
                    // true on an empty dictionary, so an item with no segments reports Complete.
                    return Aria2cTaskStatus.Complete;
                }
                else if (SubFiles.All(item => item.Value.TaskStatus == Aria2cTaskStatus.Removed))
                {
                    return Aria2cTaskStatus.Removed;
                }
                else if(SubFiles.All(item => item.Value.TaskStatus == Aria2cTaskStatus.StandBy))
                {
                    return Aria2cTaskStatus.StandBy;
                }
                // A mix such as some Complete and some StandBy segments matches none of the All
                // checks and falls through to Active.
                return Aria2cTaskStatus.Active;
            }
        }

        public Dictionary<string, int> ErrorCode
        {
            get
            {
                // Keys are segment Ids, and only segments currently in Error are included, so the
                // map is empty when none have failed. Each read builds a new dictionary.
                return SubFiles.Where(item => item.Value.TaskStatus == Aria2cTaskStatus.Error).ToDictionary(item => item.Key, item => item.Value.ErrorCode);
            }
        }

        public Dictionary<string, string> ErrorMessage
        {
            get
            {
                return SubFiles.Where(item => item.Value.TaskStatus == Aria2cTaskStatus.Error).ToDictionary(item => item.Key, item => item.Value.ErrorMessage);
            }
        }
    }

    
}
