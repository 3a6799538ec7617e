// Stand-in for the game's HTTP backend: the in-memory data, the shared reply helpers (error shape, bodies) and the rules.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Features;

namespace Backend
{
    public class Account
    {
        public string Id, Name, PasswordHash, Key, Email, Token;
        public long Playtime, Xp, XpClaimed;
        public int Newsletter, ResetRequests, FreeUntilTs, CharLimit = 3, CharMax, ClanMax;
        public bool IsVip, IsAdmin, OwnsGame, Connected;
        public List<string> Features = new(), CharReserved = new(), ClanReserved = new(), ActiveEntries = new();
        public List<Dictionary<string, string>> Products = new();
        public List<Challenge> Challenges = new();
    }

    public class Character
    {
        public string Id, AccountId, Cluster, Name, ServerId = "", Payload, HeldBy;
        public long Uid;
        public int ClanId;
        public bool Friendly, LookingForClan, Notify, Tutorial;
    }

    public class Record
    {
        public string Cluster, Type, Unique, Payload;
        public int Id, Version;
    }

    public class LevelInfo { public int Level, Xp; }

    public class Template
    {
        public string Id, Name = "", Type = "daily", Group = "", Text = "", Image = "", Counter = "";
        public int Xp, Goal = 1, Duration;
    }

    public class Reward
    {
        public string Id, Name = "", Type = "", Text = "", Image = "";
        public int UnlockXp;
    }

    public class Challenge
    {
        public string Id, Name, Type, Text, Image, Group;
        public int Xp, ScoreCurrent, ScoreGoal, Slot;
        public long TsStart, TsEnd;
        public bool CanRedraw;
        [JsonIgnore] public string Counter, TemplateId;
        [JsonIgnore] public bool Done;
    }

    public class Customize
    {
        public int Width = 256, Height = 256;
        public List<Layer> Layers = new();
    }

    public class Layer
    {
        public string Id, Name = "", Type = "";
        public int UiOrder, RenderOrder;
        public List<Entry> Entries = new();
    }

    public class Entry
    {
        public string Id, Image = "", Name = "", Type = "";
        public int Width, Height, OffsetX, OffsetY, R = 255, G = 255, B = 255;
    }

    public class Db
    {
        public Dictionary<string, Account> Accounts = new();
        public Dictionary<string, string> Sessions = new();
        public Dictionary<string, Dictionary<string, string>> Servers = new(), Clusters = new();
        public List<Character> Characters = new();
        public List<Record> Records = new();
        public Dictionary<(string c, int t, long u), double> Numbers = new();
        public HashSet<(string c, string uuid)> Uuids = new();
        public Dictionary<(string c, int id), Dictionary<string, string>> Clans = new();
        public List<LevelInfo> Levels = Enumerable.Range(1, 20).Select(n => new LevelInfo { Level = n, Xp = n == 1 ? 0 : 20 << (n - 2) }).ToList();
        public List<Template> Templates = new();
        public List<Reward> Rewards = new();
        public Customize Customize = new();
        public int Slots = 3;
        int seq;

        public static readonly Regex AccountName = new(@"^[a-zA-Z0-9_.-]{6,32}$");
        public static readonly Regex Mail = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        static readonly Regex gameName = new(@"^[a-zA-Z0-9_.-]+( [a-zA-Z0-9_.-]+)*$");
        static readonly StringComparer ci = StringComparer.OrdinalIgnoreCase;
        public static readonly JsonSerializerOptions J = Configure(new JsonSerializerOptions());

        public static JsonSerializerOptions Configure(JsonSerializerOptions o)
        {
            o.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.PropertyNameCaseInsensitive = true;
            o.IncludeFields = true;
            o.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
            o.NumberHandling = JsonNumberHandling.AllowReadingFromString;
            return o;
        }

        // ---- reply and request helpers

        /// <summary>AbstractApi.IsRejectWithStandartError reads any non-200 reply as {"error":{"code","message"}}.</summary>
        public static IResult Error(int code, string message) =>
            Results.Json(new { error = new { code, message } }, J, statusCode: code);

        public static IResult Ok(object o) => Results.Json(o, J);

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static async Task<JsonNode> ReadJson(HttpRequest r)
        {
            try { return await JsonNode.ParseAsync(r.Body); } catch (JsonException) { return null; }
        }

        /// <summary>Body fields as strings: a JSON object (RestSharp AddBody) or form fields (AddParameter), plus query fields.</summary>
        public static async Task<Dictionary<string, string>> Body(HttpRequest r)
        {
            var d = r.Query.ToDictionary(q => q.Key, q => (string)q.Value);
            if (r.HasFormContentType)
            {
                foreach (var f in await r.ReadFormAsync()) d[f.Key] = f.Value;
            }
            else if (await ReadJson(r) is JsonObject o)
            {
                foreach (var kv in Dict(o)) d[kv.Key] = kv.Value;
            }
            return d;
        }

        public static string Str(JsonNode n)
        {
            if (n is JsonValue v)
            {
                if (v.TryGetValue<string>(out var s)) return s;
                if (v.TryGetValue<bool>(out var b)) return b ? "1" : "0";
            }
            return n?.ToJsonString();
        }

        public static Dictionary<string, string> Dict(JsonNode n) =>
            n is JsonObject o ? o.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => Str(kv.Value)) : new();

        public static List<string> Strings(JsonNode n) =>
            n is JsonArray a ? a.Select(Str).Where(s => s != null).ToList() : new();

        /// <summary>Numbers come from float.ToString() in the client's culture, so a decimal comma is accepted.</summary>
        public static double? Num(string s) =>
            double.TryParse(s?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

        /// <summary>Path segment i decoded form-style, for segments the client encodes with StringUtil.UrlEncode ('+' is a space).</summary>
        public static string FormSegment(HttpContext h, int i) =>
            WebUtility.UrlDecode(h.Features.Get<IHttpRequestFeature>().RawTarget.Split('?')[0].Split('/')[i]);

        public static string Hash(string pw) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(pw ?? "")));

        /// <summary>Character and clan names: 3-32 characters of a-z A-Z 0-9 _ . - with single inner spaces (DefaultValidators).</summary>
        public static bool GameName(string s) => s != null && s.Length >= 3 && s.Length <= 32 && gameName.IsMatch(s);

        public string NextId() => (++seq).ToString();

        // ---- accounts and sessions

        public Account AccountByName(string name) => Accounts.Values.FirstOrDefault(a => ci.Equals(a.Name, name));

        public string NewSession(Account a)
        {
            var sid = Guid.NewGuid().ToString("N");
            Sessions[sid] = a.Id;
            return sid;
        }

        public static Account Acc(HttpContext h) => (Account)h.Items["account"];

        public bool Login(HttpContext h)
        {
            string sid = h.Request.Headers["X-Session-Id"];
            if (sid == null || !Sessions.TryGetValue(sid, out var id)) return false;
            h.Items["account"] = Accounts[id];
            return true;
        }

        /// <summary>Taken by a character in the cluster (any account), or with cluster null by a character of another account; or reserved by another account.</summary>
        public bool CharNameTaken(string name, string cluster, Account a) =>
            Characters.Any(x => (cluster == null ? x.AccountId != a?.Id : x.Cluster == cluster) && ci.Equals(x.Name, name))
            || Accounts.Values.Any(o => o != a && o.CharReserved.Contains(name, ci));

        public bool ClanNameTaken(string name, Account a) => Accounts.Values.Any(o => o != a && o.ClanReserved.Contains(name, ci));

        // ---- servers and clusters

        public string ClusterOfServer(string serverId) =>
            Servers.Values.FirstOrDefault(s => s["id"] == serverId || s.GetValueOrDefault("appid") == serverId)?.GetValueOrDefault("cluster");

        public Dictionary<string, object> ServerJson(Dictionary<string, string> s)
        {
            var o = new Dictionary<string, object>();
            foreach (var k in "appid name address grp branch primetime ccu24_avg ccu24_max donation_cur donation_max".Split(' ')) o[k] = "";
            foreach (var k in "ccu ccu_max last_heartbeat version is_vip is_world_ended can_world_end".Split(' ')) o[k] = "0";
            foreach (var kv in s.Where(kv => kv.Key[0] != '_')) o[kv.Key] = kv.Value;
            o["since_last_heartbeat"] = (Now() - long.Parse(s["_updated"])).ToString();
            o["gametime"] = Num(s.GetValueOrDefault("gametime")) ?? 0;
            return o;
        }

        public void EnsureCluster(string id, string group)
        {
            if (!string.IsNullOrEmpty(id) && !Clusters.ContainsKey(id))
            {
                Clusters[id] = new() { ["id"] = id, ["name"] = id, ["group"] = group ?? "", ["start_ts"] = Now().ToString(), ["end_ts"] = "0" };
            }
        }

        public void Wipe(string c)
        {
            Characters.RemoveAll(x => x.Cluster == c);
            Records.RemoveAll(x => x.Cluster == c);
            foreach (var k in Numbers.Keys.Where(k => k.c == c).ToList()) Numbers.Remove(k);
            Uuids.RemoveWhere(k => k.c == c);
            foreach (var k in Clans.Keys.Where(k => k.c == c).ToList()) Clans.Remove(k);
        }

        // ---- characters

        public Character Char(string c, string id) => Characters.FirstOrDefault(x => x.Cluster == c && x.Id == id);

        public static Dictionary<string, string> CharJson(Character x)
        {
            var o = new Dictionary<string, string>
            {
                ["id"] = x.Id, ["name"] = x.Name, ["current_server_id"] = x.ServerId ?? "", ["entity_uid"] = x.Uid.ToString(),
                ["is_friendly"] = x.Friendly ? "1" : "0", ["is_looking_for_clan"] = x.LookingForClan ? "1" : "0",
                ["is_notification_on_open"] = x.Notify ? "1" : "0", ["has_played_tutorial"] = x.Tutorial ? "1" : "0",
            };
            if (x.Payload != null) o["payload"] = x.Payload;
            return o;
        }

        public IResult DeleteChar(string c, string id, string accountId, bool byPlayer)
        {
            var x = Char(c, id);
            if (x == null || x.AccountId != accountId) return Error(404, "no such character of this account");
            if (byPlayer && x.HeldBy != null) return Error(409, "character is in play on server " + x.HeldBy);
            Characters.Remove(x);
            return Ok("ok");
        }

        /// <summary>Leaderboard name of a uniq: a character's entity uid, else a clan id in the finder.</summary>
        public string NameOf(string c, long u) =>
            Characters.FirstOrDefault(x => x.Cluster == c && x.Uid == u)?.Name
            ?? (u >= int.MinValue && u <= int.MaxValue && Clans.TryGetValue((c, (int)u), out var cl) ? cl.GetValueOrDefault("name") : null)
            ?? "???";

        // ---- numbers

        public List<KeyValuePair<(string c, int t, long u), double>> Ranked(string c, int t) =>
            Numbers.Where(kv => kv.Key.c == c && kv.Key.t == t).OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key.u).ToList();

        // ---- clan finder

        public Dictionary<string, string> ClanJson(string c, int id, Dictionary<string, string> e)
        {
            var members = Characters.Where(x => x.Cluster == c && x.ClanId == id && id != 0).ToList();
            var o = new Dictionary<string, string>(e) { ["clan_id"] = id.ToString(), ["active_chars"] = members.Count.ToString() };
            o["main_server_appid"] = members.Where(x => !string.IsNullOrEmpty(x.ServerId)).GroupBy(x => x.ServerId)
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault() ?? "";
            return o;
        }

        public object ClanList(string c, string server, bool showClosed, int offset, int limit)
        {
            var all = Clans.Where(kv => kv.Key.c == c).Select(kv => ClanJson(c, kv.Key.id, kv.Value))
                .Where(o => o.GetValueOrDefault("is_listed") == "1" && (server == null || o["main_server_appid"] == server)
                            && (showClosed || (o.GetValueOrDefault("join_mode") ?? "0") != "0"))
                .OrderByDescending(o => int.Parse(o["active_chars"])).ThenBy(o => int.Parse(o["clan_id"])).ToList();
            return new { list = all.Skip(Math.Max(0, offset)).Take(Math.Max(0, limit)), count = all.Count.ToString() };
        }

        // ---- challenges

        public int LevelOf(long xp) => Levels.Where(l => l.Xp <= xp).Select(l => l.Level).DefaultIfEmpty(1).Max();

        IEnumerable<(Layer l, Entry e)> ActiveEntries(Account a) =>
            Customize.Layers.SelectMany(l => l.Entries.Select(e => (l, e))).Where(p => a.ActiveEntries.Contains(p.e.Id));

        public object Status(Account a)
        {
            var act = ActiveEntries(a).ToList();
            var color = act.FirstOrDefault(p => p.l.Type == "color_name").e;
            return new
            {
                id = a.Id, name = a.Name, title = act.FirstOrDefault(p => p.l.Type == "title").e?.Name ?? "",
                level = LevelOf(a.Xp), xp = a.Xp, r = color?.R ?? 255, g = color?.G ?? 255, b = color?.B ?? 255,
                image = act.FirstOrDefault(p => p.l.Type == "image").e?.Image ?? "", active_entry_ids = a.ActiveEntries,
            };
        }

        /// <summary>Known entries only, one per layer, and an entry that is a reward only once the account's xp reached it.</summary>
        public string CheckEntries(Account a, List<string> ids)
        {
            var layers = new HashSet<string>();
            foreach (var id in ids)
            {
                var l = Customize.Layers.FirstOrDefault(l => l.Entries.Any(e => e.Id == id));
                if (l == null) return "unknown entry " + id;
                if (Rewards.Any(r => r.Id == id && r.UnlockXp > a.Xp)) return "entry not unlocked " + id;
                if (!layers.Add(l.Id)) return "two entries for layer " + l.Id;
            }
            return null;
        }

        public List<Challenge> Active(Account a) => a.Challenges.Where(x => x.TsEnd > Now()).OrderBy(x => x.Slot).ToList();

        Challenge Draw(Account a, int slot, bool canRedraw, string notTemplate)
        {
            var used = Active(a).Select(x => x.TemplateId).Append(notTemplate).ToHashSet();
            var free = Templates.Where(t => !used.Contains(t.Id)).ToList();
            if (free.Count == 0) return null;
            var t = free[Random.Shared.Next(free.Count)];
            long now = Now(), len = t.Duration > 0 ? t.Duration : t.Type == "weekly" ? 7 * 86400 : t.Type == "monthly" ? 30 * 86400 : 86400;
            return new Challenge
            {
                Id = "c" + NextId(), TemplateId = t.Id, Counter = t.Counter, Name = t.Name, Type = t.Type, Text = t.Text, Image = t.Image,
                Group = t.Group, Xp = t.Xp, ScoreGoal = Math.Max(1, t.Goal), Slot = slot, TsStart = now, TsEnd = now + len, CanRedraw = canRedraw,
            };
        }

        /// <summary>Each slot without a running challenge gets a new one drawn from the templates not already running.</summary>
        public void Fillup(Account a)
        {
            a.Challenges = Active(a);
            for (int slot = 0; slot < Slots; slot++)
            {
                if (a.Challenges.Any(x => x.Slot == slot)) continue;
                var n = Draw(a, slot, true, null);
                if (n == null) break;
                a.Challenges.Add(n);
            }
        }

        /// <summary>A running, unfinished challenge that may be redrawn is swapped once for another template.</summary>
        public bool Redraw(Account a, string id)
        {
            var x = Active(a).FirstOrDefault(x => x.Id == id);
            if (x == null || x.Done || !x.CanRedraw) return false;
            var n = Draw(a, x.Slot, false, x.TemplateId);
            if (n == null) return false;
            a.Challenges.Remove(x);
            a.Challenges.Add(n);
            return true;
        }

        public void IncCounter(Account a, string counter, int inc)
        {
            foreach (var x in Active(a).Where(x => x.Counter == counter && !x.Done))
            {
                x.ScoreCurrent = Math.Clamp(x.ScoreCurrent + inc, 0, x.ScoreGoal);
                if (x.ScoreCurrent >= x.ScoreGoal)
                {
                    x.Done = true;
                    a.Xp += x.Xp;
                }
            }
        }
    }
}
