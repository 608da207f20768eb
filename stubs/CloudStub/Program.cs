// Stand-in for the QualaVel cloud API, so the desktop client can sign in, browse records, sync
// and check for updates on this machine. It serves only the calls the client makes; users, module
// labels, the latest desktop version and the starting records come from seed.json, and all else
// is held in memory while it runs.
using System.Text.Json.Nodes;

await CloudStub.Server.Create(args).RunAsync();

namespace CloudStub
{
    /// <summary>
    /// Builds the stand-in's web app; tests start it in-process on a free loopback port.
    /// </summary>
    public static class Server
    {
        private const string SessionCookie = "qv_session";

        /// <summary>
        /// Paths that answer without a session.
        /// </summary>
        private static readonly string[] OpenPaths = ["/api/login", "/api/health", "/api/desktop/latest"];

        /// <summary>
        /// Starts the stand-in on 127.0.0.1 with a port the system picks; its base URL is app.Urls.
        /// </summary>
        public static async Task<WebApplication> StartAsync()
        {
            var app = Create(["--urls", "http://127.0.0.1:0"]);
            await app.StartAsync();
            return app;
        }

        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var seed = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")))!.AsObject();
            var store = new RecordStore(seed["records"]!.AsObject());
            var sessions = new HashSet<string>();

            app.Use(async (ctx, next) =>
            {
                var open = OpenPaths.Contains(ctx.Request.Path.Value);
                var token = ctx.Request.Cookies[SessionCookie];
                bool signedIn;
                lock (sessions) signedIn = token is not null && sessions.Contains(token);
                if (open || signedIn) await next();
                else await Results.Json(new { error = "Not signed in." }, statusCode: 401).ExecuteAsync(ctx);
            });

            app.MapPost("/api/login", (JsonObject body, HttpContext ctx) =>
            {
                var email = (string?)body["email"];
                var password = (string?)body["password"];
                var user = seed["users"]!.AsArray().FirstOrDefault(u =>
                    string.Equals((string?)u!["email"], email, StringComparison.OrdinalIgnoreCase)
                    && (string?)u!["password"] == password);
                if (user is null) return Results.Json(new { error = "Invalid email or password." }, statusCode: 401);
                var token = Guid.NewGuid().ToString("N");
                lock (sessions) sessions.Add(token);
                ctx.Response.Cookies.Append(SessionCookie, token, new() { HttpOnly = true });
                return Results.Json(new { user = new { email = (string?)user["email"] } });
            });

            app.MapGet("/api/config", () => Results.Json(new JsonObject { ["modules"] = seed["modules"]!.DeepClone() }));
            app.MapGet("/api/health", () => Results.Json(new { status = "ok" }));
            app.MapGet("/api/desktop/latest", () => Results.Json(seed["latest_desktop"]));

            app.MapGet("/api/records/{module}", (string module) =>
                Results.Json(new JsonObject { ["records"] = store.List(module) }));
            app.MapPost("/api/records/{module}", (string module, JsonObject body) =>
                Results.Json(new JsonObject { ["record"] = store.Add(module, body) }));
            app.MapPut("/api/records/{module}/{id:long}", (string module, long id, JsonObject body) =>
                store.Replace(module, id, body) is { } rec
                    ? Results.Json(new JsonObject { ["record"] = rec })
                    : Results.Json(new { error = "Record not found." }, statusCode: 404));
            app.MapDelete("/api/records/{module}/{id:long}", (string module, long id) =>
                store.Delete(module, id)
                    ? Results.Json(new { deleted = id })
                    : Results.Json(new { error = "Record not found." }, statusCode: 404));

            app.MapPost("/api/pos/checkout", (JsonObject body) =>
            {
                try { return Results.Json(new JsonObject { ["receipt"] = store.Checkout(body) }); }
                catch (ArgumentException ex) { return Results.Json(new { error = ex.Message }, statusCode: 400); }
            });
            return app;
        }
    }

    /// <summary>
    /// Records per module, in memory, each with a numeric id; one lock guards them all.
    /// </summary>
    internal sealed class RecordStore
    {
        private readonly object _gate = new();
        private readonly Dictionary<string, List<JsonObject>> _modules = new();
        private long _nextId = 1;
        private long _nextVoucherNo = 1;
        private long _nextReceiptNo = 1;

        public RecordStore(JsonObject seed)
        {
            foreach (var (module, rows) in seed)
                foreach (var row in rows!.AsArray())
                    Add(module, row!.AsObject());
        }

        public JsonArray List(string module)
        {
            lock (_gate) return new(Rows(module).Select(r => (JsonNode)r.DeepClone()).ToArray());
        }

        /// <summary>
        /// Stores a copy with a new id; a voucher without a voucher_no gets the next number.
        /// </summary>
        public JsonObject Add(string module, JsonObject body)
        {
            lock (_gate)
            {
                var rec = body.DeepClone().AsObject();
                rec["id"] = _nextId++;
                if (module == "vouchers" && string.IsNullOrWhiteSpace((string?)rec["voucher_no"]))
                    rec["voucher_no"] = $"V-{_nextVoucherNo++:D4}";
                Rows(module).Add(rec);
                return rec.DeepClone().AsObject();
            }
        }

        /// <summary>
        /// Replaces the fields of a stored record, keeping its id; null when there is none.
        /// </summary>
        public JsonObject? Replace(string module, long id, JsonObject body)
        {
            lock (_gate)
            {
                var rows = Rows(module);
                var i = rows.FindIndex(r => (long)r["id"]! == id);
                if (i < 0) return null;
                var rec = body.DeepClone().AsObject();
                rec["id"] = id;
                rows[i] = rec;
                return rec.DeepClone().AsObject();
            }
        }

        public bool Delete(string module, long id)
        {
            lock (_gate) return Rows(module).RemoveAll(r => (long)r["id"]! == id) > 0;
        }

        /// <summary>
        /// Prices each line from storefront_products with its GST, takes the stock down and
        /// stores the order; an unknown sku refuses the whole sale.
        /// </summary>
        public JsonObject Checkout(JsonObject body)
        {
            lock (_gate)
            {
                var products = Rows("storefront_products");
                var lines = body["lines"]?.AsArray() ?? throw new ArgumentException("No lines.");
                var priced = lines.Select(l =>
                {
                    var sku = (string?)l!["sku"];
                    var product = products.FirstOrDefault(p => (string?)p["sku"] == sku)
                                  ?? throw new ArgumentException($"Unknown sku: {sku}");
                    return (Product: product, Qty: (double)l["qty"]!);
                }).ToList();
                double total = 0;
                foreach (var (product, qty) in priced)
                {
                    var amount = Math.Round((double)product["price"]! * qty, 2);
                    total += amount + Math.Round(amount * (double)product["gst_rate"]! / 100, 2);
                    product["stock"] = (double)product["stock"]! - qty;
                }
                var receiptNo = $"R-{_nextReceiptNo++:D4}";
                total = Math.Round(total, 2);
                var order = body.DeepClone().AsObject();
                order["id"] = _nextId++;
                order["receipt_no"] = receiptNo;
                order["total"] = total;
                Rows("pos_orders").Add(order);
                return new() { ["receipt_no"] = receiptNo, ["total"] = total };
            }
        }

        private List<JsonObject> Rows(string module)
        {
            if (!_modules.TryGetValue(module, out var rows)) _modules[module] = rows = new();
            return rows;
        }
    }
}
