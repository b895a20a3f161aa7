// Stand-in for the VT native image library's video source, IVideoSrc (see README): decoding is
// handed on to the ffprobe and ffmpeg programs (Debian's ffmpeg package).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Research.NativeImage;

internal partial class Module1
{
    /// <summary>
    /// Opens the video file's first video stream.
    /// </summary>
    internal static unsafe int OpenVideo(char* path, NativeTypes.IVideoSrc** ppSrc)
    {
        string file = new string(path);
        if (!File.Exists(file))
        {
            return E_FILENOTFOUND;
        }
        string width = null, height = null, rate = null, frames = null, start = null;
        try
        {
            string output = Encoding.ASCII.GetString(RunTool("ffprobe", "-v error -select_streams v:0 -count_packets -show_entries stream=width,height,avg_frame_rate,nb_read_packets,start_time -of default=noprint_wrappers=1", file, ""));
            foreach (string line in output.Split('\n'))
            {
                string[] pair = line.Trim().Split('=');
                switch (pair.Length == 2 ? pair[0] : null)
                {
                    case "width": width = pair[1]; break;
                    case "height": height = pair[1]; break;
                    case "avg_frame_rate": rate = pair[1]; break;
                    case "nb_read_packets": frames = pair[1]; break;
                    case "start_time": start = pair[1]; break;
                }
            }
        }
        catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
        {
            return E_DECODE;
        }
        string[] fraction = (rate ?? "").Split('/');
        int w, h, count;
        double numerator, denominator = 1, startTime;
        if (!int.TryParse(width, out w) || !int.TryParse(height, out h) || !int.TryParse(frames, out count)
            || !double.TryParse(fraction[0], NumberStyles.Float, CultureInfo.InvariantCulture, out numerator)
            || fraction.Length == 2 && !double.TryParse(fraction[1], NumberStyles.Float, CultureInfo.InvariantCulture, out denominator)
            || numerator <= 0 || denominator <= 0)
        {
            return E_DECODE;
        }
        NativeTypes.IVideoSrc* source = (NativeTypes.IVideoSrc*)@new((uint)sizeof(NativeTypes.IVideoSrc));
        char* copy = (char*)Allocate((uint)(file.Length + 1) * 2);
        if (source == null || copy == null)
        {
            Free(copy);
            delete(source);
            return E_OUTOFMEMORY;
        }
        for (int i = 0; i <= file.Length; i++)
        {
            copy[i] = i < file.Length ? file[i] : '\0';
        }
        source->path = copy;
        source->width = w;
        source->height = h;
        source->frameCount = count;
        source->framesPerSecond = numerator / denominator;
        source->startTime = double.TryParse(start, NumberStyles.Float, CultureInfo.InvariantCulture, out startTime) ? startTime : 0;
        *ppSrc = source;
        return 0;
    }

    internal static unsafe void GetVideoFormat(NativeTypes.IVideoSrc* b, int* width, int* height, double* framesPerSecond, int* frameCount, double* startTime)
    {
        *width = b->width;
        *height = b->height;
        *framesPerSecond = b->framesPerSecond;
        *frameCount = b->frameCount;
        *startTime = b->startTime;
    }

    /// <summary>
    /// Decodes the frame shown at the time, in seconds, into dst: an image of 4 byte bands (B, G, R,
    /// A) of the video's size.
    /// </summary>
    internal static unsafe int ReadVideoFrame(NativeTypes.IVideoSrc* b, double time, NativeTypes.CImg* dst)
    {
        // a quarter frame early, so that a frame's own start time, rounded, still selects it
        string seek = Math.Max(0, time - 0.25 / b->framesPerSecond).ToString("R", CultureInfo.InvariantCulture);
        byte[] pixels;
        try
        {
            pixels = RunTool("ffmpeg", "-v error -ss " + seek + " -i", new string(b->path), "-frames:v 1 -f rawvideo -pix_fmt bgra -");
        }
        catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
        {
            return E_DECODE;
        }
        int rowBytes = b->width * 4;
        if (dst->info.format != 24 || dst->info.width != b->width || dst->info.height != b->height || pixels.Length < rowBytes * b->height)
        {
            return E_DECODE;
        }
        fixed (byte* from = pixels)
        {
            for (int y = 0; y < b->height; y++)
            {
                Buffer.MemoryCopy(from + (long)y * rowBytes, BytePixelPointer(dst, 0, y), rowBytes, rowBytes);
            }
        }
        return 0;
    }

    /// <summary>
    /// The IVideoSrc destructor.
    /// </summary>
    internal static unsafe void DestroyVideoSource(NativeTypes.IVideoSrc* b)
    {
        Free(b->path);
    }

    // Runs the program with the quoted file between the arguments and returns what it wrote; throws
    // InvalidOperationException when it fails.
    private static byte[] RunTool(string program, string before, string file, string after)
    {
        ProcessStartInfo start = new ProcessStartInfo(program, before + " \"" + file + "\" " + after)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using (Process process = Process.Start(start))
        using (MemoryStream output = new MemoryStream())
        {
            var errors = process.StandardError.ReadToEndAsync();
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException(errors.Result);
            }
            return output.ToArray();
        }
    }
}
