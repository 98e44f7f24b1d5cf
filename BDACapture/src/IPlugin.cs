using System;

namespace Lormedex.HDNE
{
    /// <summary>
    /// The capture plugin that the server drives: it tunes a channel, records it into a file and
    /// reports the recording's size.
    /// </summary>
    public interface IPlugin
    {
        void SetLogHwnd(System.IntPtr hwnd);
        bool Init();
        bool Start(String tunerName, String channelNo, String tunerId, String filePath, String reqQuality);
        bool TuneChannel(int channelNo, String filePath);
        bool Stop();
        bool Dispose();
        long GetFileSize();
        bool IsStarted { get; }
        void Retry();
    }
}
