// Stand-in for CefSharp (the embedded Chromium engine), which the registry does not serve.
// The browser engine is not rebuilt: these types only hold what MainWindow hands them, so that
// the program builds and its own code runs; no page is rendered.
using System;

namespace CefSharp
{
    public class CefSettings
    {
        public string CachePath { get; set; }
    }

    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void Shutdown()
        {
        }
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    public interface IFrame
    {
        bool IsMain { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IFrame frame)
        {
            Frame = frame;
        }

        public IFrame Frame { get; private set; }
    }
}
