// Stand-in for CefSharp.Wpf.ChromiumWebBrowser, the WPF browser control. It renders nothing: it
// keeps the address it is given and the objects bound for page script.
using System.Collections.Generic;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class ChromiumWebBrowser : Control
    {
        private readonly Dictionary<string, object> boundObjects = new Dictionary<string, object>();

        public string Address { get; set; }

        public void RegisterJsObject(string name, object objectToBind)
        {
            boundObjects[name] = objectToBind;
        }

        public void Load(string url)
        {
            Address = url;
        }
    }
}
