// Stand-in for the Rally REST toolkit (Rally.RestApi), which NuGet does not serve here:
// only the members that src/ calls, talking HTTP and JSON to the server it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Rally.RestApi.Response;

namespace Rally.RestApi
{
    public class RallyRestApi
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly string service, authorization;

        public RallyRestApi(string user, string password, string server, string wsapiVersion)
        {
            service = server.TrimEnd('/') + "/slm/webservice/" + wsapiVersion + "/";
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        }

        public QueryResult Query(Request request)
        {
            // One request whose pagesize is the whole Limit, so at most Limit rows come back,
            // whereas the Rally toolkit pages through the results.
            var url = service + request.Type + "?query=" + Uri.EscapeDataString(request.Query.ToString())
                + "&pagesize=" + request.Limit + "&workspace=" + Uri.EscapeDataString(request.Workspace ?? "");
            var result = Send(url, null)["QueryResult"];
            return new QueryResult { Results = ((IEnumerable)result["Results"]).Cast<Dictionary<string, object>>().Select(r => new DynamicJsonObject(r)).ToList() };
        }

        public CreateResult Create(string workspaceRef, string type, DynamicJsonObject obj)
        {
            var url = service + type + "/create?workspace=" + Uri.EscapeDataString(workspaceRef ?? "");
            var result = Send(url, new Dictionary<string, object> { { type, obj.Fields } })["CreateResult"];
            var errors = ((IEnumerable)result["Errors"]).Cast<string>().ToList();
            return new CreateResult { Success = errors.Count == 0, Errors = errors };
        }

        // A status such as 401 throws a WebException.
        Dictionary<string, Dictionary<string, object>> Send(string url, object body)
        {
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                web.Headers[HttpRequestHeader.Authorization] = authorization;
                var answer = body == null ? web.DownloadString(url) : web.UploadString(url, Json.Serialize(body));
                return Json.Deserialize<Dictionary<string, Dictionary<string, object>>>(answer);
            }
        }
    }

    public class Request
    {
        public Request(string type)
        {
            Type = type;
        }

        internal string Type { get; }
        public Query Query { get; set; }
        public int Limit { get; set; } = 20;
        public string Workspace { get; set; }
    }

    public class Query
    {
        public enum Operator { Equals }

        readonly string text;

        public Query(string query)
        {
            text = query;
        }

        public Query(string attribute, Operator op, string value)
        {
            // The op argument is not read, and Equals is the only Operator here, whereas the Rally
            // toolkit's enum has more operators and writes the chosen one into the query text.
            text = "(" + attribute + " = " + value + ")";
        }

        public override string ToString() => text;
    }

    public class DynamicJsonObject : DynamicObject
    {
        public DynamicJsonObject() : this(new Dictionary<string, object>()) { }

        public DynamicJsonObject(Dictionary<string, object> fields)
        {
            Fields = fields;
        }

        internal Dictionary<string, object> Fields { get; }

        public object this[string name]
        {
            get { return Fields[name]; }
            set { Fields[name] = value; }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result) => Fields.TryGetValue(binder.Name, out result);
    }
}

namespace Rally.RestApi.Response
{
    public class QueryResult
    {
        public List<DynamicJsonObject> Results { get; set; }
    }

    public class CreateResult
    {
        public bool Success { get; set; }
        public List<string> Errors { get; set; }
    }
}
