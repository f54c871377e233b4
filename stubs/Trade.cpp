// Stand-in for the vendor's Trade.dll, the Windows library that reaches the broker and can't be
// had here. It is written from the calls of 001_TradeCS and 002_TradeCS alone: one simulated
// account (券商 模拟炒股) per process, in memory, behind one mutex. A buy priced at or above its
// security's quote fills at once at the quote; any other rests, its amount frozen, until it is
// cancelled. Quotes are read once from the file named by TRADE_QUOTES, else quotes.txt beside
// this library: "SH600022 1.30 山东钢铁", one security a line.
// Ask serves 002's "模块?键=值&…" requests with JSON objects; DllAsk serves 001's "动作,字段 …"
// requests with JSON arrays.
#include <chrono>
#include <cmath>
#include <codecvt>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <dlfcn.h>
#include <fstream>
#include <locale>
#include <map>
#include <mutex>
#include <sstream>
#include <string>
#include <vector>

namespace
{
const long long kStartCash = 10000000; // in fen: 100000.00
const std::string kHolderSH = "A100000001";
const std::string kHolderSZ = "0100000001";

// Prices and amounts are kept in fen.
struct Order { int id; std::string time, label, name, state; long long qty, filled, price; };
struct Trade { int id; std::string time, label, name; long long qty, price; };
struct Position { std::string name; long long qty = 0, cost = 0; };
struct Quote { long long price; std::string name; };

std::mutex mu;
long long cash = kStartCash, frozen = 0;
std::vector<Order> orders;
std::vector<Trade> trades;
std::map<std::string, Position> positions;
std::map<std::string, Quote> quotes;
bool quotesRead = false;
std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t> utf;

// A positive number in whole units of 1/scale (fen for 100, shares for 1), or 0 when the text is
// not one.
long long positive(const std::string& text, int scale)
{
    char* end;
    double value = strtod(text.c_str(), &end) * scale;
    bool whole = scale != 1 || value == std::floor(value);
    return text.empty() || *end || !(value >= 1) || !whole ? 0 : std::llround(value);
}

std::string money(long long fen)
{
    char text[32];
    snprintf(text, sizeof text, "%lld.%02lld", fen / 100, fen % 100);
    return text;
}

std::string now()
{
    time_t t = time(nullptr);
    char text[16];
    strftime(text, sizeof text, "%H:%M:%S", localtime(&t));
    return text;
}

std::string market(const std::string& label) { return label.compare(0, 2, "SH") ? "深圳Ａ股" : "上海Ａ股"; }

std::string holder(const std::string& label) { return label.compare(0, 2, "SH") ? kHolderSZ : kHolderSH; }

std::string quoted(const std::string& text)
{
    std::string out = "\"";
    for (char c : text)
        out += c == '"' || c == '\\' ? std::string("\\") + c : std::string(1, c);
    return out + "\"";
}

// Joins JSON values with commas between the given brackets.
std::string join(const std::vector<std::string>& items, const char* open, const char* close)
{
    std::string out = open;
    for (size_t i = 0; i < items.size(); ++i)
        out += (i ? "," : "") + items[i];
    return out + close;
}

// A JSON object from keys and values that are JSON already.
std::string object(const std::vector<std::pair<std::string, std::string>>& fields)
{
    std::vector<std::string> items;
    for (auto& field : fields)
        items.push_back(quoted(field.first) + ":" + field.second);
    return join(items, "{", "}");
}

// One row of strings for Ask's 数据.
std::string row(const std::vector<std::string>& cells)
{
    std::vector<std::string> items;
    for (auto& cell : cells)
        items.push_back(quoted(cell));
    return join(items, "[", "]");
}

void readQuotes()
{
    if (quotesRead)
        return;
    quotesRead = true;
    std::string path;
    if (const char* named = getenv("TRADE_QUOTES"))
        path = named;
    else
    {
        Dl_info info;
        dladdr(reinterpret_cast<void*>(&readQuotes), &info);
        path = info.dli_fname;
        path = path.substr(0, path.rfind('/') + 1) + "quotes.txt";
    }
    std::ifstream in(path);
    std::string label, price, name;
    while (in >> label >> price >> name)
        quotes[label] = {positive(price, 100), name};
}

// Places a buy of a security (SH or SZ and six digits); returns its contract number, or 0 with
// err set.
int buy(const std::string& label, const std::string& qtyText, const std::string& priceText,
    const std::string& name, std::string& err)
{
    long long qty = positive(qtyText, 1), price = positive(priceText, 100);
    if (label.size() != 8 || (label.compare(0, 2, "SH") && label.compare(0, 2, "SZ"))
        || label.find_first_not_of("0123456789", 2) != std::string::npos)
        err = "证券代码无效";
    else if (!qty || !price)
        err = "数量或价格无效";
    else if (price * qty > cash)
        err = "可用资金不足";
    if (!err.empty())
        return 0;
    auto quote = quotes.find(label);
    bool fills = quote != quotes.end() && price >= quote->second.price;
    Order order{(int)orders.size() + 1, now(), label, quote != quotes.end() ? quote->second.name : name,
        fills ? "已成" : "已报", qty, fills ? qty : 0, price};
    if (fills)
    {
        long long at = quote->second.price;
        cash -= at * qty;
        trades.push_back({order.id, order.time, label, order.name, qty, at});
        Position& position = positions[label];
        position.name = order.name;
        position.cost = (position.cost * position.qty + at * qty) / (position.qty + qty);
        position.qty += qty;
    }
    else
    {
        cash -= price * qty;
        frozen += price * qty;
    }
    orders.push_back(order);
    return order.id;
}

// Cancels a resting order; a filled, cancelled or unknown one can't be.
bool cancel(const std::string& contract, const std::string& label)
{
    for (Order& order : orders)
        if (std::to_string(order.id) == contract && order.label == label && order.state == "已报")
        {
            order.state = "已撤";
            frozen -= order.price * order.qty;
            cash += order.price * order.qty;
            return true;
        }
    return false;
}

std::string error(const std::string& reason) { return "\"错误\":" + quoted(reason); }

// A list reply: 数量, and 数据 with its rows, if any.
std::string list(const std::vector<std::string>& rows)
{
    return "\"数量\":" + std::to_string(rows.size()) + ",\"数据\":" + join(rows, "[", "]");
}

// The fields of Ask's reply to one request, without the braces.
std::string ask(const std::string& request)
{
    size_t mark = request.find('?');
    std::string module = request.substr(0, mark), pair;
    std::map<std::string, std::string> field;
    std::istringstream rest(mark == std::string::npos ? "" : request.substr(mark + 1));
    while (std::getline(rest, pair, '&'))
    {
        size_t equals = pair.find('=');
        field[pair.substr(0, equals)] = equals == std::string::npos ? "" : pair.substr(equals + 1);
    }
    std::string what = field["请求"], err;
    std::vector<std::string> rows;
    if (module == "认证")
        return error("认证服务不可用");
    if (module != "下单")
        return error("不支持的模块");
    if (what == "登录")
        return field["账号"].empty() || field["密码"].empty() ? error("账号或密码为空")
            : list({row({kHolderSH, kHolderSZ, field["券商"], field["模块"], field["信用"], field["通道"],
                money(cash), field["账号"]})});
    if (what == "查询资金")
        return list({row({money(cash), money(frozen), money(cash)})});
    if (what == "查询委托")
    {
        for (auto& o : orders)
            rows.push_back(row({o.time, o.label.substr(2), o.name, o.state, "买入", std::to_string(o.qty),
                std::to_string(o.filled), money(o.filled ? quotes[o.label].price : 0), money(o.price),
                money(o.price * o.qty), holder(o.label), std::to_string(o.id),
                market(o.label)}));
        return list(rows);
    }
    if (what == "查询成交")
    {
        for (auto& t : trades)
            rows.push_back(row({t.time, t.label.substr(2), t.name, money(t.price), std::to_string(t.qty),
                std::to_string(t.id)}));
        return list(rows);
    }
    if (what == "查询持仓")
    {
        for (auto& [label, p] : positions)
        {
            long long at = quotes[label].price;
            rows.push_back(row({holder(label), label.substr(2), p.name, money(p.cost),
                money(at), money(at * p.qty), money((at - p.cost) * p.qty), market(label), std::to_string(p.qty)}));
        }
        return list(rows);
    }
    if (what == "买入")
    {
        int id = buy(field["代码"], field["数量"], field["价格"], "", err);
        return id ? "\"合同号\":" + quoted(std::to_string(id)) : error(err);
    }
    if (what == "撤单")
        return cancel(field["合同号"], field["代码"]) ? "\"提示信息\":\"撤单成功\"" : error("撤单失败：没有可撤的委托");
    if (what == "退出接口")
        return "\"提示信息\":\"已退出\"";
    return error("不支持的请求");
}

// The JSON array of DllAsk's reply to one request, or "" with err set.
std::string dllAsk(std::string request, std::string& err)
{
    for (char& c : request)
        c = c == ',' ? ' ' : c;
    std::istringstream in(request);
    std::string action, token, what;
    std::vector<std::pair<std::string, std::string>> fields;
    in >> action;
    while (in >> token)
    {
        size_t equals = token.find('=');
        if (equals == std::string::npos)
            what = what.empty() ? token : what;
        else
            fields.push_back({token.substr(0, equals), token.substr(equals + 1)});
    }
    auto field = [&](const std::string& key)
    {
        for (auto& f : fields)
            if (f.first == key)
                return f.second;
        return std::string();
    };
    std::vector<std::string> items;
    if (action == "查询" && what == "资金")
        return "[" + object({{"可用余额", money(cash)}, {"冻结金额", money(frozen)}, {"可取金额", money(cash)}}) + "]";
    if (action == "查询" && what == "当日委托")
    {
        for (auto& o : orders)
            items.push_back(object({{"合同号", quoted(std::to_string(o.id))}, {"时间", quoted(o.time)},
                {"代码", quoted(o.label.substr(2))}, {"名称", quoted(o.name)}, {"状态", quoted(o.state)},
                {"价格", money(o.price)}, {"数量", std::to_string(o.qty)}, {"成交数量", std::to_string(o.filled)},
                {"市场", quoted(market(o.label))}}));
        return join(items, "[", "]");
    }
    if (action == "查询" && what == "当日成交")
    {
        for (auto& t : trades)
            items.push_back(object({{"合同号", quoted(std::to_string(t.id))}, {"时间", quoted(t.time)},
                {"代码", quoted(t.label.substr(2))}, {"名称", quoted(t.name)}, {"成交价格", money(t.price)},
                {"成交数量", std::to_string(t.qty)}}));
        return join(items, "[", "]");
    }
    if (action == "查询" && what == "股东代码")
        return "[{\"股东代码\":[" + quoted(kHolderSH) + "," + quoted(kHolderSZ) + "]}]";
    if (action == "查询" && what == "仓位")
    {
        std::string code = field("股东代码");
        if (code != kHolderSH && code != kHolderSZ)
        {
            err = "股东代码无效";
            return "";
        }
        for (auto& [label, p] : positions)
            if (holder(label) == code)
                items.push_back(object({{"股东代码", quoted(code)}, {"代码", quoted(label.substr(2))},
                    {"名称", quoted(p.name)}, {"数量", std::to_string(p.qty)}, {"成本价", money(p.cost)},
                    {"现价", money(quotes[label].price)}}));
        return "[{\"仓位\":" + join(items, "[", "]") + "}]";
    }
    if (action == "买入")
    {
        std::string place = field("市场");
        int id = buy((place == "上海" ? "SH" : place == "深圳" ? "SZ" : "") + field("代码"), field("份数"),
            field("价格"), field("股票"), err);
        return id ? "[{\"合同号\":" + quoted(std::to_string(id)) + "}]" : "";
    }
    if (action == "撤单" && !fields.empty())
        return std::string("[{\"失败数量\":") + (cancel(fields[0].second, fields[0].first) ? "0" : "1") + "}]";
    err = "不支持的请求";
    return "";
}

char16_t* copy(const std::u16string& text)
{
    size_t bytes = (text.size() + 1) * sizeof(char16_t);
    return static_cast<char16_t*>(memcpy(malloc(bytes), text.c_str(), bytes));
}
}

// Answers one request with a JSON object that always carries 耗时, the time taken in ms. The
// reply stays valid until this thread's next call.
extern "C" const char16_t* Ask(const char16_t* request)
{
    static thread_local std::u16string reply;
    auto start = std::chrono::steady_clock::now();
    std::lock_guard<std::mutex> lock(mu);
    readQuotes();
    std::string fields = ask(utf.to_bytes(request));
    char took[32];
    snprintf(took, sizeof took, "%.3f",
        std::chrono::duration<double, std::milli>(std::chrono::steady_clock::now() - start).count());
    reply = utf.from_bytes("{" + fields + ",\"耗时\":" + took + "}");
    return reply.c_str();
}

// Answers one request through err and json, both allocated with malloc for the caller to free:
// err is empty on success, else the reason with json empty. The channel is not used.
extern "C" void DllAsk(int, const char16_t* request, char16_t** err, char16_t** json)
{
    std::lock_guard<std::mutex> lock(mu);
    readQuotes();
    std::string reason, reply = dllAsk(utf.to_bytes(request), reason);
    *err = copy(utf.from_bytes(reason));
    *json = copy(utf.from_bytes(reply));
}
