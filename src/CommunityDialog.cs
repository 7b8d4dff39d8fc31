/*
 * Lets the user connect to a configurable community server where color configs are listed,
 * published, deleted and downloaded, and where accounts are registered and signed in.
 * CommunitySession holds the server address, which is saved to a text file next to the profile,
 * along with the bearer token and user name after sign-in. Each button in the dialog funnels into
 * Run, which performs one JSON HTTP request on a pool thread and hands the parsed ApiResult back
 * to the UI thread. The eight-value config is checked by Validate before it is loaded, imported or
 * exported.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RustColor {
internal sealed class CommunitySession {
 internal const string DefaultUrl = "http://127.0.0.1:8765";
 /// <summary>
 /// Stored beside the profile file; the constructor reads it and Save overwrites it.
 /// </summary>
 static readonly string file=Path.Combine(Path.GetDirectoryName(Program.Profile),"community-url.txt");
 /// <summary>
 /// Token and User stay empty until a login or registration succeeds; an empty Token means guest,
 /// and Run then sends no Authorization header.
 /// </summary>
 internal string Url=DefaultUrl, Token="", User="";
 /// <summary>
 /// Any read or parse failure, or an address that Valid rejects, is swallowed and leaves DefaultUrl
 /// in place; the trailing slash is trimmed so request paths starting with / join without doubling
 /// it.
 /// </summary>
 internal CommunitySession(){try{Uri u=new Uri(File.ReadAllText(file).Trim());if(Valid(u))Url=u.AbsoluteUri.TrimEnd('/');}catch{}}
 /// <summary>
 /// Accepts only addresses with no user info, query or fragment, served over HTTPS, or over plain
 /// HTTP when the host is loopback.
 /// </summary>
 internal static bool Valid(Uri u){return u.UserInfo=="" && u.Query=="" && u.Fragment=="" && (u.Scheme=="https" || (u.Scheme=="http" && u.IsLoopback));}
 /// <summary>
 /// Write failures are ignored, so the address is simply not remembered for the next start.
 /// </summary>
 internal void Save(){try{File.WriteAllText(file,Url);}catch{}}
}
internal sealed class ConfigItem {
 /// <summary>
 /// Lower-case names are kept because JavaScriptSerializer binds JSON fields to properties by name.
 /// </summary>
 public int id {get;set;} public string title {get;set;} public string author {get;set;} public string description {get;set;} public int[] values {get;set;}
 public override string ToString(){return title+"   /   @"+author;}
}
/// <summary>
/// One reply shape serves every endpoint: a given call fills only some fields, and error carries
/// the server's message for failed requests.
/// </summary>
internal sealed class ApiResult {public string token {get;set;} public string user {get;set;} public ConfigItem[] configs {get;set;} public string error {get;set;}}
internal sealed class CommunityDialog : Form {
 /// <summary>
 /// current starts as a private copy of the caller's values and is replaced by a successful Import;
 /// load receives the values when the user applies a listed config.
 /// </summary>
 CommunitySession session; int[] current; Action<int[]> load;
 /// <summary>
 /// busy guards Run so that only one request is in flight at a time.
 /// </summary>
 TextBox url,user,password,title,desc,search; Label status,profile; ListBox list; Panel actions; bool busy;
 internal CommunityDialog(Palette p, CommunitySession s, int[] v, Action<int[]> callback){
  // Cloning keeps later changes to the caller's array out of what Publish sends.
  session=s; current=(int[])v.Clone(); load=callback;
  DialogKit.Init(this,p,"RustColor / Community",780,650);
  DialogKit.Label(this,p,"04 / COMMUNITY",24,16,710,30,true);
  DialogKit.Label(this,p,"Публичная библиотека конфигов • единый сервер для всех пользователей",24,51,730,25,false);
  DialogKit.Label(this,p,"Адрес сервера (HTTPS или localhost)",24,82,720,22,false);
  url=DialogKit.Field(this,p,24,106,586,false);url.Text=s.Url;
  DialogKit.Button(this,p,"Подключить",622,102,134,36,delegate{Connect();});
  // All account and library controls sit on this panel so Run can disable them together while a
  // request is running.
  actions=new Panel{Bounds=new Rectangle(0,148,780,456),BackColor=p.Bg};Controls.Add(actions);
  profile=DialogKit.Label(actions,p,"Гость",24,0,730,26,true);
  DialogKit.Label(actions,p,"Логин",24,32,175,20,false);DialogKit.Label(actions,p,"Пароль",213,32,175,20,false);
  user=DialogKit.Field(actions,p,24,54,175,false);password=DialogKit.Field(actions,p,213,54,175,true);
  DialogKit.Button(actions,p,"Вход",402,50,100,36,delegate{Auth(false);});
  DialogKit.Button(actions,p,"Регистрация",510,50,136,36,delegate{Auth(true);});
  // Guests skip the request; the local token and user are cleared only after the server answers
  // without an error.
  DialogKit.Button(actions,p,"Выход",654,50,102,36,delegate{if(session.Token=="")return;Run("POST","/api/logout",new Dictionary<string,string>(),delegate(ApiResult r){session.Token="";session.User="";UpdateProfile();status.Text="Вы вышли из профиля.";});});
  DialogKit.Label(actions,p,"Публичные конфиги",24,100,350,26,true);
  search=DialogKit.Field(actions,p,24,130,260,false);
  DialogKit.Button(actions,p,"Поиск / обновить",294,126,180,36,delegate{RefreshList();});
  list=new ListBox{Bounds=new Rectangle(24,170,450,225),BackColor=p.Card,ForeColor=p.Text,BorderStyle=BorderStyle.FixedSingle,IntegralHeight=false};actions.Controls.Add(list);
  DialogKit.Label(actions,p,"Публикация текущего профиля",492,100,264,30,true);
  DialogKit.Label(actions,p,"Название",492,132,260,20,false);title=DialogKit.Field(actions,p,492,155,264,false);
  DialogKit.Label(actions,p,"Описание",492,190,260,20,false);desc=DialogKit.Field(actions,p,492,213,264,false);desc.Multiline=true;desc.Height=85;desc.MaxLength=300;title.MaxLength=60;
  DialogKit.Button(actions,p,"Опубликовать",492,310,264,44,delegate{Publish();},true);
  DialogKit.Button(actions,p,"Из файла",492,360,128,34,delegate{Import();});
  DialogKit.Button(actions,p,"Экспорт",628,360,128,34,delegate{Export();});
  DialogKit.Button(actions,p,"Удалить свой конфиг",492,406,264,38,delegate{Delete();});
  DialogKit.Button(actions,p,"Загрузить выбранный",24,406,225,38,delegate{
   ConfigItem it=list.SelectedItem as ConfigItem; if(it==null)return;
   // Values from the server are range-checked before the callback sees them; a bad config shows
   // its message in the status line and keeps the dialog open.
   try{Validate(it.values);load(it.values);Close();}catch(Exception e){status.Text=e.Message;}},true);
  DialogKit.Button(actions,p,"Подробнее",260,406,214,38,delegate{ConfigItem it=list.SelectedItem as ConfigItem;if(it!=null)MessageBox.Show(it.description+"\n\nАвтор: "+it.author+"\nGamma / Brightness / Contrast / Temp / R / G / B / Sat:\n"+String.Join(", ",it.values),it.title);});
  status=DialogKit.Label(this,p,"Локальная демонстрация до размещения общего сервера.",24,610,732,38,false);
  UpdateProfile();
 }
 void UpdateProfile(){profile.Text=session.User==""?"Гость  /  просмотр доступен без аккаунта":"Профиль  /  @"+session.User;}
 /// <summary>
 /// Checks each slot against the inclusive bounds in lo and hi, in the order Gamma, Brightness,
 /// Contrast, Temp, R, G, B, Sat used by the details box. For example, a Temp of -25 fails because
 /// slot 3 allows -20 to 20; a null array or a length other than 8 fails first.
 /// </summary>
 static void Validate(int[] a){int[] lo={75,85,85,-20,85,85,85,70},hi={150,115,115,20,110,110,110,150};if(a==null||a.Length!=8)throw new Exception("Некорректный конфиг.");for(int i=0;i<8;i++)if(a[i]<lo[i]||a[i]>hi[i])throw new Exception("Значение вне допустимого диапазона.");}
 void Connect(){
  try{Uri u=new Uri(url.Text.Trim());if(!CommunitySession.Valid(u))throw new Exception("Используйте HTTPS или HTTP на localhost.");
   string next=u.AbsoluteUri.TrimEnd('/');
   // A different server invalidates the old session, so the token and user are cleared and the new
   // address is saved; reconnecting to the same address keeps the login.
   if(next!=session.Url){session.Url=next;session.Save();session.Token="";session.User="";UpdateProfile();}
   RefreshList();}catch(Exception e){status.Text=e.Message;}}
 void Auth(bool register){
  // The password box is emptied before the request is sent, whatever its outcome.
  string l=user.Text.Trim(),p=password.Text;password.Clear();
  Run("POST",register?"/api/register":"/api/login",new {username=l,password=p},delegate(ApiResult r){session.Token=r.token;session.User=r.user;UpdateProfile();status.Text="Вход выполнен.";});}
 /// <summary>
 /// The search text is escaped into the query; a reply without configs is treated as an empty list.
 /// </summary>
 void RefreshList(){Run("GET","/api/configs?q="+Uri.EscapeDataString(search.Text),null,delegate(ApiResult r){list.Items.Clear();foreach(ConfigItem it in r.configs??new ConfigItem[0])list.Items.Add(it);status.Text="Конфигов: "+list.Items.Count;});}
 /// <summary>
 /// Publishes the current values: either those passed in or those from the last successful Import.
 /// </summary>
 void Publish(){if(session.Token==""){status.Text="Сначала войдите в профиль.";return;}Run("POST","/api/configs",new {title=title.Text.Trim(),description=desc.Text,values=current},delegate(ApiResult r){status.Text="Конфиг опубликован.";RefreshList();});}
 /// <summary>
 /// Files over 8192 bytes are refused. The content may be a JSON array or comma-separated integers;
 /// a parse failure or an out-of-range value ends up as the status message and leaves current
 /// unchanged.
 /// </summary>
 void Import(){try{using(OpenFileDialog d=new OpenFileDialog{Filter="RustColor (*.json;*.txt)|*.json;*.txt"})if(d.ShowDialog(this)==DialogResult.OK){if(new FileInfo(d.FileName).Length>8192)throw new Exception("Файл слишком большой.");string t=File.ReadAllText(d.FileName).Trim();int[] v=t.StartsWith("[")?new JavaScriptSerializer().Deserialize<int[]>(t):Array.ConvertAll(t.Split(','),int.Parse);Validate(v);current=v;status.Text="Конфиг из файла готов к публикации: "+String.Join(", ",v);}}catch(Exception e){status.Text=e.Message;}}
 /// <summary>
 /// Exports the selected list entry if there is one, otherwise the current values.
 /// </summary>
 void Export(){try{using(SaveFileDialog d=new SaveFileDialog{Filter="RustColor JSON (*.json)|*.json",FileName="rustcolor.json"})if(d.ShowDialog(this)==DialogResult.OK){ConfigItem it=list.SelectedItem as ConfigItem;int[] v=it==null?current:it.values;Validate(v);File.WriteAllText(d.FileName,new JavaScriptSerializer().Serialize(v));status.Text="Конфиг экспортирован.";}}catch(Exception e){status.Text=e.Message;}}
 void Delete(){
  // Needs both a selection and a login; otherwise the click does nothing.
  ConfigItem it=list.SelectedItem as ConfigItem; if(it==null || session.Token=="")return;
  if(MessageBox.Show("Удалить выбранный конфиг?", Text,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
  // Only the id is sent; a refusal comes back as an error in the status line, and success reloads
  // the list.
  Run("DELETE","/api/configs/"+it.id,null,delegate{RefreshList();});
 }
 void Run(string method,string path,object data,Action<ApiResult> done){
  // A click while another request is pending is dropped silently; the controls stay disabled until
  // the posted callback below re-enables them.
  if(busy)return;busy=true;actions.Enabled=false;url.Enabled=false;status.Text="Запрос к серверу…";
  // The address and token are read here on the UI thread, so the worker uses the values that were
  // current at click time.
  string endpoint=session.Url,token=session.Token;
  ThreadPool.QueueUserWorkItem(delegate{
   ApiResult result=null;string error=null;
   try{
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
    JavaScriptSerializer ser=new JavaScriptSerializer();
    // Six-second limits keep an unresponsive server from holding the dialog disabled for long;
    // redirects are not followed and no proxy is used.
    HttpWebRequest r=(HttpWebRequest)WebRequest.Create(endpoint+path);r.Method=method;r.Timeout=6000;r.ReadWriteTimeout=6000;r.AllowAutoRedirect=false;r.Proxy=null;
    if(token!="")r.Headers["Authorization"]="Bearer "+token;
    // Only requests with a body get JSON content; GET and DELETE callers pass null, while logout
    // sends an empty object.
    if(data!=null){byte[] b=Encoding.UTF8.GetBytes(ser.Serialize(data));r.ContentType="application/json";r.ContentLength=b.Length;using(Stream s=r.GetRequestStream())s.Write(b,0,b.Length);}
    // Error status codes raise WebException; when it carries a response, the server's error field
    // is preferred over the exception message.
    try{using(WebResponse wr=r.GetResponse())using(StreamReader sr=new StreamReader(wr.GetResponseStream()))result=ser.Deserialize<ApiResult>(sr.ReadToEnd());}
    catch(WebException ex){if(ex.Response==null)throw;using(WebResponse wr=ex.Response)using(StreamReader sr=new StreamReader(wr.GetResponseStream())){ApiResult er=ser.Deserialize<ApiResult>(sr.ReadToEnd());error=er!=null&&er.error!=null?er.error:ex.Message;}}
   }catch(Exception e){error=e.Message;}
   // Controls may only be touched on the UI thread, so results go back through BeginInvoke.
   // Nothing is posted if the form has closed, and InvalidOperationException covers a handle
   // destroyed between the check and the call.
   try{if(!IsDisposed && IsHandleCreated)BeginInvoke((Action)delegate{
    busy=false;actions.Enabled=true;url.Enabled=true;
    if(error!=null){status.Text=error;return;}if(result==null){status.Text="Пустой ответ сервера.";return;}
    // Exceptions thrown by a callback land in the status line instead of escaping into the message
    // loop.
    try{done(result);}catch(Exception e){status.Text=e.Message;}});}catch(InvalidOperationException){}
  });
 }
}
}
