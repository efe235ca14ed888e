// Stand-in for the printer's update service, not a rebuild of the printer: it listens on
// http://127.0.0.1:8080/, answers the requests that UpdateClient makes, stores what it receives in
// a folder and logs each request there as "METHOD path" in requests.log. It checks nothing else.
using System.Net;
using System.Text;

namespace PrinterStub;

public sealed class Printer : IDisposable
{
    const string Firmwares = "/update/firmwares/";
    readonly HttpListener listener = new();
    readonly string server;
    readonly string folder;
    readonly Task serving;
    volatile bool stopping;

    // Usage: PrinterStub "<Server header value>" <folder>
    public static void Main(string[] args)
    {
        using var printer = new Printer(args[0], args[1]);
        Console.WriteLine("Listening on http://127.0.0.1:8080/ until stopped");
        Thread.Sleep(Timeout.Infinite);
    }

    public Printer(string server, string folder)
    {
        this.server = server;
        this.folder = folder;
        Directory.CreateDirectory(folder);
        listener.Prefixes.Add("http://127.0.0.1:8080/");
        listener.Start();
        serving = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) when (stopping) { return; }
            Answer(context.Request, context.Response);
        }
    }

    void Answer(HttpListenerRequest request, HttpListenerResponse response)
    {
        string method = request.HttpMethod, path = request.Url!.AbsolutePath;
        File.AppendAllText(Path.Combine(folder, "requests.log"), method + " " + path + "\n");
        response.StatusCode = 404;
        if (method == "GET" && path == "/status.json")
        {
            response.StatusCode = 200;
            response.Headers["Server"] = server;
            response.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"ready\"}");
            response.OutputStream.Write(body);
        }
        else if (method == "POST" && path == "/update/session") response.StatusCode = Save(request, "session.json");
        else if (method == "POST" && path.StartsWith(Firmwares)) response.StatusCode = Save(request, path[Firmwares.Length..]);
        else if (method == "DELETE" && path == "/update/session") response.StatusCode = 200;
        response.Close();
    }

    int Save(HttpListenerRequest request, string name)
    {
        using FileStream file = File.Create(Path.Combine(folder, name));
        request.InputStream.CopyTo(file);
        return 201;
    }

    public void Dispose()
    {
        stopping = true;
        listener.Stop();
        serving.Wait();
        listener.Close();
    }
}
