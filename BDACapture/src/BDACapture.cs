/*
 * Wraps a native capture library as a plugin that records a tuned channel to a file. Init loads
 * the native plugin and builds its graph. Start or TuneChannel then stops the graph, tunes using
 * per-channel option values and starts recording to the given path. Stop, Retry and GetFileSize
 * work from the state those calls leave behind, and Dispose tears the graph and plugin down.
 */
using System;
using Lormedex.Frameworks.IOC.ServiceLocator.Interfaces;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace Lormedex.HDNE
{
    public class BDACapture : IPlugin
    {
        [DllImport("HDNECapture.dll", EntryPoint = "InitPlugin")]
        public static extern bool InitPlugin();
        [DllImport("HDNECapture.dll", EntryPoint = "DestroyPlugin")]
        public static extern bool DestroyPlugin();
        [DllImport("HDNECapture.dll", EntryPoint = "CreateGraph")]
        public static extern bool CreateGraph();
        [DllImport("HDNECapture.dll", EntryPoint = "DestroyGraph")]
        public static extern bool DestroyGraph();
        [DllImport("HDNECapture.dll", EntryPoint = "StartGraph")]
        public static extern bool StartGraph([MarshalAs(UnmanagedType.LPWStr)] string FileName);
        [DllImport("HDNECapture.dll", EntryPoint = "StopGraph")]
        public static extern bool StopGraph();
        [DllImport("HDNECapture.dll", EntryPoint = "Tune")]
        public static extern bool Tune(int PhysicalChannel, int ChannelMajor, int ChannelMinor);
        [DllImport("HDNECapture.dll", EntryPoint = "SetOutputWindowHandle")]
        public static extern void SetOutputWindowHandle(IntPtr hwnd);
        [DllImport("HDNECapture.dll", EntryPoint = "SetDumpCLSID", CharSet = CharSet.Unicode)]
        public static extern void SetDumpCLSID([MarshalAs(UnmanagedType.LPWStr)] string DumpCLSID);

        public void SetOptions(IOptions options) { _options = options; }

        public bool Start(String tunerName, String channelNo, String tunerId, String filePath, String reqQuality)
        {
            // Only channelNo and filePath are used; a non-numeric channelNo makes int.Parse throw
            // before anything is tuned.
            return TuneChannel(int.Parse(channelNo), filePath);
        }   

        public bool Init()
        {
            // The flag is static, so the native plugin is initialised at most once across all
            // instances until Dispose clears it.
            if (!_pluginInit)
            {
                InitPlugin();
                _pluginInit = true;
            }

            // A DumpCLSID option overrides the built-in identifier; without one, the literal below
            // is used.
            if (_options.Contains("DumpCLSID"))
                SetDumpCLSID(_options["DumpCLSID"]);
            else
                SetDumpCLSID("{65616EA6-3CDD-48D7-8CCC-77B79F7F7C6F}");

            // The graph must exist before TuneChannel starts it; the native result is ignored, so
            // Init reports true either way.
            CreateGraph();

            return true;
        }

        public bool Dispose()
        {
            // The graph is destroyed before the plugin it depends on.
            DestroyGraph();

            if (_pluginInit)
            {
                DestroyPlugin();
                _pluginInit = false;
            }

            return true;
        }

        private static bool _pluginInit = false;
        private string _filePath = "";
        IOptions _options = null;

        public bool TuneChannel(int channelNo, String filePath)
        {
            _filePath = filePath;
            _fileInfo = new FileInfo(filePath);

            _lastChannel = channelNo;

            // Any running capture is stopped before retuning, so the same graph can be reused for
            // the new channel.
            StopGraph();            
            Thread.Sleep(200);

            // Channel 52, for example, reads the options "52.Physical", "52.Major" and "52.Minor".
            int physicalChannel = (int)_options.GetDecimalValue(channelNo.ToString()+".Physical");
            int channelMajor = (int)_options.GetDecimalValue(channelNo.ToString() + ".Major");
            int channelMinor = (int)_options.GetDecimalValue(channelNo.ToString() + ".Minor");

            Tune(physicalChannel, channelMajor, channelMinor);

            bool ret = StartGraph(filePath);

            // IsStarted and Retry follow whether StartGraph succeeded.
            _isStarted = ret;

            return ret;
        }

        public bool Stop()
        {
            _isStarted = false;
            return StopGraph();
        }

        FileInfo _fileInfo = null;
        bool _isStarted = false;

        /// <summary>
        /// Returns 0 until a path has been tuned or while the file does not exist.
        /// </summary>
        public long GetFileSize()
        {
            if (_fileInfo != null && _fileInfo.Exists)
            {
                _fileInfo.Refresh();
                return _fileInfo.Length;
            }
            else return 0;
        }

        public void SetLogHwnd(System.IntPtr hwnd)
        {
            SetOutputWindowHandle(hwnd);
        }

        public bool IsStarted
        {
            get
            {
                return _isStarted;
            }
        }

        int _lastChannel = 52;

        /// <summary>
        /// Re-tunes the last channel and path, but only while a capture is marked started.
        /// </summary>
        public void Retry() 
        {

            if (_isStarted)
                TuneChannel(_lastChannel, _filePath);
        }
    }
}
