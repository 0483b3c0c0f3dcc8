/*
 * Builds Vita mod files from a chosen video, a cover PNG and an optional WAV preview by running
 * external command-line tools one after another on the UI thread. The tools write to a temp folder
 * under the application directory. The open-button handlers store full paths in fields, and
 * convertButton_Click reads them to pick a job: audio only to out\, video only to an out\ USM, or
 * a full song pack folder. No exit codes are read, so most steps are judged by whether their
 * output file exists. OutConsole logs each line and lets the window repaint between steps, and the
 * at9tool and medianoche paths come from saved settings that Window_Loaded asks for on first
 * start.
 */
using Microsoft.WindowsAPICodePack.Shell;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;
using System.Net;
using ACB_AWB_Creator;
using IAVT_Convert_Module;
using System.Windows.Threading;

namespace IAVT_Mod_Tools
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Base folder for temp\, resources\, tools\, out\ and the song pack folder. Every path
        /// below is built by plain concatenation, so it relies on BaseDirectory ending with a
        /// separator.
        /// </summary>
        private static string APP_PATH = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Scratch folder where the tools write fixed-name outputs such as audio.at9, video.264,
        /// audio.wav, video.usm and texture.gxt, which later steps find by those names.
        /// </summary>
        private string TEMP_PATH = APP_PATH + "temp\\";
        /// <summary>
        /// Source of the base game files that ModifySongParam works on when nothing is downloaded
        /// from the Vita.
        /// </summary>
        private string RESOURCES_PATH = APP_PATH + "resources\\";

        /// <summary>
        /// Full path of the selected video, or null after a cancelled dialog. Its file name without
        /// extension also names the output USM and the song pack folder.
        /// </summary>
        private string videoFile;
        private bool vitaDownload = false;
        /// <summary>
        /// Full path of the optional WAV. The audio-only and song pack jobs use it only when
        /// audioPreviewCheckBox is checked, while the video-only job runs only when it is empty.
        /// </summary>
        private string audioFile;
        private double audioLength = Double.NaN;
        /// <summary>
        /// Full path of the cover PNG; a song pack is refused without it.
        /// </summary>
        private string textureFile;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void videoOpenButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog f = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Open video file",
                Filter = "Video File|*.mp4;*.avi;*.mkv"
            };

            switch (f.ShowDialog())
            {
                case System.Windows.Forms.DialogResult.OK:
                    // The full path is kept for processing, while the box shows only the file
                    // name. On cancel both the text and the stored path are cleared.
                    videoFile = f.FileName;
                    videoPath.Text = f.SafeFileName;
                    break;
                case System.Windows.Forms.DialogResult.Cancel:
                    videoFile = null;
                    videoPath.Text = null;
                    break;
                default:
                    videoFile = null;
                    videoPath.Text = null;
                    break;
            }
        }

        /// <summary>
        /// Follows the same pattern as the video dialog: OK stores the full path and shows the
        /// name, and any other result clears both.
        /// </summary>
        private void textureOpenButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog f = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Open picture file",
                Filter = "PNG file|*.png"
            };

            switch (f.ShowDialog())
            {
                case System.Windows.Forms.DialogResult.OK:
                    textureFile = f.FileName;
                    texturePath.Text = f.SafeFileName;
                    break;
                case System.Windows.Forms.DialogResult.Cancel:
                    textureFile = null;
                    texturePath.Text = null;
                    break;
                default:
                    textureFile = null;
                    texturePath.Text = null;
                    break;
            }
        }

        /// <summary>
        /// The WAV chosen here goes straight to at9tool, either on its own or as the song pack's
        /// preview in place of the audio taken from the video.
        /// </summary>
        private void audioOpenButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog f = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Open audio file",
                Filter = "WAVE file|*.wav"
            };

            switch (f.ShowDialog())
            { 
                case System.Windows.Forms.DialogResult.OK:
                    audioFile = f.FileName;
                    audioPreviewPath.Text = f.SafeFileName;
                    break;
                case System.Windows.Forms.DialogResult.Cancel:
                    audioFile = null;
                    audioPreviewPath.Text = null;
                    break;
                default:
                    audioFile = null;
                    audioPreviewPath.Text = null;
                    break;
            }
        }

        /// <summary>
        /// The checkbox only enables the picker. Unchecking keeps audioFile set, so
        /// convertButton_Click tests IsChecked as well as the path.
        /// </summary>
        private void audioPreviewCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            audioOpenButton.IsEnabled = true;
            audioPreviewPath.IsEnabled = true;
        }

        private void audioPreviewCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            audioOpenButton.IsEnabled = false;
            audioPreviewPath.IsEnabled = false;
        }

        /// <summary>
        /// Encodes a WAV to TEMP_PATH\audio.at9 with at9tool from the saved settings path, adding
        /// -wholeloop when loop is true. The caller checks for audio.at9 afterwards because the
        /// exit code is not read.
        /// </summary>
        private void at9tool(string filename, bool loop)
        {
            OutConsole("Converting audio...");
            Process at9 = new Process(); 
            at9.StartInfo.CreateNoWindow = true;
            at9.StartInfo.UseShellExecute = false;
            at9.StartInfo.RedirectStandardOutput = true;
            at9.StartInfo.FileName = Properties.Settings.Default.at9toolPath;
            if (loop)
            {
                at9.StartInfo.Arguments = "-e -br 144 -wholeloop \"" + filename + "\" \"" + TEMP_PATH + "audio.at9\"";
            }
            else
            {
                at9.StartInfo.Arguments = "-e -br 144 \"" + filename + "\" \"" + TEMP_PATH + "audio.at9\"";
            }
            at9.Start();

            // Standard output is read to its end before WaitForExit, so a full pipe cannot stall
            // the child while this thread waits; each line is echoed through OutConsole.
            System.IO.StreamReader Stdout = at9.StandardOutput;
            while (!Stdout.EndOfStream)
            {
                string line = Stdout.ReadLine();
                OutConsole(line);
            }
            at9.WaitForExit();
            at9.Close();
            OutConsole("Done!");
        }

        /// <summary>
        /// Runs tools\iavt-gentextool.exe to turn the PNG into TEMP_PATH\texture.gxt. Nothing is
        /// redirected, so it simply waits for the tool to exit.
        /// </summary>
        private void iavt_gentextool(string filename)
        {
            OutConsole("Converting texture...");
            Process texTool = new Process();
            texTool.StartInfo.CreateNoWindow = true;
            texTool.StartInfo.UseShellExecute = false;
            texTool.StartInfo.FileName = APP_PATH + "tools\\iavt-gentextool.exe";
            texTool.StartInfo.Arguments = "\"" + filename + "\" \"" + TEMP_PATH + "texture.gxt\"";
            texTool.Start();
            texTool.WaitForExit();
            texTool.Close();
            OutConsole("Done!");
        }

        /// <summary>
        /// Runs the same at9tool encode as at9tool(), then hands audio.at9 and a chosen output path
        /// to AFS2Worker.create_afs2 to produce an .awb.
        /// </summary>
        private void ConvertAudioToAFS2(string filename, bool loop, string songid)
        {
            OutConsole("Converting audio...");
            string output = null;
            Process at9 = new Process();
            at9.StartInfo.CreateNoWindow = true;
            at9.StartInfo.UseShellExecute = false;
            at9.StartInfo.RedirectStandardOutput = true;
            at9.StartInfo.FileName = Properties.Settings.Default.at9toolPath;
            // With songid "7", loop true gives temp\M7_preview.awb and loop false gives
            // temp\M7.awb.
            if (loop)
            {
                at9.StartInfo.Arguments = "-e -br 144 -wholeloop \"" + filename + "\" \"" + TEMP_PATH + "audio.at9\"";
                output = TEMP_PATH + "M" + songid + "_preview.awb";
            }
            else
            {
                at9.StartInfo.Arguments = "-e -br 144 \"" + filename + "\" \"" + TEMP_PATH + "audio.at9\"";
                output = TEMP_PATH + "M" + songid + ".awb";
            }

            // An empty or null songid overrides the name chosen above and writes to out\ under the
            // source name, so C:\x\song.wav gives out\song.awb.
            if (String.IsNullOrEmpty(songid))
            {
                output = APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(filename) + ".awb";
            }
            at9.Start();

            System.IO.StreamReader Stdout = at9.StandardOutput;
            while (!Stdout.EndOfStream)
            {
                string line = Stdout.ReadLine();
                OutConsole(line);
            }
            at9.WaitForExit();
            at9.Close();
            // A missing AT9 file means at9tool failed. The caller sees it by the missing .awb.
            if (!File.Exists(TEMP_PATH + "audio.at9"))
            {
                OutConsole("\r\nat9tool conversion failed!");
                return;
            }
            // The caller confirms success by looking for this output .awb, since nothing is
            // returned.
            AFS2Worker.create_afs2(TEMP_PATH + "audio.at9", output);
            OutConsole("Done!");
        }

        /// <summary>
        /// Runs three tools in a fixed order: x264 encodes the video track to video.264, ffmpeg
        /// extracts the soundtrack to audio.wav, and medianoche muxes both into video.usm. Each
        /// stage returns early if its output is missing, so later files stay absent and the
        /// caller's existence checks show the failure.
        /// </summary>
        private void ConvertVideoToUSM(string filename)
        {
            OutConsole("\r\nConverting video...");
            var shellFile = ShellFile.FromFilePath(filename);
            double fps = (Convert.ToDouble(shellFile.Properties.System.Video.FrameRate.Value) / 1000);
            Process x264 = new Process();
            x264.StartInfo.CreateNoWindow = true;
            x264.StartInfo.UseShellExecute = false;
            x264.StartInfo.RedirectStandardError = true;
            x264.StartInfo.FileName = APP_PATH + "tools\\x264.exe";
            // Invariant culture keeps the decimal point, so 29.97 is not passed as 29,97 on comma
            // locales. The encode scales to 960x544, which the medianoche call also passes as
            // -disp_size, and writes a raw H.264 stream with a keyframe at least every 30 frames.
            x264.StartInfo.Arguments = "--fps " + fps.ToString(System.Globalization.CultureInfo.InvariantCulture) + " --level 3 --video-filter resize:width=960,height=544,method=spline --slices 1 --no-scenecut --profile high --threads 0 --lookahead-threads 0 --aud --direct auto --me umh --nal-hrd vbr "
                + " --bitrate 7000 --vbv-maxrate 2388 --vbv-bufsize 1335 --ref 2 --bframes 0 --b-adapt 0 --keyint 30 -o \"" + TEMP_PATH + "video.264\" \"" + filename + "\"";

            x264.Start();
            // x264 reports progress on standard error, which is why that stream, not standard
            // output, is redirected and drained before waiting.
            System.IO.StreamReader Stderr = x264.StandardError;
            while (!Stderr.EndOfStream)
            {
                string line = Stderr.ReadLine();
                OutConsole(line);
            }

            x264.WaitForExit();
            x264.Close();
            if (!File.Exists(TEMP_PATH + "video.264"))
            {
                OutConsole("\r\nx264 conversion failed!");
                return;
            }
            OutConsole("Done!");

            OutConsole("Demuxing video file with ffmpeg...");
            Process ffmpeg = new Process();
            ffmpeg.StartInfo.CreateNoWindow = true;
            ffmpeg.StartInfo.UseShellExecute = false;
            ffmpeg.StartInfo.RedirectStandardError = true;
            ffmpeg.StartInfo.FileName = APP_PATH + "tools\\ffmpeg.exe";
            // ffmpeg picks the output format from the .wav extension, so the input's audio is
            // written as a WAV with no other options.
            ffmpeg.StartInfo.Arguments = "-i \"" + filename + "\" \"" + TEMP_PATH + "audio.wav\"";

            ffmpeg.Start();
            Stderr = ffmpeg.StandardError;
            while (!Stderr.EndOfStream)
            {
                string line = Stderr.ReadLine();
                OutConsole(line);
            }

            ffmpeg.WaitForExit();
            ffmpeg.Close();
            if (!File.Exists(TEMP_PATH + "audio.wav"))
            {
                OutConsole("\r\nDemuxing failed!");
                return;
            }
            OutConsole("Done!");

            OutConsole("Muxing into USM...");
            Process medianoche = new Process();
            medianoche.StartInfo.CreateNoWindow = true;
            medianoche.StartInfo.UseShellExecute = false;
            medianoche.StartInfo.RedirectStandardOutput = true;
            medianoche.StartInfo.FileName = Properties.Settings.Default.usmPath;
            // The two inputs are exactly the video.264 and audio.wav made above, and the output
            // name is the one the existence check below and the caller expect.
            medianoche.StartInfo.Arguments = "-video00=\"" + TEMP_PATH + "video.264\" -out=\"" + TEMP_PATH + "video.usm\" -disp_size=960,544  -hca -hca_quality=4 -audio00=\"" + TEMP_PATH + "audio.wav\"";

            medianoche.Start();
            System.IO.StreamReader Stdout = medianoche.StandardOutput;
            while (!Stdout.EndOfStream)
            {
                string line = Stdout.ReadLine();
                OutConsole(line);
            }
            medianoche.WaitForExit();
            // Close releases the process handle, as after each earlier step.
            medianoche.Close();
            if (!File.Exists(TEMP_PATH + "video.usm"))
            {
                OutConsole("\r\nConversion to .usm failed!");
                return;
            }
            OutConsole("Done!");
        }

        private void ftpCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            vitaIP.IsEnabled = true;
            vitaDownload = true;
        }

        private void ftpCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            vitaIP.IsEnabled = false;
            vitaDownload = false;
        }

        /// <summary>
        /// Picks the job from which inputs are set. Nothing usable is an error, a checked preview
        /// WAV alone becomes an .awb in out\, a video without audio or texture becomes a .usm in
        /// out\, and anything else must be a complete song pack. All tool work runs synchronously
        /// here, and only OutConsole's dispatcher call lets the log update meanwhile.
        /// </summary>
        private void convertButton_Click(object sender, RoutedEventArgs e)
        {
            // CreateDirectory returns the existing folder when present, so tempDir is valid on
            // every run before it goes to Ext.Clean.
            DirectoryInfo tempDir = Directory.CreateDirectory(TEMP_PATH);
            Ext.Clean(tempDir);

            // A video picked with nothing else fails this test and moves on. A WAV picked with the
            // preview box unchecked, and no video or texture, lands here.
            if (String.IsNullOrEmpty(videoFile) && String.IsNullOrEmpty(textureFile) && (audioPreviewCheckBox.IsChecked == false || String.IsNullOrEmpty(audioFile)))
            {
                OutConsole("\r\n\r\nError: You haven't selected any files!");
                return;
            }

            // Audio-only job: the WAV is encoded with looping, moved to out\ under its own name,
            // and wrapped into a .awb beside it, then the intermediate .at9 is deleted.
            if (String.IsNullOrEmpty(videoFile) && String.IsNullOrEmpty(textureFile) && audioPreviewCheckBox.IsChecked == true && String.IsNullOrEmpty(audioFile) == false)
            {
                if (!File.Exists(Properties.Settings.Default.at9toolPath))
                {
                    OutConsole("\r\nat9tool.exe not found! Please make sure it's in the directory selected at the first startup!");
                    return;
                }

                at9tool(audioFile, true);

                if (!File.Exists(TEMP_PATH + "audio.at9"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                Directory.CreateDirectory(APP_PATH + "out");
                // File.Move throws when the destination exists, so an older output of the same
                // name is deleted first; the same guard appears for the .usm below.
                if (File.Exists(APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(audioFile) + ".at9"))
                {
                    File.Delete(APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(audioFile) + ".at9");
                }

                File.Move(TEMP_PATH + "audio.at9", APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(audioFile) + ".at9");
                AFS2Worker.create_afs2(APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(audioFile) + ".at9", APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(audioFile) + ".awb");
                File.Delete(APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(audioFile) + ".at9");

                OutConsole("\r\n\r\nAll Done! Your audio is in \\out\\");
                return;
            }

            // Video to USM conversion here
            if (String.IsNullOrEmpty(audioFile) && String.IsNullOrEmpty(textureFile))
            {
                // videoFile is always set in this branch, because with audioFile and textureFile
                // both empty the first check would otherwise have returned.
                if (!File.Exists(Properties.Settings.Default.at9toolPath))
                {
                    OutConsole("\r\nat9tool.exe not found! Please make sure it's in the directory selected at the first startup!");
                    return;
                }

                if (!File.Exists(APP_PATH + "tools\\x264.exe"))
                {
                    OutConsole("\r\nx264.exe not found! Please download and place x264.exe in the 'tools' directory.");
                    return;
                }

                if (!File.Exists(APP_PATH + "tools\\ffmpeg.exe"))
                {
                    OutConsole("\r\nffmpeg.exe not found! Please download and place ffmpeg.exe in the 'tools' directory.");
                    return;
                }

                if (!File.Exists(Properties.Settings.Default.usmPath))
                {
                    OutConsole("\r\nmedianoche.exe not found! Please make sure it's in the directory selected at the first startup!");
                    return;
                }

                // ConvertVideoToUSM reports its own failures but returns nothing, so its three
                // outputs are checked again here to decide whether to continue.
                ConvertVideoToUSM(videoFile);

                if (!File.Exists(TEMP_PATH + "video.264"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                if (!File.Exists(TEMP_PATH + "audio.wav"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                if (!File.Exists(TEMP_PATH + "video.usm"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                Directory.CreateDirectory(APP_PATH + "out");
                if (File.Exists(APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(videoFile) + ".usm"))
                {
                    File.Delete(APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(videoFile) + ".usm");
                }
                File.Move(TEMP_PATH + "video.usm", APP_PATH + "out\\" + Path.GetFileNameWithoutExtension(videoFile) + ".usm");
                // The temp folder is handed to Ext.Clean only after the .usm has been moved out of
                // it.
                Ext.Clean(tempDir);
                OutConsole("All Done! Your video is in \\out\\" + Path.GetFileNameWithoutExtension(videoFile) + ".usm");
                return;
            }

            // Song pack job from here on. All inputs and all five tools are checked before
            // anything runs, so a missing piece stops the job before any tool starts.
            if (String.IsNullOrEmpty(songName.Text) || String.IsNullOrEmpty(songArtist.Text) || String.IsNullOrEmpty(songBPM.Text))
            {
                OutConsole("\r\n\r\nError: You must input song name, artist and BPM!");
                return;
            }

            if (String.IsNullOrEmpty(videoFile) || String.IsNullOrEmpty(textureFile))
            {
                OutConsole("\r\n\r\nError: A song pack needs a video and a cover picture!");
                return;
            }

            // The IP is required only when the FTP box is checked, and its format is not checked
            // here.
            if (String.IsNullOrEmpty(vitaIP.Text) && ftpCheckBox.IsChecked == true)
            {
                OutConsole("\r\n\r\nError: You haven't entered Vita IP address!");
                return;
            }

            if (!File.Exists(Properties.Settings.Default.at9toolPath))
            {
                OutConsole("\r\nat9tool.exe not found! Please make sure it's in the directory selected at the first startup!");
                return;
            }

            if (!File.Exists(APP_PATH + "tools\\x264.exe"))
            {
                OutConsole("\r\nx264.exe not found! Please download and place x264.exe in the 'tools' directory.");
                return;
            }

            if (!File.Exists(APP_PATH + "tools\\ffmpeg.exe"))
            {
                OutConsole("\r\nffmpeg.exe not found! Please download and place ffmpeg.exe in the 'tools' directory.");
                return;
            }

            if (!File.Exists(Properties.Settings.Default.usmPath))
            {
                OutConsole("\r\nmedianoche.exe not found! Please make sure it's in the directory selected at the first startup!");
                return;
            }

            if (!File.Exists(APP_PATH + "tools\\iavt-gentextool.exe"))
            {
                OutConsole("\r\niavt-gentextool.exe not found! Please make sure you have downloaded and extracted the tools correctly!");
                return;
            }

            // songid comes from ModifySongParam and names every per-song file that
            // GenerateSongPack moves. wave stays open until CreateDummies because its TotalTime is
            // read twice.
            string songid = null;
            WaveFileReader wave = null;

            // With FTP on, the files are fetched from the Vita into TEMP_PATH and edited there;
            // otherwise RESOURCES_PATH is used. A WebException ends the job after the temp folder
            // goes to Ext.Clean.
            if (ftpCheckBox.IsChecked == true)
            {
                OutConsole("\r\nDownloading files from Vita...");
                try
                {
                    IAVT_Convert.GetFilesFromVita(vitaIP.Text, TEMP_PATH);
                }
                catch (WebException ex)
                {
                    OutConsole("\r\nError! " + ex.Message);
                    Ext.Clean(tempDir);
                    return;
                }

                ConvertVideoToUSM(videoFile);

                if (!File.Exists(TEMP_PATH + "video.264"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                if (!File.Exists(TEMP_PATH + "audio.wav"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                if (!File.Exists(TEMP_PATH + "video.usm"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                // The length of the WAV taken from the video is passed as the song's duration, and
                // the returned id is used for all later file names.
                wave = new WaveFileReader(TEMP_PATH + "audio.wav");
                songid = IAVT_Convert.ModifySongParam(TEMP_PATH, songArtist.Text, songName.Text, songBPM.Text, wave.TotalTime);
            }

            else
            {
                ConvertVideoToUSM(videoFile);

                if (!File.Exists(TEMP_PATH + "video.264"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                if (!File.Exists(TEMP_PATH + "audio.wav"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                if (!File.Exists(TEMP_PATH + "video.usm"))
                {
                    OutConsole("\r\nConversion failed!");
                    return;
                }

                wave = new WaveFileReader(TEMP_PATH + "audio.wav");
                songid = IAVT_Convert.ModifySongParam(RESOURCES_PATH, songArtist.Text, songName.Text, songBPM.Text, wave.TotalTime);
            }

            // The preview is the chosen WAV when the box is checked, and the video's own
            // soundtrack otherwise. Loop is true in both calls, so with a non-empty songid the
            // output is M<songid>_preview.awb, which the next check looks for.
            if (audioPreviewCheckBox.IsChecked == true)
            {
                ConvertAudioToAFS2(audioFile, true, songid);
            }

            else
            {
                ConvertAudioToAFS2(TEMP_PATH + "audio.wav", true, songid);
            }
            if (!File.Exists(TEMP_PATH + "M" + songid + "_preview.awb"))
            {
                // The reader is closed on this early exit too, releasing audio.wav.
                wave.Close();
                OutConsole("\r\nConversion failed!");
                return;
            }
            // A texture was checked for above, so the tool always gets a file.
            iavt_gentextool(textureFile);
            // CreateDummies gets the BPM text, the duration in seconds as a string (a 3:05 track
            // gives 185), and the id.
            IAVT_Convert.CreateDummies(songBPM.Text, wave.TotalTime.TotalSeconds.ToString(), songid);
            // Closing here means no reader still holds audio.wav when GenerateSongPack hands the
            // temp folder to Ext.Clean.
            wave.Close();
            GenerateSongPack(songid);

            OutConsole("All Done! Please upload the contents of the " + APP_PATH + Path.GetFileNameWithoutExtension(videoFile) + " folder to your PS Vita at ux0:/app/PCSG00355/ (ux0:/patch/PCSG00355/ for cartridge users) overwriting any files asked.");
        }

        /// <summary>
        /// Appends a line to the log box and moves the caret and view to the end. It then runs an
        /// empty Dispatcher.Invoke at Background priority, which returns only after higher-priority
        /// work such as layout and rendering has run, so the text appears while a tool keeps the UI
        /// thread busy.
        /// </summary>
        private void OutConsole(string output)
        {
            OutputBlock.AppendText(output + "\r\n");
            OutputBlock.Focus();
            OutputBlock.CaretIndex = OutputBlock.Text.Length;
            OutputBlock.ScrollToEnd();
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }

        /// <summary>
        /// Builds the pack folder named after the video file under APP_PATH and moves 20 files into
        /// it from TEMP_PATH, renaming the USM, texture and audio to names built from songid.
        /// File.Move throws if a source is missing or a destination exists, so the first missing
        /// file stops all later moves.
        /// </summary>
        private void GenerateSongPack(string songid)
        {
            string packFolder = Path.GetFileNameWithoutExtension(videoFile);

            CreateDirStructure(packFolder);
            // The destinations are resolved under APP_PATH, where CreateDirStructure builds the
            // folders, not against the process's current directory.
            packFolder = APP_PATH + packFolder;
            File.Move(TEMP_PATH + "song_list_param.csv", packFolder + "\\resource\\common\\boot\\song_list_param.csv");
            File.Move(TEMP_PATH + "song_list_param_nico.csv", packFolder + "\\resource\\common\\boot\\song_list_param_nico.csv");
            File.Move(TEMP_PATH + "d2a_text_jp.u16", packFolder + "\\resource\\common\\d2anime\\d2a_text_jp.u16");
            File.Move(TEMP_PATH + "IA_PV_M" + songid + ".event", packFolder + "\\resource\\common\\event\\IA_PV_M" + songid + ".event");
            File.Move(TEMP_PATH + "video.usm", packFolder + "\\resource\\common\\video\\IA_PV_M" + songid + ".usm");
            File.Move(TEMP_PATH + "M" + songid + "_preview.awb", packFolder + "\\resource\\target\\psp2\\sound\\stream\\M" + songid + "_preview.awb");
            File.Move(TEMP_PATH + "M" + songid + "_preview.acb", packFolder + "\\resource\\target\\psp2\\sound\\stream\\M" + songid + "_preview.acb");
            File.Move(TEMP_PATH + "texture.gxt", packFolder + "\\resource\\target\\psp2\\texture\\M" + songid + ".gxt");
            // Twelve chart files follow: difficulties D1 to D3 for each of the MID, CIR, CRV and
            // TRD suffixes.
            File.Move(TEMP_PATH + "M" + songid + "_D1_MID.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D1_MID.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D2_MID.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D2_MID.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D3_MID.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D3_MID.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D1_CIR.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D1_CIR.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D2_CIR.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D2_CIR.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D3_CIR.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D3_CIR.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D1_CRV.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D1_CRV.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D2_CRV.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D2_CRV.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D3_CRV.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D3_CRV.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D1_TRD.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D1_TRD.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D2_TRD.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D2_TRD.txt");
            File.Move(TEMP_PATH + "M" + songid + "_D3_TRD.txt", packFolder + "\\resource\\common\\songs\\M" + songid + "_D3_TRD.txt");
            // This runs only after every move succeeded, so a failed move leaves the temp files in
            // place.
            Ext.Clean(Directory.CreateDirectory(TEMP_PATH));
        }

        /// <summary>
        /// Creates APP_PATH\name\ with the seven resource subfolders that GenerateSongPack moves
        /// into; MySong.mp4 gives APP_PATH\MySong\resource\common\boot\ and so on. An existing
        /// folder of that name goes to Ext.Clean first, and CreateDirectory also makes missing
        /// parents.
        /// </summary>
        private void CreateDirStructure(string name)
        {
            string path = APP_PATH + name + "\\";

            if (Directory.Exists(path))
            {
                Ext.Clean(new DirectoryInfo(path));
            }

            Directory.CreateDirectory(path);
            Directory.CreateDirectory(path + @"resource\common\boot\");
            Directory.CreateDirectory(path + @"resource\common\d2anime\");
            Directory.CreateDirectory(path + @"resource\common\event\");
            Directory.CreateDirectory(path + @"resource\common\songs\");
            Directory.CreateDirectory(path + @"resource\common\video\");
            Directory.CreateDirectory(path + @"resource\target\psp2\texture\");
            Directory.CreateDirectory(path + @"resource\target\psp2\sound\stream\");
        }

        /// <summary>
        /// Only the last character of the composed text is tested, and the input is dropped unless
        /// it is a digit, so '1' passes while '.' or 'a' is rejected. Pasting does not raise this
        /// event.
        /// </summary>
        private void songBPM_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string input = e.Text;
            int index = input.Length - 1;

            if (!Char.IsDigit(input, index))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hands the temp folder to Ext.Clean on exit, with CreateDirectory making sure it exists
        /// first.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Ext.Clean(Directory.CreateDirectory(TEMP_PATH));
        }

        /// <summary>
        /// Lets the user pick at9tool.exe; only OK stores the path and returns true. Settings are
        /// saved on every call, including a cancel, where nothing has changed.
        /// </summary>
        private bool Setat9()
        {
            bool result;
            System.Windows.Forms.OpenFileDialog f = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Please select at9tool.exe",
                Filter = "at9tool|at9tool.exe"
            };


            switch (f.ShowDialog())
            {
                case System.Windows.Forms.DialogResult.OK:
                    Properties.Settings.Default.at9toolPath = f.FileName;
                    result = true;
                    break;
                case System.Windows.Forms.DialogResult.Cancel:
                    result = false;
                    break;
                default:
                    result = false;
                    break;
            }
            Properties.Settings.Default.Save();
            return result;
        }

        /// <summary>
        /// Follows the same flow as Setat9, for medianoche.exe, stored as usmPath.
        /// </summary>
        private bool SetUSM()
        {
            bool result;
            System.Windows.Forms.OpenFileDialog f = new System.Windows.Forms.OpenFileDialog
            {
                Title = "Please select medianoche.exe",
                Filter = "medianoche|medianoche.exe"
            };

            switch (f.ShowDialog())
            {
                case System.Windows.Forms.DialogResult.OK:
                    Properties.Settings.Default.usmPath = f.FileName;
                    result = true;
                    break;
                case System.Windows.Forms.DialogResult.Cancel:
                    result = false;
                    break;
                default:
                    result = false;
                    break;
            }
            Properties.Settings.Default.Save();
            return result;
        }

        /// <summary>
        /// Runs only when either saved path is empty, and then asks for both. Each loop repeats its
        /// dialog until a file is chosen, and Cancel on the error box shuts the application down.
        /// Activate returns focus to the main window after the dialogs.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (Properties.Settings.Default.at9toolPath == "" || Properties.Settings.Default.usmPath == "")
            {
                MessageBox.Show("Please set the path to at9tool and Scaleform Video Converter!", "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                while (!Setat9())
                {
                    if (MessageBox.Show("You must select at9tool.exe!", "Error", MessageBoxButton.OKCancel, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Cancel)
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                }
                while (!SetUSM())
                {
                    if (MessageBox.Show("You must select medianoche.exe!", "Error", MessageBoxButton.OKCancel, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly) == MessageBoxResult.Cancel)
                    {
                        Application.Current.Shutdown();
                        return;
                    }
                }
                Activate();
            }
        }
    }
}
