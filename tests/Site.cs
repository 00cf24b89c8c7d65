/*
 * Shared xUnit fixture that runs the site through start.sh with a fresh temporary data directory,
 * polls until it answers, then gives tests helpers to fetch pages, call page methods, read the
 * SQLite database directly and read the services log. Parallelization is off and every class in
 * the "site" collection gets the same instance, so all tests share one process and one database
 * and must clear or narrow the rows they rely on.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<Site> { }

// Starts the program as the README's start command does (stand-ins, then xsp4 on :8080), with tests/seed.sql.
public class Site : IDisposable
{
    public const string Url = "http://127.0.0.1:8080/";
    public static readonly string Root = FindRoot();
    /// <summary>
    /// The GUID makes each fixture's directory new, and the site's console output goes to a sibling
    /// file with ".out" appended.
    /// </summary>
    public readonly string Data = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));
    public readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
    readonly Process process;

    static string FindRoot()
    {
        // Walks up from the test binaries' folder to the first directory holding start.sh.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "start.sh"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    public Site()
    {
        // exec makes the script replace the wrapping shell, and stdout and stderr both land in the
        // .out file for diagnosing a failed start.
        var info = new ProcessStartInfo("bash", "-c \"exec bash start.sh tests/seed.sql > '" + Data + ".out' 2>&1\"") { WorkingDirectory = Root };
        info.Environment["DATA"] = Data;
        info.Environment["SERVICES_ARGS"] = "--data " + Path.Combine(Root, "tests", "graph.json");
        process = Process.Start(info);
        var until = DateTime.Now.AddMinutes(3);
        while (true)
        {
            // A non-empty autoassignchat.aspx page counts as ready; exceptions are retried every
            // second until three minutes pass, after which the filter fails and the error escapes
            // the constructor.
            try { if (Get("autoassignchat.aspx").Length > 0) break; }
            catch when (DateTime.Now < until) { Thread.Sleep(1000); }
        }
    }

    /// <summary>
    /// Kill(true) ends the whole process tree, including children the script started.
    /// </summary>
    public void Dispose() => process.Kill(true);

    public string Get(string path) => Http.GetStringAsync(Url + path).Result;

    // A page method called as the browser calls it: POST page.aspx/Method with a JSON body; returns "d".
    public string Call(string pageMethod, object args)
    {
        var response = Http.PostAsync(Url + pageMethod, new StringContent(System.Text.Json.JsonSerializer.Serialize(args), Encoding.UTF8, "application/json")).Result;
        var text = response.Content.ReadAsStringAsync().Result;
        Assert.True(response.IsSuccessStatusCode, text);
        // Page methods wrap their return value in an object under "d".
        return JsonNode.Parse(text)["d"].GetValue<string>();
    }

    public List<Dictionary<string, object>> Query(string sql)
    {
        // A new connection per call reads the same backend.db file the site writes.
        using var db = new SqliteConnection("Data Source=" + Path.Combine(Data, "backend.db"));
        db.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var rows = new List<Dictionary<string, object>>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i), StringComparer.OrdinalIgnoreCase));
        return rows;
    }

    /// <summary>
    /// Discards the rows, so statements such as DELETE run through ExecuteReader.
    /// </summary>
    public void Exec(string sql) => Query(sql);

    public List<JsonNode> ServiceLog() =>
        File.Exists(Path.Combine(Data, "services.log")) ? File.ReadAllLines(Path.Combine(Data, "services.log")).Where(l => l.EndsWith("}")).Select(l => JsonNode.Parse(l)).ToList() : new List<JsonNode>();

    // Waits for a condition that the site reaches on another thread or process.
    public static void Eventually(Func<bool> condition, string what)
    {
        var until = DateTime.Now.AddSeconds(20);
        // The condition is polled every 200 ms for up to 20 seconds before the assertion fails.
        while (!condition())
        {
            Assert.True(DateTime.Now < until, "timed out waiting for " + what);
            Thread.Sleep(200);
        }
    }
}
