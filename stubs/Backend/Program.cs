// Stand-in for the game's HTTP backend that the REST clients in src/PrilaRia/Common/Api call, data in memory.
// Start: dotnet run --project stubs/Backend -- --port 5080 [--api-key KEY]  (key also from env BACKEND_API_KEY; default "stand-in-key").
// Routes under /test/ are for tests only: no game client calls them.
using System.Text.Json;
using System.Text.Json.Nodes;
using Backend;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
var apiKey = builder.Configuration["api-key"] ?? Environment.GetEnvironmentVariable("BACKEND_API_KEY") ?? "stand-in-key";
builder.WebHost.UseUrls("http://127.0.0.1:" + (builder.Configuration["port"] ?? "5080"));
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var db = new Db();
var gate = new SemaphoreSlim(1);

// Replies without a body (unknown path, bad route value) and exceptions get the error shape too.
app.UseExceptionHandler(e => e.Run(h => Db.Error(500, "internal error").ExecuteAsync(h)));
app.UseStatusCodePages(async s =>
    await Db.Error(s.HttpContext.Response.StatusCode, ReasonPhrases.GetReasonPhrase(s.HttpContext.Response.StatusCode)).ExecuteAsync(s.HttpContext));

// One request at a time works on the data.
var all = app.MapGroup("").AddEndpointFilter(async (c, next) =>
{
    await gate.WaitAsync();
    try { return await next(c); } finally { gate.Release(); }
});
Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object>> needKey = async (c, next) =>
    c.HttpContext.Request.Headers["X-Api-Key"] == apiKey ? await next(c) : Db.Error(403, "missing or wrong X-Api-Key");
Func<EndpointFilterInvocationContext, EndpointFilterDelegate, ValueTask<object>> needSession = async (c, next) =>
    db.Login(c.HttpContext) ? await next(c) : Db.Error(401, "missing or unknown X-Session-Id");
var user = all.MapGroup("").AddEndpointFilter(needSession);
var keyed = all.MapGroup("").AddEndpointFilter(needKey);
var keyedUser = keyed.MapGroup("").AddEndpointFilter(needSession);

// ---- accounts (ApiAccount, ApiAccountSync)
all.MapPost("/signup/{username}", async (HttpRequest r, string username) =>
{
    var b = await Db.Body(r);
    var pw = b.GetValueOrDefault("password");
    if (!Db.AccountName.IsMatch(username)) return Db.Error(400, "account name must be 6-32 characters of a-z A-Z 0-9 _ . -");
    if (pw == null || pw.Length < 6 || pw.Length > 32) return Db.Error(400, "password must be 6-32 characters");
    if (db.AccountByName(username) != null) return Db.Error(409, "account name is taken");
    var a = new Account { Id = db.NextId(), Name = username, PasswordHash = Db.Hash(pw), Key = b.GetValueOrDefault("key") };
    db.Accounts[a.Id] = a;
    return Db.Ok(db.NewSession(a));
});
all.MapPost("/loginViaSteam/{ticket}", (string ticket) => Db.Error(403, "steam login is not available"));
all.MapPost("/login/{username}", async (HttpRequest r, string username) =>
{
    var a = db.AccountByName(username);
    if (a == null || a.PasswordHash != Db.Hash((await Db.Body(r)).GetValueOrDefault("password"))) return Db.Error(401, "wrong account name or password");
    return Db.Ok(db.NewSession(a));
});
all.MapGet("/resetPassword/{username}", (string username) =>
{
    var a = db.AccountByName(username);
    if (a == null) return Db.Error(404, "no such account");
    a.ResetRequests++;
    return Db.Ok("ok");
});
user.MapGet("/playtime", (HttpContext h) => Db.Ok(new { playtime = Db.Acc(h).Playtime }));
user.MapGet("/isVip", (HttpContext h) => Db.Ok(Db.Acc(h).IsVip));
user.MapGet("/isAdmin", (HttpContext h) => Db.Ok(Db.Acc(h).IsAdmin));
user.MapGet("/freeUntilTs", (HttpContext h) => Db.Ok(new { ts = Db.Acc(h).FreeUntilTs }));
user.MapGet("/ownsGame", (HttpContext h) => Db.Ok(new Dictionary<string, int> { ["ownsGame"] = Db.Acc(h).OwnsGame ? 1 : 0 }));
user.MapGet("/reservedNames", (HttpContext h) =>
{
    var a = Db.Acc(h);
    return Db.Ok(new { clan = a.ClanReserved, @char = a.CharReserved, char_max = a.CharMax, clan_max = a.ClanMax });
});
user.MapPost("/reservedNames", async (HttpContext h) =>
{
    var a = Db.Acc(h);
    var o = await Db.ReadJson(h.Request);
    List<string> chars = Db.Strings(o?["char"]), clans = Db.Strings(o?["clan"]);
    if (chars.Count > a.CharMax || clans.Count > a.ClanMax) return Db.Error(409, "more names than this account may reserve");
    var bad = chars.Concat(clans).FirstOrDefault(n => !Db.GameName(n));
    if (bad != null) return Db.Error(400, "invalid name: " + bad);
    var taken = chars.FirstOrDefault(n => db.CharNameTaken(n, null, a)) ?? clans.FirstOrDefault(n => db.ClanNameTaken(n, a));
    if (taken != null) return Db.Error(409, "name is taken: " + taken);
    a.CharReserved = chars.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    a.ClanReserved = clans.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    return Db.Ok("ok");
});

// ---- e-mail (ApiEmail)
user.MapGet("/setnewsletter/{setting}", (HttpContext h, int setting) =>
{
    Db.Acc(h).Newsletter = setting;
    return Db.Ok("ok");
});
user.MapPost("/setmail", async (HttpContext h) =>
{
    var m = (await Db.Body(h.Request)).GetValueOrDefault("email");
    if (m == null || !Db.Mail.IsMatch(m)) return Db.Error(400, "invalid e-mail address");
    Db.Acc(h).Email = m;
    return Db.Ok("ok");
});
user.MapGet("/hasmail", (HttpContext h) => Db.Ok(Db.Acc(h).Email != null ? 1 : 0));

// ---- products, features, token (ApiProducts)
user.MapGet("/products", (HttpContext h) => Db.Ok(Db.Acc(h).Products.Select(p =>
{
    var o = new Dictionary<string, string>();
    foreach (var k in "id name description icon_url type customize_group".Split(' ')) o[k] = "";
    foreach (var k in "locked_amount active can_activate can_trade".Split(' ')) o[k] = "0";
    o["amount"] = "1";
    foreach (var kv in p) o[kv.Key] = kv.Value;
    return o;
})));
user.MapGet("/toggle_active/{itemId}", (HttpContext h, string itemId) =>
{
    var p = Db.Acc(h).Products.FirstOrDefault(p => p.GetValueOrDefault("id") == itemId);
    if (p == null) return Db.Error(404, "no such product");
    if (p.GetValueOrDefault("can_activate") != "1") return Db.Error(409, "product cannot be activated");
    p["active"] = p.GetValueOrDefault("active") == "1" ? "0" : "1";
    return Db.Ok("ok");
});
user.MapGet("/token", (HttpContext h) => Db.Ok(Db.Acc(h).Token = Guid.NewGuid().ToString("N")));
user.MapGet("/untoken", (HttpContext h) =>
{
    Db.Acc(h).Token = null;
    return Db.Ok("ok");
});
user.MapGet("/features", (HttpContext h) => Db.Ok(Db.Acc(h).Features));
user.MapGet("/connected", (HttpContext h) => Db.Ok(Db.Acc(h).Connected ? "ok" : "not connected"));

// ---- challenges (ApiChallenges)
user.MapGet("/listLevels", () => Db.Ok(db.Levels));
user.MapGet("/getStatus", (HttpContext h) => Db.Ok(db.Status(Db.Acc(h))));
user.MapPost("/setStatus", async (HttpContext h) =>
{
    var ids = Db.Strings(await Db.ReadJson(h.Request));
    var bad = db.CheckEntries(Db.Acc(h), ids);
    if (bad != null) return Db.Error(400, bad);
    Db.Acc(h).ActiveEntries = ids;
    return Db.Ok("ok");
});
user.MapGet("/listRewards/xp/{begin}/{end}", (int begin, int end) =>
    Db.Ok(db.Rewards.Where(r => r.UnlockXp >= begin && r.UnlockXp <= end).OrderBy(r => r.UnlockXp)));
user.MapGet("/getCustomizeInfos", () => Db.Ok(db.Customize));
user.MapGet("/requestRewards", (HttpContext h) =>
{
    var a = Db.Acc(h);
    var old = a.XpClaimed;
    a.XpClaimed = a.Xp;
    return Db.Ok(new
    {
        xp_old = old, xp_new = a.Xp, level_old = db.LevelOf(old), level_new = db.LevelOf(a.Xp),
        rewards = db.Rewards.Where(r => r.UnlockXp > old && r.UnlockXp <= a.Xp).OrderBy(r => r.UnlockXp),
    });
});
user.MapGet("/requestFillup", (HttpContext h) =>
{
    db.Fillup(Db.Acc(h));
    return Db.Ok("ok");
});
user.MapGet("/requestRedraw/{challengeId}", (HttpContext h, string challengeId) => Db.Ok(db.Redraw(Db.Acc(h), challengeId)));
user.MapGet("/listActive", (HttpContext h) => Db.Ok(db.Active(Db.Acc(h))));
user.MapGet("/isActive", () => Db.Ok(db.Templates.Count > 0));

// ---- character creation checks (ApiCharCreationSync)
user.MapGet("/limit/server/{serverId}", (HttpContext h, string serverId) => Db.Ok(Db.Acc(h).CharLimit.ToString()));
user.MapGet("/can/server/{serverId}/name/{name}", (HttpContext h, string serverId, string name) =>
    Db.Ok(Db.GameName(name) && !db.CharNameTaken(name, db.ClusterOfServer(serverId), Db.Acc(h))));

// ---- server registry (ApiServersSync)
keyed.MapGet("/all", () => Db.Ok(db.Servers.Values.OrderBy(s => int.Parse(s["id"])).Select(db.ServerJson)));
keyed.MapPost("/update", async (HttpRequest r) =>
{
    var b = await Db.Body(r);
    var key = !string.IsNullOrEmpty(b.GetValueOrDefault("appid")) ? b["appid"] : b.GetValueOrDefault("name");
    if (string.IsNullOrEmpty(key)) return Db.Error(400, "update needs appid or name");
    var s = db.Servers.Values.FirstOrDefault(s => (!string.IsNullOrEmpty(s.GetValueOrDefault("appid")) ? s["appid"] : s.GetValueOrDefault("name")) == key);
    if (s == null) db.Servers[key] = s = new() { ["id"] = db.NextId() };
    foreach (var kv in b.Where(kv => kv.Value != null && kv.Key != "id" && kv.Key[0] != '_')) s[kv.Key] = kv.Value;
    s["_updated"] = Db.Now().ToString();
    db.EnsureCluster(s.GetValueOrDefault("cluster"), s.GetValueOrDefault("grp"));
    return Db.Ok("ok");
});

// ---- metagame (ApiMetaGameSync)
keyed.MapGet("/playtime/{acc}", (string acc) => db.Accounts.TryGetValue(acc, out var a) ? Db.Ok(a.Playtime) : Db.Error(404, "no such account"));
keyed.MapGet("/playtime/{acc}/{sec}", (string acc, int sec) =>
{
    if (!db.Accounts.TryGetValue(acc, out var a)) return Db.Error(404, "no such account");
    if (sec < 0) return Db.Error(400, "negative playtime");
    a.Playtime += sec;
    return Db.Ok("OK");
});
keyed.MapGet("/canUseClanName/{acc}/{name}", (string acc, string name) =>
{
    if (!db.Accounts.TryGetValue(acc, out var a)) return Db.Error(404, "no such account");
    if (!Db.GameName(name)) return Db.Error(400, "invalid clan name");
    return db.ClanNameTaken(name, a) ? Db.Error(409, "clan name is reserved by another account") : Db.Ok("OK");
});
keyed.MapGet("/challengeCounters/{acc}", (string acc) => db.Accounts.TryGetValue(acc, out var a)
    ? Db.Ok(db.Active(a).Where(x => !x.Done).Select(x => x.Counter).Where(x => x != "").Distinct())
    : Db.Error(404, "no such account"));
keyed.MapGet("/challengeCounters/{acc}/{counter}/{inc}", (string acc, string counter, int inc) =>
{
    if (!db.Accounts.TryGetValue(acc, out var a)) return Db.Error(404, "no such account");
    db.IncCounter(a, counter, inc);
    return Db.Ok("OK");
});

// ---- clusters and characters (ApiClusterSync, ApiCluster)
keyed.MapGet("/listClusters", () => Db.Ok(db.Clusters.Values));
keyed.MapGet("/id/{c}/armageddon", (string c) =>
{
    db.Wipe(c);
    return Db.Ok("ok");
});
keyed.MapGet("/id/{c}/acc/{acc}/deleteCharacter/{ch}", (string c, string acc, string ch) => db.DeleteChar(c, ch, acc, false));
keyedUser.MapGet("/id/{c}/deleteCharacter/{ch}", (HttpContext h, string c, string ch) => db.DeleteChar(c, ch, Db.Acc(h).Id, true));
keyedUser.MapPost("/id/{c}/setNotificationOnOpen/{ch}/{on}", (HttpContext h, string c, string ch, int on) =>
{
    var x = db.Char(c, ch);
    if (x == null || x.AccountId != Db.Acc(h).Id) return Db.Error(404, "no such character of this account");
    x.Notify = on != 0;
    return Db.Ok("ok");
});
Func<string, string, bool, IResult> tutorial = (c, ch, played) =>
{
    var x = db.Char(c, ch);
    if (x == null) return Db.Error(404, "no such character");
    x.Tutorial = played;
    return Db.Ok("ok");
};
keyed.MapPost("/id/{c}/setCharacterTutorialPlayed/{ch}", (string c, string ch) => tutorial(c, ch, true));
keyed.MapPost("/id/{c}/unsetCharacterTutorialPlayed/{ch}", (string c, string ch) => tutorial(c, ch, false));
keyedUser.MapPost("/id/{c}/createCharacter", async (HttpContext h, string c) =>
{
    var a = Db.Acc(h);
    var b = await Db.Body(h.Request);
    var name = b.GetValueOrDefault("name");
    if (!Db.GameName(name)) return Db.Error(400, "character name must be 3-32 characters of a-z A-Z 0-9 _ . - and single inner spaces");
    if (db.CharNameTaken(name, c, a)) return Db.Error(409, "character name is taken");
    if (db.Characters.Count(x => x.Cluster == c && x.AccountId == a.Id) >= a.CharLimit) return Db.Error(409, "character limit reached");
    var x = new Character
    {
        Id = db.NextId(), AccountId = a.Id, Cluster = c, Name = name,
        Friendly = b.GetValueOrDefault("is_friendly") == "1", LookingForClan = b.GetValueOrDefault("is_looking_for_clan") == "1",
    };
    db.Characters.Add(x);
    return Db.Ok(new { id = x.Id });
});
keyedUser.MapGet("/id/{c}/listCharacters", (HttpContext h, string c) =>
    Db.Ok(db.Characters.Where(x => x.Cluster == c && x.AccountId == Db.Acc(h).Id).Select(Db.CharJson)));
keyed.MapGet("/id/{c}/acc/{acc}/listCharacters", (string c, string acc) =>
    Db.Ok(db.Characters.Where(x => x.Cluster == c && x.AccountId == acc).Select(Db.CharJson)));
keyed.MapGet("/id/{c}/getCharacter/{ch}", (string c, string ch) =>
    db.Char(c, ch) is Character x ? Db.Ok(Db.CharJson(x)) : Db.Error(404, "no such character"));
keyed.MapGet("/id/{c}/getCharacterName/{uid}", (string c, long uid) =>
    db.Characters.FirstOrDefault(x => x.Cluster == c && x.Uid == uid && uid != 0) is Character x ? Db.Ok(x.Name) : Db.Error(404, "no character with this uid"));
keyed.MapGet("/id/{c}/getCharacterUid/{name}", (HttpContext h, string c) =>
{
    var name = Db.FormSegment(h, 4);
    var x = db.Characters.FirstOrDefault(x => x.Cluster == c && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
    return x != null && x.Uid != 0 ? Db.Ok(x.Uid.ToString()) : Db.Error(404, "no character with this name and an entity uid");
});
// A server holds a character from a write with release 0 until a write with release 1; another server cannot write it meanwhile.
keyed.MapPost("/id/{c}/setCharacter/{ch}/release/{release}", async (HttpRequest r, string c, string ch, int release) =>
{
    var x = db.Char(c, ch);
    if (x == null) return Db.Error(404, "no such character");
    var b = await Db.Body(r);
    var server = b.GetValueOrDefault("current_server_id") ?? "";
    if (x.HeldBy != null && x.HeldBy != server) return Db.Error(409, "character is held by server " + x.HeldBy);
    if (!long.TryParse(b.GetValueOrDefault("entity_uid") ?? "0", out var uid) || !int.TryParse(b.GetValueOrDefault("clan_id") ?? "0", out var clan))
    {
        return Db.Error(400, "entity_uid and clan_id must be numbers");
    }
    if (uid != 0 && db.Characters.Any(o => o != x && o.Cluster == c && o.Uid == uid)) return Db.Error(409, "entity uid belongs to another character");
    x.Payload = b.GetValueOrDefault("payload");
    x.ServerId = server;
    x.Uid = uid;
    x.ClanId = clan;
    x.HeldBy = release != 0 ? null : server;
    return Db.Ok("ok");
});

// ---- typed data records with versions (DistributedStorage): a write or delete must name the current version
Func<string, string, string, IResult> createRecord = (c, type, unique) =>
{
    if (unique != null && db.Records.Any(x => x.Cluster == c && x.Type == type && x.Unique == unique)) return Db.Error(409, "unique key is taken");
    var rec = new Record { Cluster = c, Type = type, Unique = unique, Id = int.Parse(db.NextId()), Version = 1 };
    db.Records.Add(rec);
    return Db.Ok(new { id = rec.Id, version = rec.Version });
};
Func<string, string, int, Record> record = (c, type, id) => db.Records.FirstOrDefault(x => x.Cluster == c && x.Type == type && x.Id == id);
keyed.MapGet("/id/{c}/data/type/{type}", (HttpContext h, string c) => createRecord(c, Db.FormSegment(h, 5), null));
keyed.MapGet("/id/{c}/data/type/{type}/uniq/{unique}", (HttpContext h, string c) => createRecord(c, Db.FormSegment(h, 5), Db.FormSegment(h, 7)));
keyed.MapGet("/id/{c}/data/type/{type}/id/{id}", (HttpContext h, string c, int id) =>
    record(c, Db.FormSegment(h, 5), id) is Record x ? Db.Ok(new { id = x.Id, version = x.Version, data = x.Payload, unique = x.Unique }) : Db.Error(404, "no such record"));
keyed.MapPost("/id/{c}/data/type/{type}/id/{id}/ver/{ver}", async (HttpRequest r, string c, int id, int ver) =>
{
    var x = record(c, Db.FormSegment(r.HttpContext, 5), id);
    if (x == null) return Db.Error(404, "no such record");
    if (x.Version != ver) return Db.Error(409, "version is " + x.Version);
    x.Payload = (await Db.Body(r)).GetValueOrDefault("data");
    x.Version++;
    return Db.Ok("ok");
});
keyed.MapDelete("/id/{c}/data/type/{type}/id/{id}/ver/{ver}", (HttpContext h, string c, int id, int ver) =>
{
    var x = record(c, Db.FormSegment(h, 5), id);
    if (x == null) return Db.Error(404, "no such record");
    if (x.Version != ver) return Db.Error(409, "version is " + x.Version);
    db.Records.Remove(x);
    return Db.Ok("ok");
});

// ---- numeric data (DistributedNumberStorage); offsets are 0-based places in descending order
keyed.MapPost("/id/{c}/dataNumber/type/{t}/uniq/{u}", async (HttpRequest r, string c, int t, long u) =>
{
    var n = Db.Num((await Db.Body(r)).GetValueOrDefault("number"));
    if (n == null) return Db.Error(400, "number missing");
    db.Numbers[(c, t, u)] = n.Value;
    return Db.Ok("ok");
});
keyed.MapGet("/id/{c}/dataNumber/type/{t}/uniq/{u}", (string c, int t, long u) =>
    db.Numbers.TryGetValue((c, t, u), out var n) ? Db.Ok(new { number = n }) : Db.Error(404, "no such number"));
keyed.MapPatch("/id/{c}/dataNumber/type/{t}/uniq/{u}", async (HttpRequest r, string c, int t, long u) =>
{
    var b = await Db.Body(r);
    var n = Db.Num(b.GetValueOrDefault("number"));
    if (n == null) return Db.Error(400, "number missing");
    var uuid = b.GetValueOrDefault("uuid");
    // An increment whose uuid was applied before is acknowledged with 202 and not applied again.
    if (!string.IsNullOrEmpty(uuid) && !db.Uuids.Add((c, uuid))) return Results.Json("ok", Db.J, statusCode: 202);
    db.Numbers[(c, t, u)] = db.Numbers.GetValueOrDefault((c, t, u)) + n.Value;
    return Db.Ok("ok");
});
keyed.MapGet("/id/{c}/dataNumber/type/{t}/uniq/{u}/offset", (string c, int t, long u) =>
{
    var i = db.Ranked(c, t).FindIndex(kv => kv.Key.u == u);
    return i < 0 ? Db.Error(404, "no such number") : Db.Ok(new { offset = i, number = db.Numbers[(c, t, u)] });
});
keyed.MapGet("/id/{c}/dataNumber/type/{t}/offset/{o}/count/{n}", (string c, int t, int o, int n) =>
    Db.Ok(db.Ranked(c, t).Select((kv, i) => new { pos = i, uniq = kv.Key.u.ToString(), number = kv.Value }).Skip(Math.Max(0, o)).Take(Math.Max(0, n))));

// ---- leaderboard (ApiLeaderboardSync): page p is numeric data type p of the cluster, names from characters or clans
all.MapGet("/id/{c}/page/{p}/offset/{o}/count/{n}", (string c, int p, int o, int n) =>
    Db.Ok(db.Ranked(c, p).Select((kv, i) => new { offset = i, name = db.NameOf(c, kv.Key.u), number = kv.Value }).Skip(Math.Max(0, o)).Take(Math.Max(0, n))));
all.MapGet("/id/{c}/page/{p}/uniq/{u}", (string c, int p, long u) =>
{
    var i = db.Ranked(c, p).FindIndex(kv => kv.Key.u == u);
    return i < 0 ? Db.Error(404, "no entry") : Db.Ok(new { offset = i, name = db.NameOf(c, u), number = db.Numbers[(c, p, u)] });
});

// ---- clan finder (ApiFinderSync); active_chars and main_server_appid come from the characters' clan_id and server
keyed.MapGet("/id/{c}/clanFinder/list/offset/{o}/limit/{l}", (string c, int o, int l) => Db.Ok(db.ClanList(c, null, true, o, l)));
keyed.MapGet("/id/{c}/clanFinder/list/server/{srv}/offset/{o}/limit/{l}/closed/{closed}", (string c, string srv, int o, int l, int closed) =>
    Db.Ok(db.ClanList(c, srv, closed != 0, o, l)));
keyed.MapGet("/id/{c}/clanFinder/internal/clanId/{id}", (string c, int id) =>
    db.Clans.TryGetValue((c, id), out var e) ? Db.Ok(db.ClanJson(c, id, e)) : Db.Error(404, "no finder entry for this clan"));
keyed.MapPost("/id/{c}/clanFinder/internal/clanId/{id}", async (HttpRequest r, string c, int id) =>
{
    var b = await Db.Body(r);
    var fields = "name languages prime_time_start prime_time_end is_recruiting homepage forum voice_chat about is_listed join_mode".Split(' ');
    var e = db.Clans.TryGetValue((c, id), out var old) ? old : new Dictionary<string, string>();
    foreach (var f in fields.Where(f => b.GetValueOrDefault(f) != null)) e[f] = b[f];
    db.Clans[(c, id)] = e;
    return Db.Ok("ok");
});

// ---- test-only routes: licence-like flags, catalogues and registry fields no game client sets
var test = all.MapGroup("/test");
test.MapPost("/reset", () =>
{
    db = new Db();
    return Db.Ok("ok");
});
test.MapGet("/account/{username}", (string username) => db.AccountByName(username) is Account a
    ? Db.Ok(new
    {
        id = a.Id, name = a.Name, key = a.Key, email = a.Email, newsletter = a.Newsletter, reset_requests = a.ResetRequests, token = a.Token,
        connected = a.Connected, playtime = a.Playtime, xp = a.Xp, is_vip = a.IsVip, is_admin = a.IsAdmin, owns_game = a.OwnsGame,
        free_until_ts = a.FreeUntilTs, char_limit = a.CharLimit, char_max = a.CharMax, clan_max = a.ClanMax, features = a.Features, products = a.Products,
    })
    : Db.Error(404, "no such account"));
// Body fields (all optional): is_vip, is_admin, owns_game, free_until_ts, char_limit, char_max, clan_max, xp, features [str], products [{id,..}].
test.MapPost("/account/{username}", async (HttpRequest r, string username) =>
{
    if (db.AccountByName(username) is not Account a) return Db.Error(404, "no such account");
    if (await Db.ReadJson(r) is not JsonObject o) return Db.Error(400, "JSON object expected");
    var s = Db.Dict(o);
    bool Flag(string k, bool v) => s.TryGetValue(k, out var x) ? x == "1" || x == "true" : v;
    int Int(string k, int v) => s.TryGetValue(k, out var x) ? int.Parse(x) : v;
    a.IsVip = Flag("is_vip", a.IsVip);
    a.IsAdmin = Flag("is_admin", a.IsAdmin);
    a.OwnsGame = Flag("owns_game", a.OwnsGame);
    a.FreeUntilTs = Int("free_until_ts", a.FreeUntilTs);
    a.CharLimit = Int("char_limit", a.CharLimit);
    a.CharMax = Int("char_max", a.CharMax);
    a.ClanMax = Int("clan_max", a.ClanMax);
    a.Xp = Int("xp", (int)a.Xp);
    if (o["features"] != null) a.Features = Db.Strings(o["features"]);
    if (o["products"] is JsonArray ps) a.Products = ps.Select(Db.Dict).ToList();
    return Db.Ok("ok");
});
// Stands for the web side redeeming a token from GET /token: the account becomes connected.
test.MapPost("/connect/{token}", (string token) =>
{
    var a = db.Accounts.Values.FirstOrDefault(a => a.Token == token);
    if (a == null) return Db.Error(404, "no such token");
    a.Connected = true;
    a.Token = null;
    return Db.Ok("ok");
});
// Body fields (all optional): levels [{level,xp}], templates [{id,name,type,group,text,image,counter,xp,goal,duration}],
// rewards [{id,name,type,text,image,unlock_xp}], customize {width,height,layers:[...]}, slots.
test.MapPost("/challenges", async (HttpRequest r) =>
{
    if (await Db.ReadJson(r) is not JsonObject o) return Db.Error(400, "JSON object expected");
    if (o["levels"] != null) db.Levels = o["levels"].Deserialize<List<LevelInfo>>(Db.J);
    if (o["templates"] != null) db.Templates = o["templates"].Deserialize<List<Template>>(Db.J);
    if (o["rewards"] != null) db.Rewards = o["rewards"].Deserialize<List<Reward>>(Db.J);
    if (o["customize"] != null) db.Customize = o["customize"].Deserialize<Customize>(Db.J);
    if (o["slots"] != null) db.Slots = int.Parse(Db.Str(o["slots"]));
    return Db.Ok("ok");
});
// Sets cluster fields (name, group, start_ts, end_ts); creates the cluster if needed.
test.MapPost("/cluster/{id}", async (HttpRequest r, string id) =>
{
    db.EnsureCluster(id, null);
    foreach (var kv in Db.Dict(await Db.ReadJson(r)).Where(kv => kv.Key != "id")) db.Clusters[id][kv.Key] = kv.Value;
    return Db.Ok("ok");
});
// Sets registry fields of a server by its id from /all, e.g. can_world_end, which /update does not carry.
test.MapPost("/server/{id}", async (HttpRequest r, string id) =>
{
    var s = db.Servers.Values.FirstOrDefault(s => s["id"] == id);
    if (s == null) return Db.Error(404, "no such server");
    foreach (var kv in Db.Dict(await Db.ReadJson(r)).Where(kv => kv.Key != "id" && kv.Key[0] != '_')) s[kv.Key] = kv.Value;
    return Db.Ok("ok");
});

app.Run();
