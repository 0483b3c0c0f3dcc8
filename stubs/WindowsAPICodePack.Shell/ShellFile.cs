// Stand-in for the WindowsAPICodePack-Shell package, which is not served here. It holds only the
// members that ConvertVideoToUSM calls, and reads the frame rate with ffprobe through FFMpegCore.
using System;
using FFMpegCore;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFile
    {
        private ShellFile(string path)
        {
            Properties = new ShellProperties(path);
        }

        public ShellProperties Properties { get; private set; }

        public static ShellFile FromFilePath(string path)
        {
            return new ShellFile(path);
        }
    }

    public class ShellProperties
    {
        internal ShellProperties(string path)
        {
            System = new ShellSystemProperties(path);
        }

        public ShellSystemProperties System { get; private set; }
    }

    public class ShellSystemProperties
    {
        internal ShellSystemProperties(string path)
        {
            Video = new ShellVideoProperties(path);
        }

        public ShellVideoProperties Video { get; private set; }
    }

    public class ShellVideoProperties
    {
        private readonly string path;

        internal ShellVideoProperties(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Frames per thousand seconds, as the shell reports it; null when the file has no video.
        /// </summary>
        public ShellProperty<uint?> FrameRate
        {
            get
            {
                var video = FFProbe.Analyse(path).PrimaryVideoStream;
                return new ShellProperty<uint?>(video == null ? (uint?)null : (uint)Math.Round(video.FrameRate * 1000));
            }
        }
    }

    public class ShellProperty<T>
    {
        internal ShellProperty(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
