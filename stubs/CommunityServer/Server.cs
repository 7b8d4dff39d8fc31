// Stand-in for the community server that the Community and Cursor Library dialogs talk to: not the
// real service, a small replacement that keeps users, tokens, configs and cursors in memory.
// Start: mono CommunityServer.exe [port]   (answers at 127.0.0.1 and localhost, port 8765 when none is given)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CommunityServer {
sealed class Failure : Exception { internal readonly int Status; internal Failure(int status, string message) : base(message) { Status = status; } }
sealed class User { internal string Salt, Hash; }
sealed class Item { internal int Id; internal string Title, Author, Description; internal object Values; internal Dictionary<string, object> Cursor; }

static class Server {
 static readonly Dictionary<string, User> users = new Dictionary<string, User>();
 static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
 static readonly List<Item> configs = new List<Item>(), cursors = new List<Item>();
 static int nextId;
 static readonly JavaScriptSerializer json = new JavaScriptSerializer();

 static void Main(string[] args) {
  int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
  var listener = new HttpListener(); listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Prefixes.Add("http://localhost:" + port + "/"); listener.Start();
  Console.WriteLine("Community server stand-in on http://127.0.0.1:" + port + " and http://localhost:" + port);
  while (true) {
   HttpListenerContext c = listener.GetContext(); int status = 200; object answer;
   try { answer = Handle(c.Request); } catch (Failure f) { status = f.Status; answer = new { error = f.Message }; } catch (Exception e) { status = 400; answer = new { error = "Некорректный запрос: " + e.Message }; }
   byte[] body = Encoding.UTF8.GetBytes(json.Serialize(answer));
   c.Response.StatusCode = status; c.Response.ContentType = "application/json; charset=utf-8"; c.Response.ContentLength64 = body.Length;
   c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
  }
 }

 static object Handle(HttpListenerRequest r) {
  string[] path = r.Url.AbsolutePath.Trim('/').Split('/');
  if (path.Length < 2 || path[0] != "api") throw new Failure(404, "Не найдено.");
  string q = r.QueryString["q"] ?? "";
  Dictionary<string, object> body = null;
  if (r.HasEntityBody) using (var s = new StreamReader(r.InputStream, Encoding.UTF8)) body = json.DeserializeObject(s.ReadToEnd()) as Dictionary<string, object>;
  string route = r.HttpMethod + " " + path[1] + (path.Length > 2 ? "/id" : "");
  switch (route) {
   case "POST register": {
    string name = Text(body, "username").Trim(), password = Text(body, "password");
    if (name == "" || password == "") throw new Failure(400, "Введите логин и пароль.");
    if (users.ContainsKey(name)) throw new Failure(409, "Такой логин уже занят.");
    string salt = Guid.NewGuid().ToString("N"); users[name] = new User { Salt = salt, Hash = Hash(salt, password) };
    return SignIn(name);
   }
   case "POST login": {
    string name = Text(body, "username").Trim(); User u;
    if (!users.TryGetValue(name, out u) || u.Hash != Hash(u.Salt, Text(body, "password"))) throw new Failure(401, "Неверный логин или пароль.");
    return SignIn(name);
   }
   case "POST logout": Author(r); tokens.Remove(Token(r)); return new { ok = true };
   case "GET configs": return new { configs = Find(configs, q, true).Select(i => new { id = i.Id, title = i.Title, author = i.Author, description = i.Description, values = i.Values }) };
   case "POST configs": {
    string author = Author(r), title = Text(body, "title").Trim();
    if (title == "") throw new Failure(400, "Введите название.");
    var values = body["values"] as object[];
    if (values == null || values.Length != 8 || !values.All(v => v is int)) throw new Failure(400, "Нужно восемь целых значений.");
    configs.Add(new Item { Id = ++nextId, Title = title, Author = author, Description = Text(body, "description"), Values = values });
    return new { id = nextId };
   }
   case "DELETE configs/id": return Delete(configs, path[2], Author(r));
   case "GET cursors": return new { cursors = Find(cursors, q, false).Select(i => new { id = i.Id, title = i.Title, author = i.Author }) };
   case "GET cursors/id": return new { cursor = Lookup(cursors, path[2]).Cursor };
   case "POST cursors": {
    string author = Author(r), title = Text(body, "title").Trim();
    if (title == "") throw new Failure(400, "Введите название.");
    var data = body.ContainsKey("data") ? body["data"] as Dictionary<string, object> : null;
    if (data == null || !(data.ContainsKey("size") && data["size"] is int && data.ContainsKey("x") && data.ContainsKey("y") && data.ContainsKey("pixels") && data["pixels"] is string)) throw new Failure(400, "Нет данных курсора.");
    cursors.Add(new Item { Id = ++nextId, Title = title, Author = author, Cursor = data });
    return new { id = nextId };
   }
   case "DELETE cursors/id": return Delete(cursors, path[2], Author(r));
  }
  throw new Failure(404, "Не найдено.");
 }

 static string Text(Dictionary<string, object> body, string key) { object v; return body != null && body.TryGetValue(key, out v) && v is string ? (string)v : ""; }
 static string Hash(string salt, string password) { using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + password))); }
 static object SignIn(string name) {
  byte[] b = new byte[24]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
  string token = BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); tokens[token] = name;
  return new { token = token, user = name };
 }
 static string Token(HttpListenerRequest r) { string h = r.Headers["Authorization"] ?? ""; return h.StartsWith("Bearer ") ? h.Substring(7) : ""; }
 static string Author(HttpListenerRequest r) { string name; if (!tokens.TryGetValue(Token(r), out name)) throw new Failure(401, "Войдите в профиль."); return name; }
 static bool Has(string s, string q) { return s != null && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0; }
 static IEnumerable<Item> Find(List<Item> items, string q, bool description) { return items.Where(i => q == "" || Has(i.Title, q) || Has(i.Author, q) || (description && Has(i.Description, q))).OrderByDescending(i => i.Id); }
 static Item Lookup(List<Item> items, string id) { int n; Item it = int.TryParse(id, out n) ? items.FirstOrDefault(i => i.Id == n) : null; if (it == null) throw new Failure(404, "Не найдено."); return it; }
 static object Delete(List<Item> items, string id, string user) {
  Item it = Lookup(items, id);
  if (it.Author != user) throw new Failure(403, "Удалять можно только свои публикации.");
  items.Remove(it); return new { ok = true };
 }
}
}
