// Stand-in for the OMEN notification server: a small HTTP server on 127.0.0.1 that serves the files of a data folder.
// GET /a/b answers a/b.json (or a/b itself when the name has an extension), 404 when there is no such file. A JSON
// array is filtered by the query: an item is kept when it lacks the named field, or when that field holds the value.
// Run: dotnet run --project stubs -- PORT DATAFOLDER
namespace IXVEVO.Omen.Stubs
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Newtonsoft.Json.Linq;

    public class NotificationServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFolder;

        public NotificationServer(int port, string dataFolder)
        {
            this._dataFolder = dataFolder;
            this.Address = $"http://127.0.0.1:{port}/";
            this._listener.Prefixes.Add(this.Address);
        }

        public string Address { get; }

        public static void Main(string[] args)
        {
            using (var server = new NotificationServer(int.Parse(args[0]), args[1]))
            {
                server.Start();
                Console.WriteLine("Notification server listening on " + server.Address);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            this._listener.Start();
            Task.Run(this.ServeAsync);
        }

        public void Dispose()
        {
            this._listener.Close();
        }

        private async Task ServeAsync()
        {
            while (this._listener.IsListening)
            {
                var context = await this._listener.GetContextAsync();
                try
                {
                    await this.RespondAsync(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Notification server: {context.Request.Url}: {ex.Message}");
                }
            }
        }

        private async Task RespondAsync(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                var path = Path.Combine(this._dataFolder, context.Request.Url.AbsolutePath.Trim('/'));
                path = Path.HasExtension(path) ? path : path + ".json";
                if (!File.Exists(path))
                {
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    return;
                }

                var body = File.ReadAllBytes(path);
                if (path.EndsWith(".json") && JToken.Parse(Encoding.UTF8.GetString(body)) is JArray items)
                {
                    var query = HttpUtility.ParseQueryString(context.Request.Url.Query);
                    var kept = items.Where(item => query.AllKeys.All(key => item[key] == null || item[key].Values<string>().Contains(query[key]) || item[key].ToString() == query[key]));
                    body = Encoding.UTF8.GetBytes(new JArray(kept).ToString());
                }

                await response.OutputStream.WriteAsync(body);
            }
        }
    }
}
