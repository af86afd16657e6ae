// Stand-in for the Rally server, on loopback: answers the queries and task creates that
// stubs/Rally.RestApi sends, from data.json and from what was created since it started.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace RallyServer
{
    public class Server
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, List<Dictionary<string, object>>> data;

        public Server(string prefix, string dataFile)
        {
            data = Json.Deserialize<Dictionary<string, List<Dictionary<string, object>>>>(File.ReadAllText(dataFile));
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // RallyServer.exe http://127.0.0.1:8999/ data.json
        public static void Main(string[] args)
        {
            new Server(args[0], args[1]);
            Console.WriteLine("Rally server stand-in listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (true)
            {
                var context = listener.GetContext();
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String((context.Request.Headers["Authorization"] ?? "").Replace("Basic ", "")));
                object answer = null;
                if (Rows("user").Any(u => !(bool)u["Disabled"] && credentials == u["UserName"] + ":" + u["Password"]))
                {
                    var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                    answer = path.Last() == "create" ? Create(path[path.Length - 2], context.Request.InputStream) : Query(path.Last(), context.Request.QueryString);
                }

                context.Response.StatusCode = answer == null ? 401 : 200;
                var bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        List<Dictionary<string, object>> Rows(string type)
        {
            return data.TryGetValue(type.ToLowerInvariant(), out var rows) ? rows : new List<Dictionary<string, object>>();
        }

        // The query is empty or "(Attribute = value)"; the password never leaves the server.
        object Query(string type, NameValueCollection parameters)
        {
            var query = parameters["query"];
            var filter = Regex.Match(query, @"^\((\w+) = (.*)\)$");
            // Only a single "(Attribute = value)" test on a field's text form is understood, and
            // the workspace parameter is ignored, whereas Rally's query language also takes AND,
            // OR and other operators and scopes results to the workspace.
            var results = Rows(type)
                .Where(o => query == "" || filter.Success && o.TryGetValue(filter.Groups[1].Value, out var value) && Convert.ToString(value) == filter.Groups[2].Value)
                .Take(int.Parse(parameters["pagesize"]))
                .Select(o => o.Where(f => f.Key != "Password").ToDictionary(f => f.Key, f => f.Value));
            return new { QueryResult = new { Results = results.ToList() } };
        }

        object Create(string type, Stream body)
        {
            var created = Json.Deserialize<Dictionary<string, Dictionary<string, object>>>(new StreamReader(body).ReadToEnd()).Values.First();
            var errors = new List<string>();
            created.TryGetValue("Name", out var name);
            if (string.IsNullOrEmpty(name as string))
            {
                errors.Add("Validation error: " + type + ".Name should not be null");
            }
            else
            {
                // Refs are relative and numbered by count: with two tasks already stored, the next
                // one gets /task/3. Rally returns absolute refs that carry its own object IDs.
                created["_ref"] = "/" + type.ToLowerInvariant() + "/" + (Rows(type).Count + 1);
                Rows(type).Add(created);
            }

            return new { CreateResult = new { Errors = errors, Object = created } };
        }
    }
}
