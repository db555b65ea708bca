// Stand-in for the game's server, which can't be had here: it answers the library's commands from a
// data file, read anew at each request, and serves content files from a folder.
// Usage: dotnet run --project stubs/Server -- PORT DATA.json CONTENT_FOLDER
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

//The data file's key that answers each command; any other command is printed
Dictionary<string, string> answers = new() { ["getEnvars"] = "envars", ["getMessages"] = "messages", ["checkVersion"] = "version" };

HttpListener listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
listener.Start();
Console.WriteLine("Server stand-in listening on 127.0.0.1:" + args[0]);
while (true) {
    HttpListenerContext context = listener.GetContext();
    try {
        Answer(context.Request, context.Response);
    } catch (Exception e) {
        Console.WriteLine(e);
        context.Response.StatusCode = 500;
    }
    context.Response.Close();
}

void Answer(HttpListenerRequest request, HttpListenerResponse response) {
    string path = request.Url.AbsolutePath;
    if (request.HttpMethod == "GET" && path.Contains("/content/")) {
        string file = Path.Combine(args[2], Path.GetFileName(path));
        if (!File.Exists(file)) {
            response.StatusCode = 404;
            return;
        }
        response.OutputStream.Write(File.ReadAllBytes(file));
        return;
    }
    if (request.HttpMethod != "POST" || !path.EndsWith("/commands/")) {
        response.StatusCode = 404;
        return;
    }
    JsonNode data = JsonNode.Parse(File.ReadAllText(args[1]));
    string credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(data["bundleId"] + ":" + data["appKey"]));
    if (request.Headers["Authorization"] != "Basic " + credentials) {
        response.StatusCode = 401;
        return;
    }
    JsonNode command = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
    string method = (string)command["method"];
    JsonObject parameters = new JsonObject();
    if (answers.TryGetValue(method, out string key)) {
        parameters[key] = data[key]?.DeepClone();
    } else {
        Console.WriteLine(method + " " + command["params"]?.ToJsonString());
    }
    JsonObject reply = new JsonObject { ["header"] = command["header"]?.DeepClone(), ["params"] = parameters };
    response.ContentType = "application/json";
    response.OutputStream.Write(Encoding.UTF8.GetBytes(reply.ToJsonString()));
}
