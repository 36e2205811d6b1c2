// Stand-in for the MAIA GraphQL server (graphql-server.php), which cannot be had here. It answers
// on 127.0.0.1 the queries and mutations that the app's MAIAInterface sends, by their top field,
// from the data in data.json, read at start and kept in memory for the run.
// Start: dotnet run --project stubs/MaiaServer [PORT] [DATA.json]   (default port 8080, data.json)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
var maia = new Maia(JObject.Parse(File.ReadAllText(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json"))));
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"MAIA server stand-in on http://127.0.0.1:{port}/graphql-server.php");

while (true)
{
    var context = listener.GetContext();
    JObject answer;
    try
    {
        if (context.Request.Url.AbsolutePath != "/graphql-server.php")
            throw new InvalidOperationException("Not found: " + context.Request.Url.AbsolutePath);
        var request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
        string field = Regex.Match((string)request["query"], @"\{\s*(\w+)").Groups[1].Value;
        string token = context.Request.Headers["Authorization"]?.Replace("Bearer ", "");
        var variables = request["variables"] as JObject ?? new JObject();
        answer = new JObject { ["data"] = new JObject { [field] = maia.Answer(field, variables, token) } };
    }
    catch (Exception e)
    {
        answer = new JObject { ["errors"] = new JArray(new JObject { ["message"] = e.Message }) };
    }
    byte[] body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
    context.Response.ContentType = "application/json";
    context.Response.OutputStream.Write(body);
    context.Response.Close();
}

class Maia
{
    private readonly JObject data;
    private readonly Dictionary<string, JObject> tokens = new Dictionary<string, JObject>();
    private readonly Dictionary<(int, int), string> registrationCodes = new Dictionary<(int, int), string>();
    private readonly HashSet<(int, string)> meals = new HashSet<(int, string)>();

    public Maia(JObject data)
    {
        this.data = data;
    }

    private JArray table(string name) => (JArray)data[name];
    private JObject byId(string name, int id) => table(name).Cast<JObject>().FirstOrDefault(row => (int)row["id"] == id);

    private JObject course(int id) => (JObject)byId("courses", id).DeepClone();

    private JObject eventWithCourse(JObject ev) => new JObject
    {
        ["id"] = ev["id"],
        ["name"] = ev["name"],
        ["start_timestamp"] = ev["start_timestamp"],
        ["end_timestamp"] = ev["end_timestamp"],
        ["course"] = course((int)ev["course_id"])
    };

    private bool has(string name, int userId, string key, int id) =>
        table(name).Any(row => (int)row["user_id"] == userId && (int)row[key] == id);

    private bool recordPresence(int userId, int eventId)
    {
        if (!has("presences", userId, "event_id", eventId))
            table("presences").Add(new JObject { ["user_id"] = userId, ["event_id"] = eventId });
        return true;
    }

    public JToken Answer(string field, JObject variables, string token)
    {
        if (field == "academic_years")
            return table("academic_years");
        if (field == "authenticate")
        {
            var user = table("users").Cast<JObject>().FirstOrDefault(u => (string)u["username"] == (string)variables["username"]
                && (string)u["password"] == (string)variables["password"] && (int)u["year"] == (int)variables["year"]);
            if (user == null)
                return JValue.CreateNull();
            string newToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tokens[newToken] = user;
            return newToken;
        }

        JObject me = token != null && tokens.TryGetValue(token, out var u2) ? u2 : null;
        if (field == "user")
        {
            var fields = new[] { "id", "username", "name", "surname", "cf", "type", "level", "email", "nickname", "residence_time", "goal_time" };
            return new JObject(fields.Select(f => new JProperty(f, me?[f])));
        }
        if (me == null)
            throw new UnauthorizedAccessException("Token non valido");
        int userId = (int)me["id"];
        int id(string name) => (int)variables[name];

        switch (field)
        {
            case "enrollments":
                return new JArray(table("courses").Where(c => has("enrollments", userId, "course_id", (int)c["id"])).Select(c => course((int)c["id"])));
            case "can_enroll_to":
                return new JArray(table("courses").Where(c => !has("enrollments", userId, "course_id", (int)c["id"])).Select(c => course((int)c["id"])));
            case "presences":
                return new JArray(table("events").Cast<JObject>()
                    .Where(e => has("presences", userId, "event_id", (int)e["id"]) && (variables["course_id"] == null || (int)e["course_id"] == id("course_id")))
                    .Select(eventWithCourse));
            case "events":
                return new JArray(table("events").Cast<JObject>().Where(e => (int)e["id"] == id("id")).Select(eventWithCourse));
            case "enroll":
                if (byId("courses", id("course_id")) == null || has("enrollments", userId, "course_id", id("course_id")))
                    return false;
                table("enrollments").Add(new JObject { ["user_id"] = userId, ["course_id"] = id("course_id") });
                return true;
            case "unenroll":
                var enrollment = table("enrollments").FirstOrDefault(row => (int)row["user_id"] == userId && (int)row["course_id"] == id("course_id"));
                enrollment?.Remove();
                return enrollment != null;
            case "require_registration_code":
                var ev = byId("events", id("event_id"));
                if (ev == null || (string)ev["event_code"] != (string)variables["event_code"])
                    return false;
                if ((int)me["level"] > 1)
                    return recordPresence(userId, id("event_id"));
                string code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
                registrationCodes[(userId, id("event_id"))] = code;
                Console.WriteLine($"registration code for {me["username"]}, event {ev["id"]}: {{\"registration_code\":\"{code}\"}}");
                return true;
            case "sign_presence":
                if (!registrationCodes.TryGetValue((userId, id("event_id")), out string expected) || expected != (string)variables["registration_code"])
                    return false;
                registrationCodes.Remove((userId, id("event_id")));
                return recordPresence(userId, id("event_id"));
            case "update_info":
                me["email"] = variables["info"]["email"];
                me["nickname"] = variables["info"]["nickname"];
                return true;
            case "sign_meal":
                return meals.Add((userId, (string)variables["meal_code"]));
            default:
                throw new InvalidOperationException("Unknown field " + field);
        }
    }
}
