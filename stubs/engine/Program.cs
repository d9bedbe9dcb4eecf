// A stand-in for the ledger engine, not the engine itself: it speaks the wire src/Engine.cs speaks
// (one JSON request line in, one answer line out) over a ledger kept as a plain JSON file, and
// serves only what the app needs to run from the unlock screen to its first page. Everything else
// is refused. The licence part always refuses and stays on the basic tier.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zalvavio.StandIn;

var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
var engine = new Ledger();
// Nothing but answers goes to stdout; the loop ends when the app closes stdin.
while (input.ReadLine() is { } line)
    if (line.Trim().Length > 0)
        output.WriteLine(engine.Answer(line));

namespace Zalvavio.StandIn
{
    sealed class Refusal(string message) : Exception(message);

    sealed class Ledger
    {
        static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly JsonSerializerOptions Pretty = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };
        const string Format = "zalvavio-stand-in-ledger";

        JsonObject? ledger;                 // the open ledger, as written to its file
        string? file;
        string? saveError;                  // set while the last write to the file failed
        bool undoOn;
        readonly Stack<(string step, JsonObject ledger)> undo = new(), redo = new();

        // The tools served through "call" and MCP, with whether they only read.
        static readonly (string name, bool readOnly, string description)[] Tools =
        [
            ("list_accounts", true, "列出账户：include_archived 为 true 时含已归档的。"),
            ("save_account", false, "新增或修改账户：name, kind, currency, hidden, archived, credit{limit, statement_day, due_day}, icon（Base64 PNG，空串去掉）；带 id 为修改。"),
            ("delete_account", false, "删除账户和它的流水：id。"),
            ("ledger_overview", true, "账本概况：资产、负债、净资产、本月收支、记录数。"),
            ("list_rates", true, "基准币种和汇率。"),
            ("list_categories", true, "收支项目：kind 可选 expense/income。"),
            ("add_transaction", false, "记一笔：kind, account, amount, date, note, tags；转账带 to_account，收支带 category（用 / 分级）, payee。"),
            ("add_transactions", false, "一次记多笔：items[{kind, category, amount, account, date, note}]。"),
            ("find_transactions", true, "查流水：from, to, kind, search, tag, limit, offset。"),
            ("delete_transactions", false, "删除流水：ids。"),
        ];

        static readonly Dictionary<string, string> KindTitles = new()
        {
            ["cash"] = "现金", ["debitCard"] = "储蓄卡", ["creditCard"] = "信用卡", ["deposit"] = "定期存款",
            ["stored"] = "储值卡", ["securities"] = "证券账户", ["fund"] = "基金账户", ["moneyFund"] = "货币基金",
            ["receivable"] = "应收款", ["payable"] = "应付款", ["asset"] = "资产", ["other"] = "其他",
        };

        static readonly (string code, string title)[] Features =
        [
            ("attachments", "附件"), ("quoteRefresh", "行情更新"), ("advancedReports", "高级报表"),
            ("brokerStatementImport", "券商对账单导入"), ("financialCalculators", "理财计算器"), ("marginTrading", "两融"),
            ("futures", "期货"), ("cardInstallments", "信用卡分期"), ("aiInterface", "AI 接口"),
            ("screenBillScan", "截图记账"), ("longbridgeSync", "长桥证券同步"), ("batchEdit", "批量修改"),
        ];

        public string Answer(string line)
        {
            JsonObject reply;
            try
            {
                var request = JsonNode.Parse(line) as JsonObject ?? throw new Refusal("无法识别的请求。");
                var method = request["method"]?.GetValue<string>() ?? "";
                reply = new JsonObject { ["ok"] = true, ["result"] = Handle(method, request["params"] as JsonObject ?? []) };
            }
            catch (Exception e)
            {
                reply = new JsonObject { ["ok"] = false, ["error"] = e.Message };
            }
            if (saveError is not null) reply["save_error"] = saveError;
            return reply.ToJsonString(Plain);
        }

        JsonNode? Handle(string method, JsonObject p)
        {
            switch (method)
            {
                case "tools": return ToolList();
                case "open":
                    if (!File.Exists(Str(p, "path"))) throw new Refusal("找不到账本文件：" + Str(p, "path"));
                    Use(Str(p, "path"), Load(Str(p, "path"), Str(p, "password")));
                    return null;
                case "create": return Create(p);
                case "close": Use(null, null); return null;
                case "save": if (ledger is not null) Persist(); return null;     // closing the window may save with none open
                case "daily_settings": return new JsonObject { ["month_start"] = Open()["month_start"]!.DeepClone() };
                case "undo_enable": Open(); undoOn = true; return null;
                case "undo": return Step(undo, redo, "redo_name", "没有可以撤销的操作。");
                case "redo": return Step(redo, undo, "undo_name", "没有可以重做的操作。");
                case "undo_state":
                    return new JsonObject
                    {
                        ["can_undo"] = undo.Count > 0, ["can_redo"] = redo.Count > 0,
                        ["undo_name"] = undo.Count > 0 ? undo.Peek().step : "", ["redo_name"] = redo.Count > 0 ? redo.Peek().step : "",
                    };
                case "invest_overview": return InvestOverview(Open());
                case "account_icons":
                    return new JsonObject
                    {
                        ["icons"] = new JsonObject(Accounts(Open()).Where(a => a["icon"] is not null)
                            .Select(a => KeyValuePair.Create<string, JsonNode?>(S(a["id"]), a["icon"]!.DeepClone()))),
                    };
                case "call": return Call(Str(p, "name"), p["arguments"] as JsonObject ?? []);
                case "license_load" or "license_state": return Licence();
                case "license_check_code" or "license_accept":
                    throw new Refusal("这是账本引擎的替身，不核验也不发放激活码，只有基础版。");
                case "mcp": return Mcp(Str(p, "body"), p["allow_writes"]?.GetValue<bool>() ?? false);
                default: throw new Refusal($"这是账本引擎的替身，不做「{method}」。");
            }
        }

        static JsonArray ToolList() => new([.. Tools.Select(t => new JsonObject
        {
            ["name"] = t.name, ["description"] = t.description,
            ["inputSchema"] = new JsonObject { ["type"] = "object" },
            ["annotations"] = new JsonObject { ["readOnlyHint"] = t.readOnly },
        })]);

        JsonNode? Call(string tool, JsonObject a) => tool switch
        {
            "list_accounts" => new JsonObject
            {
                ["accounts"] = new JsonArray([.. Accounts(Open()).Where(x => a["include_archived"]?.GetValue<bool>() == true
                    || x["archived"]?.GetValue<bool>() != true).Select(x => AccountRow(Open(), x))]),
            },
            "save_account" => Change(a["id"] is null ? "新增账户" : "修改账户", l => SaveAccount(l, a)),
            "delete_account" => Change("删除账户", l => DeleteAccount(l, Str(a, "id"))),
            "ledger_overview" => Overview(Open()),
            "list_rates" => Rates(Open()),
            "list_categories" => Categories(Open(), a["kind"]?.GetValue<string>()),
            "add_transaction" => Change("记一笔", l =>
            {
                var t = Entry(l, a);
                Transactions(l).Add(t);
                return new JsonObject { ["added"] = new JsonObject { ["id"] = t["id"]!.DeepClone() } };
            }),
            "add_transactions" => Change("批量记账", l =>
            {
                var items = (a["items"] as JsonArray ?? throw new Refusal("缺少 items。")).Select(i => Entry(l, i as JsonObject ?? [])).ToList();
                if (items.Count == 0) throw new Refusal("没有要记的流水。");
                foreach (var t in items) Transactions(l).Add(t);
                return new JsonObject { ["count"] = items.Count };
            }),
            "find_transactions" => Find(Open(), a),
            "delete_transactions" => Change("删除流水", l =>
            {
                var ids = (a["ids"] as JsonArray ?? throw new Refusal("缺少 ids。")).Select(S).ToHashSet();
                var gone = Transactions(l).Where(t => ids.Contains(S(t!["id"]))).ToList();
                if (gone.Count == 0) throw new Refusal("找不到要删除的流水。");
                foreach (var t in gone) Transactions(l).Remove(t);
                return new JsonObject { ["deleted"] = gone.Count };
            }),
            _ => throw new Refusal($"这是账本引擎的替身，不做「{tool}」。"),
        };

        // ---- the ledger file ----

        JsonObject Open() => ledger ?? throw new Refusal("还没有打开账本。");

        void Use(string? path, JsonObject? opened)
        {
            file = path is null ? null : Path.GetFullPath(path);
            ledger = opened;
            saveError = null;
            undoOn = false;
            undo.Clear();
            redo.Clear();
        }

        static string Hash(string password, byte[] salt) =>
            Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));

        static JsonObject Load(string path, string password)
        {
            JsonObject? l;
            try { l = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; }
            catch (JsonException) { l = null; }
            if (l is null || l["format"]?.GetValue<string>() != Format)
                throw new Refusal("这不是引擎替身的账本文件，或者文件已经损坏。");
            var hash = Convert.FromBase64String(S(l["password_hash"]));
            var given = Convert.FromBase64String(Hash(password, Convert.FromBase64String(S(l["password_salt"]))));
            if (!CryptographicOperations.FixedTimeEquals(hash, given)) throw new Refusal("密码不对。");
            return l;
        }

        JsonNode? Create(JsonObject p)
        {
            string path = Str(p, "path"), password = Str(p, "password");
            if (password.Length == 0) throw new Refusal("请设置密码。");
            if (File.Exists(path)) throw new Refusal("这个位置已经有文件了。");
            var categories = p["categories_from"]?.GetValue<string>() is { } from
                // A source password left empty is the new ledger's own, as the app's form says.
                ? Load(from, p["categories_password"]?.GetValue<string>() is { Length: > 0 } other ? other : password)["categories"]!.DeepClone()
                : DefaultCategories();
            var salt = RandomNumberGenerator.GetBytes(16);
            var l = new JsonObject
            {
                ["format"] = Format,
                ["name"] = p["name"]?.GetValue<string>() is { Length: > 0 } name ? name : Path.GetFileNameWithoutExtension(path),
                ["password_salt"] = Convert.ToBase64String(salt),
                ["password_hash"] = Hash(password, salt),
                ["base_currency"] = "CNY",
                ["month_start"] = 1,
                ["next_id"] = 100,
                ["rates"] = new JsonArray(),
                ["accounts"] = new JsonArray(),
                ["categories"] = categories,
                ["transactions"] = new JsonArray(),
            };
            // A new ledger that cannot be written is an error, not a pending save.
            File.WriteAllText(path, l.ToJsonString(Pretty));
            Use(path, l);
            return null;
        }

        static JsonArray DefaultCategories()
        {
            var list = new JsonArray();
            var n = 1;
            void Add(string kind, string name, string? parent = null)
            {
                var id = "c" + n++;
                list.Add(new JsonObject { ["id"] = id, ["name"] = name, ["kind"] = kind, ["parent"] = parent, ["hidden"] = false });
                if (kind == "expense" && name == "餐饮") { Add(kind, "三餐", id); Add(kind, "零食饮料", id); }
            }
            foreach (var name in new[] { "餐饮", "交通", "购物", "居住", "医疗", "娱乐", "其他支出" }) Add("expense", name);
            foreach (var name in new[] { "工资", "奖金", "理财收益", "其他收入" }) Add("income", name);
            return list;
        }

        // Each change is made on a copy, kept as one undo step and written at once. A refused change
        // leaves the ledger as it was.
        JsonNode? Change(string step, Func<JsonObject, JsonNode?> change)
        {
            var before = Open();
            var next = (JsonObject)before.DeepClone();
            var result = change(next);
            ledger = next;
            if (undoOn) { undo.Push((step, before)); redo.Clear(); }
            Persist();
            return result;
        }

        JsonObject Step(Stack<(string step, JsonObject ledger)> from, Stack<(string step, JsonObject ledger)> to, string key, string none)
        {
            var current = Open();
            if (from.Count == 0) throw new Refusal(none);
            var (step, kept) = from.Pop();
            to.Push((step, current));
            ledger = kept;
            Persist();
            return new JsonObject { [key] = step };
        }

        // A write that fails leaves save_error on every answer until one succeeds.
        void Persist()
        {
            try
            {
                File.WriteAllText(file + ".tmp", Open().ToJsonString(Pretty));
                File.Move(file + ".tmp", file!, true);
                saveError = null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                saveError = "账本没有写进文件：" + e.Message;
            }
        }

        // ---- reading ----

        static string S(JsonNode? n) => n?.GetValue<string>() ?? "";
        // Numbers made here are held as int or decimal, numbers read from a file as JSON: this reads both.
        static decimal D(JsonNode? n) => n is null ? 0 : n.Deserialize<decimal>();
        static string Str(JsonObject o, string key) => o[key]?.GetValue<string>() ?? throw new Refusal($"缺少 {key}。");
        static IEnumerable<JsonObject> Accounts(JsonObject l) => l["accounts"]!.AsArray().Select(a => (JsonObject)a!);
        static JsonArray Transactions(JsonObject l) => l["transactions"]!.AsArray();
        static JsonObject Account(JsonObject l, string id) =>
            Accounts(l).FirstOrDefault(a => S(a["id"]) == id) ?? throw new Refusal("找不到这个账户：" + id);

        static decimal Balance(JsonObject l, string id) => Transactions(l).Sum(t =>
        {
            var amount = D(t!["amount"]);
            var here = S(t["account"]) == id ? (S(t["kind"]) is "income" or "adjustment" ? amount : -amount) : 0;
            return here + (S(t["to_account"]) == id ? amount : 0);
        });

        // An amount in the base currency; a currency without a rate counts 0, as the app's own sums do.
        static decimal InBase(JsonObject l, string currency, decimal amount) =>
            currency == S(l["base_currency"]) ? amount
            : amount * (l["rates"]!.AsArray().FirstOrDefault(r => S(r!["currency"]) == currency) is { } r ? D(r["rate"]) : 0);

        static JsonObject AccountRow(JsonObject l, JsonObject a)
        {
            var row = (JsonObject)a.DeepClone();
            row.Remove("icon");
            var balance = Balance(l, S(a["id"]));
            row["kind_title"] = KindTitles[S(a["kind"])];
            row["balance"] = balance;
            row["total_value"] = balance;
            return row;
        }

        static JsonObject Overview(JsonObject l)
        {
            decimal assets = 0, liabilities = 0;
            foreach (var a in Accounts(l))
            {
                var value = InBase(l, S(a["currency"]), Balance(l, S(a["id"])));
                if (value >= 0) assets += value; else liabilities -= value;
            }
            var today = DateTime.Today;
            var start = new DateTime(today.Year, today.Month, (int)D(l["month_start"]));
            if (start > today) start = start.AddMonths(-1);
            string from = Day(start), to = Day(start.AddMonths(1).AddDays(-1));
            var month = Transactions(l).Where(t => string.CompareOrdinal(S(t!["date"]), from) >= 0 && string.CompareOrdinal(S(t["date"]), to) <= 0).ToList();
            return new JsonObject
            {
                ["name"] = S(l["name"]), ["today"] = Day(today),
                ["assets"] = assets, ["liabilities"] = liabilities, ["net_worth"] = assets - liabilities,
                ["this_month"] = new JsonObject { ["income"] = Sum(l, month, "income"), ["expense"] = Sum(l, month, "expense") },
                ["due_plans"] = new JsonArray(), ["due_credit_bills"] = new JsonArray(), ["due_loans"] = new JsonArray(),
                ["limit_alerts"] = new JsonArray(),
                ["counts"] = new JsonObject { ["accounts"] = Accounts(l).Count(), ["transactions"] = Transactions(l).Count, ["trades"] = 0 },
            };
        }

        static decimal Sum(JsonObject l, IEnumerable<JsonNode?> rows, string kind) =>
            rows.Where(t => S(t!["kind"]) == kind).Sum(t => InBase(l, S(Account(l, S(t!["account"]))["currency"]), D(t["amount"])));

        static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        static JsonObject Rates(JsonObject l) => new()
        {
            ["base_currency"] = S(l["base_currency"]),
            ["rates"] = l["rates"]!.DeepClone(),
            ["in_use"] = new JsonArray([.. Accounts(l).Select(a => S(a["currency"])).Append(S(l["base_currency"])).Distinct().Select(c => (JsonNode)c)]),
        };

        static JsonObject InvestOverview(JsonObject l) => new()
        {
            ["base_currency"] = S(l["base_currency"]),
            // The stand-in keeps no holdings, so no account holds investments yet.
            ["accounts"] = new JsonArray([.. Accounts(l).Where(a => S(a["kind"]) is "securities" or "fund" or "moneyFund").Select(a => new JsonObject
            {
                ["id"] = S(a["id"]), ["name"] = S(a["name"]),
                ["group"] = S(a["kind"]) != "securities" ? "funds" : S(a["currency"]) == S(l["base_currency"]) ? "stocks" : "overseas",
                ["holds_investments"] = false, ["margin"] = false, ["futures"] = false,
            })]),
            ["futures"] = new JsonArray(),
            ["margin_owing"] = new JsonArray(),
        };

        static string CategoryPath(JsonObject l, JsonNode c) =>
            c["parent"]?.GetValue<string>() is { } parent
                ? S(l["categories"]!.AsArray().First(p => S(p!["id"]) == parent)!["name"]) + " › " + S(c["name"])
                : S(c["name"]);

        static JsonObject Categories(JsonObject l, string? kind) => new()
        {
            ["categories"] = new JsonArray([.. l["categories"]!.AsArray().Where(c => kind is null || S(c!["kind"]) == kind).Select(c => new JsonObject
            {
                ["id"] = S(c!["id"]), ["name"] = S(c["name"]), ["kind"] = S(c["kind"]), ["path"] = CategoryPath(l, c),
                ["hidden"] = c["hidden"]?.GetValue<bool>() ?? false,
                ["used"] = Transactions(l).Count(t => S(t!["category"]) == S(c["id"])),
            })]),
        };

        static JsonObject Find(JsonObject l, JsonObject a)
        {
            string? from = a["from"]?.GetValue<string>(), to = a["to"]?.GetValue<string>(), kind = a["kind"]?.GetValue<string>(),
                search = a["search"]?.GetValue<string>(), tag = a["tag"]?.GetValue<string>();
            int limit = a["limit"] is null ? 100 : (int)D(a["limit"]), offset = (int)D(a["offset"]);
            // Newest first; entries of one day latest recorded first.
            var rows = Transactions(l).Select((t, i) => (row: Row(l, t!), i))
                .Where(x => (from is null || string.CompareOrdinal(S(x.row["date"]), from) >= 0)
                    && (to is null || string.CompareOrdinal(S(x.row["date"]), to) <= 0)
                    && (kind is null || S(x.row["kind"]) == kind)
                    && (tag is null || x.row["tags"]!.AsArray().Any(g => S(g) == tag))
                    && (string.IsNullOrEmpty(search) || new[] { "note", "payee", "category", "account", "to_account" }.Select(k => x.row[k] is null ? "" : S(x.row[k]))
                        .Concat(x.row["tags"]!.AsArray().Select(S)).Append(D(x.row["amount"]).ToString(CultureInfo.InvariantCulture))
                        .Any(s => s.Contains(search, StringComparison.OrdinalIgnoreCase))))
                .OrderByDescending(x => S(x.row["date"]), StringComparer.Ordinal).ThenByDescending(x => x.i)
                .Select(x => x.row).ToList();
            return new JsonObject
            {
                ["items"] = new JsonArray([.. rows.Skip(offset).Take(limit)]),
                ["income"] = rows.Where(r => S(r["kind"]) == "income").Sum(r => InBase(l, S(r["currency"]), D(r["amount"]))),
                ["expense"] = rows.Where(r => S(r["kind"]) == "expense").Sum(r => InBase(l, S(r["currency"]), D(r["amount"]))),
                ["total"] = rows.Count,
            };
        }

        static JsonObject Row(JsonObject l, JsonNode t)
        {
            var account = Account(l, S(t["account"]));
            var row = new JsonObject
            {
                ["id"] = S(t["id"]), ["kind"] = S(t["kind"]), ["amount"] = D(t["amount"]), ["date"] = S(t["date"]),
                ["account"] = S(account["name"]), ["account_id"] = S(account["id"]), ["currency"] = S(account["currency"]),
                ["note"] = S(t["note"]), ["tags"] = t["tags"]!.DeepClone(), ["payee"] = S(t["payee"]),
            };
            if (t["to_account"] is { } to)
            {
                row["to_account"] = S(Account(l, S(to))["name"]);
                row["to_account_id"] = S(to);
            }
            if (t["category"] is { } category)
                row["category"] = CategoryPath(l, l["categories"]!.AsArray().First(c => S(c!["id"]) == S(category))!);
            if (D(t["amortize_months"]) > 0) row["amortize_months"] = D(t["amortize_months"]);
            return row;
        }

        // ---- writing ----

        static string NewId(JsonObject l, string prefix)
        {
            var n = (int)D(l["next_id"]);
            l["next_id"] = n + 1;
            return prefix + n.ToString(CultureInfo.InvariantCulture);
        }

        static JsonObject Entry(JsonObject l, JsonObject a)
        {
            var kind = Str(a, "kind");
            if (kind is not ("expense" or "income" or "transfer")) throw new Refusal("不认识的流水类型：" + kind);
            var account = S(Account(l, Str(a, "account"))["id"]);
            var amount = D(a["amount"]);
            if (amount <= 0) throw new Refusal("金额要大于 0。");
            var date = Str(a, "date");
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                throw new Refusal("日期不对：" + date);
            var t = new JsonObject
            {
                ["id"] = NewId(l, "t"), ["kind"] = kind, ["account"] = account, ["amount"] = amount, ["date"] = date,
                ["note"] = a["note"]?.GetValue<string>() ?? "", ["payee"] = a["payee"]?.GetValue<string>() ?? "",
                ["tags"] = new JsonArray([.. (a["tags"] as JsonArray ?? []).Select(g => (JsonNode)S(g))]),
            };
            if (kind == "transfer")
            {
                var to = S(Account(l, Str(a, "to_account"))["id"]);
                if (to == account) throw new Refusal("转出和转入不能是同一个账户。");
                t["to_account"] = to;
                return t;
            }
            var path = Str(a, "category").Replace(" › ", "/");
            t["category"] = S(l["categories"]!.AsArray()
                .FirstOrDefault(c => S(c!["kind"]) == kind && CategoryPath(l, c).Replace(" › ", "/") == path)?["id"]
                ?? throw new Refusal($"没有「{path}」这个{(kind == "income" ? "收入" : "支出")}项目。"));
            var months = D(a["amortize_months"]);
            if (months > 0) t["amortize_months"] = months;
            return t;
        }

        static JsonNode SaveAccount(JsonObject l, JsonObject a)
        {
            JsonObject account;
            if (a["id"]?.GetValue<string>() is { } id) account = Account(l, id);
            else
            {
                account = new JsonObject
                {
                    ["id"] = NewId(l, "a"), ["name"] = "", ["kind"] = "cash", ["currency"] = S(l["base_currency"]),
                    ["hidden"] = false, ["archived"] = false,
                };
                l["accounts"]!.AsArray().Add(account);
            }
            // Fields left out keep their value; an empty icon removes the picture.
            foreach (var key in new[] { "name", "kind", "currency", "hidden", "archived", "credit", "icon" })
                if (a.ContainsKey(key)) account[key] = a[key]?.DeepClone();
            var name = S(account["name"]).Trim();
            if (name.Length == 0) throw new Refusal("请填写账户名称。");
            if (Accounts(l).Any(x => x != account && S(x["name"]) == name)) throw new Refusal($"已经有叫「{name}」的账户了。");
            account["name"] = name;
            if (!KindTitles.ContainsKey(S(account["kind"]))) throw new Refusal("不认识的账户类型：" + S(account["kind"]));
            if (S(account["currency"]).Trim().Length == 0) throw new Refusal("请选择币种。");
            account["hidden"] = account["hidden"]?.GetValue<bool>() ?? false;
            account["archived"] = account["archived"]?.GetValue<bool>() ?? false;
            // Only a credit card keeps bill settings.
            if (account["credit"] is null || S(account["kind"]) != "creditCard") account.Remove("credit");
            else if (account["credit"] is not JsonObject) throw new Refusal("信用卡设置不对。");
            if (S(account["icon"]).Length == 0) account.Remove("icon");
            return new JsonObject { ["id"] = S(account["id"]) };
        }

        // The account goes with its transactions, transfers to or from it included.
        static JsonNode? DeleteAccount(JsonObject l, string id)
        {
            l["accounts"]!.AsArray().Remove(Account(l, id));
            foreach (var t in Transactions(l).Where(t => S(t!["account"]) == id || S(t["to_account"]) == id).ToList())
                Transactions(l).Remove(t);
            return null;
        }

        // ---- licence: the basic tier, nothing granted ----

        static JsonObject Licence() => new()
        {
            ["tier"] = "basic", ["tier_title"] = "基础版", ["code"] = null,
            ["allows"] = new JsonObject(),
            ["features"] = new JsonArray([.. Features.Select(f => (JsonNode)new JsonObject
            {
                ["code"] = f.code, ["title"] = f.title, ["minimum"] = "pro", ["minimum_title"] = "专业版", ["allowance"] = "",
            })]),
            ["quotes_left_today"] = false, ["recheck_due"] = false, ["ledger_limit"] = 2,
            ["expires"] = "", ["in_force"] = false,
            ["state_text"] = "这是账本引擎的替身：只有基础版，不核验也不发放激活码。",
            ["tiers"] = new JsonArray(
                new JsonObject { ["code"] = "basic", ["title"] = "基础版", ["ledger_limit"] = 2 },
                new JsonObject { ["code"] = "pro", ["title"] = "专业版" }),
        };

        // ---- MCP: one JSON-RPC message over the same tools ----

        JsonObject Mcp(string body, bool allowWrites)
        {
            var used = new JsonArray();
            var wrote = false;
            JsonObject? message;
            try { message = JsonNode.Parse(body) as JsonObject; }
            catch (JsonException) { message = null; }
            var id = message?["id"]?.DeepClone();
            var method = message?["method"]?.GetValue<string>();
            JsonObject? reply = null;
            if (message is null)
                reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = -32600, ["message"] = "Invalid request" } };
            else if (method is not null && id is not null)
            {
                var p = message["params"] as JsonObject ?? [];
                JsonNode? result = null;
                switch (method)
                {
                    case "initialize":
                        result = new JsonObject
                        {
                            ["protocolVersion"] = p["protocolVersion"]?.GetValue<string>() ?? "2025-06-18",
                            ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                            ["serverInfo"] = new JsonObject { ["name"] = "zalvavio-engine (stand-in)", ["version"] = "0" },
                        };
                        break;
                    case "ping": result = new JsonObject(); break;
                    case "tools/list": result = new JsonObject { ["tools"] = ToolList() }; break;
                    case "tools/call":
                        var name = p["name"]?.GetValue<string>() ?? "";
                        string text;
                        var failed = false;
                        try
                        {
                            var readOnly = Tools.FirstOrDefault(t => t.name == name).readOnly;
                            if (!readOnly && !allowWrites && Tools.Any(t => t.name == name))
                                throw new Refusal("筹记里没有允许 AI 修改账本，这一步没有写账。");
                            text = Call(name, p["arguments"] as JsonObject ?? [])?.ToJsonString(Plain) ?? "{}";
                            wrote |= !readOnly;
                        }
                        catch (Exception e) { failed = true; text = e.Message; }
                        used.Add(new JsonObject { ["name"] = name, ["failed"] = failed });
                        result = new JsonObject
                        {
                            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                            ["isError"] = failed,
                        };
                        break;
                }
                reply = result is not null
                    ? new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result }
                    : new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = -32601, ["message"] = "Method not found: " + method } };
            }
            // A notification or a client's response gets no body (the app answers 202).
            var answer = new JsonObject { ["tools"] = used, ["wrote"] = wrote };
            if (reply is not null) answer["body"] = reply.ToJsonString(Plain);
            return answer;
        }
    }
}
