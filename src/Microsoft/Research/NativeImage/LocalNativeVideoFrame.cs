using msclr.interop;

namespace Microsoft.Research.NativeImage
{
    public partial class LocalNativeVideoFrame
    {
        /// <summary>
        /// Opens the video file at path and shows frame 0. Throws ApplicationException when it cannot
        /// be read.
        /// </summary>
        public unsafe LocalNativeVideoFrame(string path)
        {
            this.path_ = path;
            this.source_ = new VideoSourceHandle();
            this.frameStorage_ = new FrameStorageHandle();
            try
            {
                NativeTypes.IVideoSrc* source;
                using (marshal_context context = new marshal_context())
                {
                    NativeImageHelpers.ThrowIfHRFailed(Module1.OpenVideo(context.marshal_as(path), &source), true);
                }
                this.source_.Reset(source);
                int width, height, frameCount;
                double framesPerSecond, startTime;
                Module1.GetVideoFormat(source, &width, &height, &framesPerSecond, &frameCount, &startTime);
                this.width_ = width;
                this.height_ = height;
                this.framesPerSecond_ = framesPerSecond;
                this.frameZeroTimeOffset_ = startTime;
                this.numFrames_ = frameCount;
                // 4 byte bands: B, G, R, A
                this.frameStorage_.Reset(Module1.CreateImage(3 << 3, width, height));
                SetExternallyManagedImage((NativeTypes.IImageReaderWriter*)this.frameStorage_.Get());
                Reload();
            }
            catch
            {
                Dispose(true);
                throw;
            }
        }

        /// <summary>
        /// Decodes the frame at the current time again.
        /// </summary>
        public unsafe override bool Reload()
        {
            NativeImageHelpers.ThrowIfHRFailed(Module1.ReadVideoFrame(source_.Get(), frameZeroTimeOffset_ + currentTime_, frameStorage_.Get()), true);
            UpdateMinMaxValue();
            return true;
        }

        /// <summary>
        /// Asking for the current frame returns true without decoding. Negative numbers, or numbers at
        /// or beyond the frame count, return false and leave the frame unchanged.
        /// </summary>
        public unsafe override bool TrySetFrameNumber(int number)
        {
            if (number == currentFrame_)
            {
                return true;
            }
            if (number < 0 || number >= numFrames_)
            {
                return false;
            }
            double time = number / framesPerSecond_;
            NativeImageHelpers.ThrowIfHRFailed(Module1.ReadVideoFrame(source_.Get(), frameZeroTimeOffset_ + time, frameStorage_.Get()), true);
            currentTime_ = time;
            currentFrame_ = GetFrameNumberFromTime(time);
            UpdateMinMaxValue();
            return true;
        }
    }
}
