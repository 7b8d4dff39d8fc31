/*
 * Shows a dialog that lists shared cursors from a community server and lets the user load one into
 * the cursor settings, delete one, or publish the current cursor. Every action goes through Run,
 * which sends one JSON HTTP request on a thread-pool thread while the controls panel is disabled.
 * It then hands the parsed CursorResponse back on the UI thread. The list refreshes when the
 * dialog is first shown and after each delete or publish.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RustColor {
 /// <summary>
 /// busy is set in Run and cleared only in its UI-thread callback, so at most one request runs at a
 /// time; clicks made while busy are dropped without a message.
 /// </summary>
 internal sealed class CursorCommunity:Form{readonly CommunitySession session;readonly CursorSettings settings;readonly ListBox list=new ListBox();readonly TextBox search,title;readonly Label status;readonly Panel controls=new Panel();bool busy;
  internal CursorCommunity(Palette p,CommunitySession ss,CursorSettings s){session=ss;settings=s;DialogKit.Init(this,p,"RustColor / Cursor Library",660,455);
   DialogKit.Label(this,p,"05 / CURSOR LIBRARY",24,16,612,30,true);DialogKit.Label(this,p,session.User==""?"Гость • для публикации войдите в профиль через Сообщество":"Профиль / @"+session.User,24,51,612,25,false);
   controls.Bounds=new Rectangle(0,86,660,312);controls.BackColor=p.Bg;Controls.Add(controls);search=DialogKit.Field(controls,p,24,4,430,false);DialogKit.Button(controls,p,"Обновить / поиск",466,0,170,36,()=>RefreshList(),false);
   // Loading with no selection sends nothing; a reply without cursor data throws, and Run's
   // callback shows that message in status instead of closing.
   list.Bounds=new Rectangle(24,44,612,152);list.BackColor=p.Card;list.ForeColor=p.Text;list.IntegralHeight=false;controls.Controls.Add(list);DialogKit.Button(controls,p,"Загрузить в редактор",24,204,302,38,()=>{var c=list.SelectedItem as CursorItem;if(c!=null)Run("GET","/api/cursors/"+c.id,null,r=>{if(r.cursor==null)throw new Exception("Нет данных курсора.");settings.UseData(r.cursor);Close();});},true);DialogKit.Button(controls,p,"Удалить свой",334,204,302,38,()=>{var c=list.SelectedItem as CursorItem;if(c!=null&&MessageBox.Show("Удалить курсор?",Text,MessageBoxButtons.YesNo)==DialogResult.Yes)Run("DELETE","/api/cursors/"+c.id,null,r=>RefreshList());},false);
   // The token and NativePath checks throw before Run is called, so the catch shows the reason in
   // status and no request is sent.
   title=DialogKit.Field(controls,p,24,260,430,false);title.MaxLength=60;DialogKit.Button(controls,p,"Опубликовать",466,254,170,40,delegate{try{if(session.Token=="")throw new Exception("Войдите через Сообщество.");if(settings.NativePath!=null)throw new Exception("Публикуются только статические PNG и встроенные формы.");Run("POST","/api/cursors",new{title=title.Text.Trim(),data=settings.Data()},r=>RefreshList());}catch(Exception ex){status.Text=ex.Message;}},false);
   status=DialogKit.Label(this,p,"",24,408,612,40,false);Shown+=delegate{RefreshList();};
  }
  /// <summary>
  /// Escaping keeps spaces or "&amp;" in the search text inside the q value; a null cursors array
  /// yields an empty list and "Курсоров: 0".
  /// </summary>
  void RefreshList(){Run("GET","/api/cursors?q="+Uri.EscapeDataString(search.Text),null,r=>{list.Items.Clear();foreach(CursorItem c in r.cursors??new CursorItem[0])list.Items.Add(c);status.Text="Курсоров: "+list.Items.Count;});}
  void Run(string method,string path,object data,Action<CursorResponse> done){
   // The URL and token are copied here on the UI thread, so the worker never reads the session.
   if(busy)return;busy=true;controls.Enabled=false;status.Text="Запрос к серверу…";string endpoint=session.Url,token=session.Token;
   ThreadPool.QueueUserWorkItem(delegate{CursorResponse result=null;string error=null;try{
    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;JavaScriptSerializer json=new JavaScriptSerializer();HttpWebRequest q=(HttpWebRequest)WebRequest.Create(endpoint+path);q.Method=method;q.Timeout=6000;q.ReadWriteTimeout=6000;q.AllowAutoRedirect=false;q.Proxy=null;
    if(token!="")q.Headers["Authorization"]="Bearer "+token;
    if(data!=null){byte[] b=System.Text.Encoding.UTF8.GetBytes(json.Serialize(data));q.ContentType="application/json";q.ContentLength=b.Length;using(Stream s=q.GetRequestStream())s.Write(b,0,b.Length);}
    // For an HTTP error status, the body's error field becomes the message, falling back to the
    // exception text; errors without a response go to the outer catch.
    try{using(WebResponse x=q.GetResponse())using(StreamReader sr=new StreamReader(x.GetResponseStream()))result=json.Deserialize<CursorResponse>(sr.ReadToEnd());}catch(WebException ex){if(ex.Response==null)throw;using(var resp=ex.Response)using(StreamReader sr=new StreamReader(resp.GetResponseStream())){CursorResponse er=json.Deserialize<CursorResponse>(sr.ReadToEnd());error=er!=null&&er.error!=null?er.error:ex.Message;}}
   }catch(Exception ex){error=ex.Message;}
   // The result is marshalled back with BeginInvoke only while the form still has a handle;
   // exceptions thrown by done are shown in status.
   try{if(!IsDisposed&&IsHandleCreated)BeginInvoke((Action)delegate{busy=false;controls.Enabled=true;if(error!=null){status.Text=error;return;}if(result==null){status.Text="Пустой ответ сервера.";return;}try{done(result);}catch(Exception ex){status.Text=ex.Message;}});}catch(InvalidOperationException){}
  });}
 }
}
