namespace PeltaNo.Sky.Data.Video
{
    /// <summary>
    /// The outcome of one render or capture attempt. Only Rendered and Captured mean success.
    /// FrameNotChanged means the frame was skipped because it had not changed, and every other
    /// value names a point of failure.
    /// </summary>
    public enum RenderAction
    {
        /// <summary>
        /// Frame is successfully rendered on the screen
        /// </summary>
        Rendered,

        /// <summary>
        /// Frame is successfully captured
        /// </summary>
        Captured,

        /// <summary>
        /// Frame capture failed
        /// </summary>
        CaptureFailed,

        /// <summary>
        /// Adapter was disposed
        /// </summary>
        SeldetixAdapterDisposed,

        /// <summary>
        /// Frame is not changed since the last rendering
        /// </summary>
        FrameNotChanged,

        /// <summary>
        /// Failed to create buffer for the frame on the graphics card
        /// </summary>
        CreateBackBufferFailed,

        /// <summary>
        /// No frame data
        /// </summary>
        NoFrameData,

        /// <summary>
        /// Invalid frame size
        /// </summary>
        InvalidFrameSize,

        /// <summary>
        /// Failed to convert the frame to ARGB
        /// </summary>
        ArgbConversionFailed,

        /// <summary>
        /// Failed to lock back buffer
        /// </summary>
        ImageLockFailed,

        /// <summary>
        /// Renderer failed
        /// </summary>
        RendererFailed,

        /// <summary>
        /// Any other exception occured
        /// </summary>
        OtherException
    }
}
