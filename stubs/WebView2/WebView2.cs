// Stand-in for the WebView2 control (Microsoft.Web.WebView2), a browser renderer that cannot run
// here. It holds only the members that ClientDeviceHostForm calls. It renders nothing: navigation
// asks the target address over HTTP and reports whether it answered; posted messages are kept in
// PostedMessages, and a page's message can be raised with RaiseWebMessage.
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public bool AllowExternalDrop { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // As the control does, once initialised it takes no other environment.
            if (CoreWebView2 is not null && environment is not null && environment != CoreWebView2.Environment)
            {
                throw new ArgumentException("WebView2 was already initialized with a different CoreWebView2Environment.", nameof(environment));
            }

            CoreWebView2 ??= new CoreWebView2(environment);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2WebErrorStatus { Unknown = 0, ConnectionAborted = 9, CannotConnect = 12, ServerUnreachable = 14 }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited = 0 }

    public sealed class CoreWebView2Environment
    {
        private CoreWebView2Environment(string? userDataFolder) => UserDataFolder = userDataFolder;

        public string? UserDataFolder { get; }

        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment(userDataFolder));

        public CoreWebView2WebResourceRequest CreateWebResourceRequest(string uri, string method, Stream postData, string headers) =>
            new(uri, method, headers);
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        internal CoreWebView2WebResourceRequest(string uri, string method, string headers)
        {
            Uri = uri;
            Method = method;
            Headers = headers;
        }

        public string Uri { get; }
        public string Method { get; }
        public string Headers { get; }
    }

    public sealed class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsWebMessageEnabled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool IsUserInitiated => false;
        public bool IsRedirected => false;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }

        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind => CoreWebView2ProcessFailedKind.BrowserProcessExited;
        public string Reason => string.Empty;
        public int ExitCode => 0;
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

        internal CoreWebView2(CoreWebView2Environment environment) => Environment = environment;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";

        /// <summary>Every JSON message the host posted to the page, oldest first.</summary>
        public ConcurrentQueue<string> PostedMessages { get; } = new();

        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public async void NavigateWithWebResourceRequest(CoreWebView2WebResourceRequest request)
        {
            Source = request.Uri;
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(request.Uri));
            bool answered;
            try
            {
                using var response = await Http.GetAsync(request.Uri).ConfigureAwait(true);
                answered = response.IsSuccessStatusCode;
            }
            catch
            {
                answered = false;
            }

            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(
                answered, answered ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect));
        }

        public void PostWebMessageAsJson(string json) => PostedMessages.Enqueue(json);

        /// <summary>Delivers a message as if the page at <paramref name="source"/> had sent it.</summary>
        public void RaiseWebMessage(string source, string json) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source, json));

    }
}
