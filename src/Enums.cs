/*
 * Status and option values shared by the download, resource and user code.
 */
namespace AcFun_Mg
{
    //下载任务状态
    public enum Aria2cTaskStatus
    {
        Active,
        /// <summary>
        /// Spelled as shown; the member names are what the code compares against.
        /// </summary>
        Waitting,
        Paused,
        Error,
        Complete,
        Removed,
        StandBy,
        NoStatus
    }

    public enum MediaType
    {
        Video,
        Article
    }

    //视频清晰度
    public enum QualityType
    {
        _2160P,
        _1080P60,
        _720P60,
        _1080PPlus,
        _1080P,
        _720P,
        _540P,
        _360P
    }

    public enum EnumStateCode
    {
        AsyncInfoSuccess,
        AysncInfoFailed
    }

    public enum TaskPriority
    {
        Normal
    }

    public enum VideoFormat
    {
        MP4
    }

    //视频合并状态
    public enum ConverteStatus
    {
        Incorrected,
        Correcting,
        /// <summary>
        /// Corrected and CorrectError are the final merge states that the example waits for.
        /// </summary>
        Corrected,
        CorrectError
    }
}
