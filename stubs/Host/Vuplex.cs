// Stand-in for Vuplex 3D WebView: a web view that keeps every script it is asked to run and takes
// what the page posts through HandleMessageEmitted (which src patches with Harmony).
using System.Runtime.CompilerServices;
using Vuplex.WebView.Internal;

namespace Vuplex.WebView
{
    /// <summary>The prefab that holds the web UI's web view.</summary>
    public class CanvasWebViewPrefab : UnityEngine.MonoBehaviour
    {
        public BaseWebView? WebView { get; } = new();
    }
}

namespace Vuplex.WebView.Internal
{
    /// <summary>A web view: runs no JavaScript here, but keeps each script; page messages go through HandleMessageEmitted.</summary>
    public class BaseWebView : UnityEngine.MonoBehaviour
    {
        private readonly List<string> _scripts = new();
        private readonly List<string> _messages = new();

        /// <summary>Every script run, in order.</summary>
        public IReadOnlyList<string> Scripts => _scripts;

        /// <summary>Every page message that reached the web view's own handling (not taken by a patch).</summary>
        public IReadOnlyList<string> Messages => _messages;

        public void ExecuteJavaScript(string javaScript, Action<string>? callback) => _scripts.Add(javaScript);

        /// <summary>Takes a message the page posted (window.vuplex.postMessage); the host calls it as the page.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleMessageEmitted(string serializedMessage) => _messages.Add(serializedMessage);
    }
}
