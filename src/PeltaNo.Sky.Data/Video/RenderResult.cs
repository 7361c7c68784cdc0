/*
 * Simple result holders. RenderResult carries a render pass's action, frame count, size, errors
 * and capture path, and DirectXResult carries success, error text and console messages from the
 * DirectX classes.
 */
using System;

namespace PeltaNo.Sky.Data.Video
{
    public class RenderResult
    {
        public RenderAction Action;
        public ulong FrameCount;
        public bool WaitingForNextFrame;
        public int Width;
        public int Height;
        public Exception CaptureException;
        public Exception OtherException;
        public string RendererError;
        public string CapturePath;

        /// <summary>
        /// Only the action is shown, which keeps log lines short.
        /// </summary>
        public override string ToString()
        {
            return Action.ToString();
        }
    }

    public class DirectXResult
    {
        public bool Success;
        public string Error;
        public string[] ConsoleMessages;
    }
}
