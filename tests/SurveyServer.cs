using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The tests point UNINSTALL_SURVEY_API_URL at their own listeners and share the offline file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleUninstallHelper.Tests
{
    /// <summary>
    /// Loopback survey server: every GET gets 404, every POST is kept and answered with the
    /// given status. It points the program at itself while it lives.
    /// </summary>
    sealed class SurveyServer : IDisposable
    {
        public readonly List<JsonElement> Posts = new List<JsonElement>();
        private readonly HttpListener _listener = new HttpListener();

        public SurveyServer(int status = 200)
        {
            string root = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(root);
            _listener.Start();
            Environment.SetEnvironmentVariable("UNINSTALL_SURVEY_API_URL", root + "survey.php");
            new Thread(() => Serve(status)) { IsBackground = true }.Start();
        }

        private void Serve(int status)
        {
            try
            {
                while (true)
                {
                    var context = _listener.GetContext();
                    if (context.Request.HttpMethod == "POST")
                    {
                        using var reader = new StreamReader(context.Request.InputStream);
                        Posts.Add(JsonDocument.Parse(reader.ReadToEnd()).RootElement);
                        context.Response.StatusCode = status;
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Runs WinForms code on one thread kept for all tests: Mono's WinForms posts await
        /// continuations to the first thread that made a control, and the runner's own
        /// synchronization context would take them elsewhere.
        /// </summary>
        public static T OnUiThread<T>(Func<T> run)
        {
            var done = new TaskCompletionSource<T>();
            UiWork.Add(() =>
            {
                try { done.SetResult(run()); }
                catch (Exception ex) { done.SetException(ex); }
            });
            return done.Task.GetAwaiter().GetResult();
        }

        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("UNINSTALL_SURVEY_API_URL", null);
            _listener.Close();
        }
    }
}
