using System.Diagnostics;
using System.Globalization;
using System.IO;
using Smart.Objetos;

namespace Lanravio.Objetos
{
    /// <summary>
    /// Turns the frames recorded during a 4D simulation into a video with the ffmpeg the program
    /// captures them with (ffmpeg\ffmpeg.exe beside the program).
    /// </summary>
    public static class Video4D
    {
        public class Video4DResult
        {
            public bool Succes;
            public string ErrorMessage;
        }

        /// <summary>
        /// imagesListFile is an ffmpeg concat list (one "file '&lt;png&gt;'" line a frame). Each
        /// frame lasts perBySecond seconds; the video runs at framerate frames a second, in the
        /// codec's parameters, the pixel format yuv and hor x ver pixels.
        /// </summary>
        public static Video4DResult VideoFromImages(string imagesListFile, string outputFile, VideoCodec codec, double perBySecond, int framerate, string yuv, int hor, int ver)
        {
            string exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location) ?? ".";
            string ffmpeg = Path.Combine(exeDir, "ffmpeg", "ffmpeg.exe");
            if (!File.Exists(ffmpeg))
                return new Video4DResult { ErrorMessage = ffmpeg + " " + Lanravio.Properties.Resources.not_found };

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = ffmpeg,
                Arguments = string.Format(CultureInfo.InvariantCulture,
                    "-y -nostdin -loglevel error -r {0} -f concat -safe 0 -i \"{1}\" {2} -vf scale={3}:{4} -r {5} -pix_fmt {6} \"{7}\"",
                    1 / perBySecond, imagesListFile, codec.Parameter, hor, ver, framerate, yuv, outputFile),
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return new Video4DResult { Succes = process.ExitCode == 0 && File.Exists(outputFile), ErrorMessage = errors };
            }
        }
    }
}
