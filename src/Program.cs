/*
 * Creates a settings folder under the user's application data, puts back a Windows arrow cursor
 * left replaced by an earlier run, then opens the main window. CursorSettings holds the edited
 * cursor: either one of four drawn shapes or a loaded picture rendered into a square bitmap, or a
 * path to a copied CUR/ANI file, and it turns that into cursor handles for preview or for
 * replacing the system arrow. A marker file records that the arrow was replaced, so Recover can
 * reset the scheme later. CursorStudio edits those settings; Sync pushes them into controls under
 * a flag so control events do not write back, and Preview hands a fresh handle to CursorPad, which
 * owns and destroys the previous one.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace RustColor
{
internal static class Program
{
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RustColor");
    internal static readonly string Profile = Path.Combine(Folder, "profile.txt");
    internal static readonly string Backup = Path.Combine(Folder, "gamma-backup.bin");
    // The folder is made before any class reads Profile, because the others keep their files
    // beside it.
    static Program(){Directory.CreateDirectory(Folder);}
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // A cursor left applied by a run that died is put back before the window opens.
        try{CursorSettings.Recover();}catch(Exception ex){MessageBox.Show(ex.Message,"RustColor");}
        Application.Run(new MainForm());
    }
}

internal sealed class CursorSettings : IDisposable
{
    /// <summary>
    /// Shape index matching the first five combo items: 0 cross, 1 dot, 2 diamond, 3 arrow, 4
    /// picture in Image.
    /// </summary>
    internal int Style;
    internal int Size = 32;
    internal int Thickness = 2;
    internal Color Color = Color.White;
    internal Bitmap Image;
    /// <summary>
    /// Hotspot as a percentage of Size-1 on each axis, converted to pixels in Data and back in
    /// UseData.
    /// </summary>
    internal int HotX = 50, HotY = 50;
    /// <summary>
    /// When set, Handle loads this file and the drawn shape, Size and hotspot are ignored.
    /// </summary>
    internal string NativePath;
    internal bool Active;
    static readonly string Folder = Path.GetDirectoryName(Program.Profile);
    static readonly string Marker = Path.Combine(Folder, "cursor-active.flag");
    static readonly string SaveFile = Path.Combine(Folder, "cursor-v5.json");
    [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Unicode)] static extern IntPtr LoadImage(IntPtr inst, string name, uint type, int w, int h, uint flags);
    [DllImport("user32.dll", SetLastError=true)] static extern bool SetSystemCursor(IntPtr cursor,uint id);
    [DllImport("user32.dll", SetLastError=true)] static extern bool SystemParametersInfo(uint action,uint param,IntPtr data,uint flags);
    [DllImport("user32.dll")] internal static extern bool DestroyCursor(IntPtr cursor);
    [DllImport("user32.dll")] internal static extern IntPtr SetCursor(IntPtr cursor);
    /// <summary>
    /// Both loads share one try, so a missing or bad cursor-v5.json skips the editor state too and
    /// leaves the field defaults. After UseData forces Style to 4, the editor state may set it back
    /// to a drawn shape, clamped to 0..4; thickness is clamped to 1..6.
    /// </summary>
    internal CursorSettings()
    {
        try
        {
            var json = new JavaScriptSerializer();
            UseData(json.Deserialize<CursorData>(File.ReadAllText(SaveFile)));
            var ui=json.Deserialize<CursorEditorState>(File.ReadAllText(Path.Combine(Folder, "cursor-editor.json")));
            if(ui!=null){Style=Math.Max(0,Math.Min(4,ui.style));Thickness=Math.Max(1,Math.Min(6,ui.thickness));Color=Color.FromArgb(ui.color);}
        }
        catch {}
        try
        {
            string native=File.ReadAllText(Path.Combine(Folder,"cursor-native.txt")).Trim();
            // Only "cur" or "ani" is accepted, and only if the copied file still exists; an empty
            // text, as Save writes for drawn cursors, leaves NativePath null.
            if(native=="cur" || native=="ani"){string p=Path.Combine(Folder,"cursor-native."+native);if(File.Exists(p))NativePath=p;}
        }
        catch {}
    }
    internal CursorData Data()
    {
        using(Bitmap bmp=new Bitmap(Size,Size,PixelFormat.Format32bppArgb))
        {
            using(Graphics g=Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent); g.SmoothingMode=SmoothingMode.AntiAlias;
                // Centre and radius of the shapes; for Size 32, c is 15.5 and r is about 11.52.
                float c=(Size-1)/2f,r=Size*0.36f;
                // The black outline pen is two pixels wider and is drawn first, so a border shows
                // around the coloured stroke.
                using(Pen outline=new Pen(Color.Black,Thickness+2),pen=new Pen(Color,Thickness))
                {
                    outline.StartCap=outline.EndCap=pen.StartCap=pen.EndCap=LineCap.Round;
                    // With Style 4 but no Image, none of the branches match and the cross is
                    // drawn.
                    if(Style==4 && Image!=null)
                    {
                        // The scale fits the longer side; a 64×32 image at Size 32 gets scale 0.5
                        // and is drawn 32×16 at y 8, centred vertically.
                        g.InterpolationMode=InterpolationMode.HighQualityBicubic; float scale=Math.Min((float)Size/Image.Width,(float)Size/Image.Height), dw=Image.Width*scale, dh=Image.Height*scale;
                        if(Image.Width==Size && Image.Height==Size) g.DrawImageUnscaled(Image,0,0); else g.DrawImage(Image,(Size-dw)/2,(Size-dh)/2,dw,dh);
                    }
                    else if(Style==1)
                    {
                        // A black disk one pixel larger in radius sits under the coloured disk as
                        // its outline.
                        using(Brush b=new SolidBrush(Color.Black)) g.FillEllipse(b,c-Thickness-1,c-Thickness-1,2*Thickness+2,2*Thickness+2);
                        using(Brush b=new SolidBrush(Color)) g.FillEllipse(b,c-Thickness,c-Thickness,2*Thickness,2*Thickness);
                    }
                    else if(Style==2)
                    {
                        PointF[] p={new PointF(c,c-r),new PointF(c+r,c),new PointF(c,c+r),new PointF(c-r,c)}; g.DrawPolygon(outline,p); g.DrawPolygon(pen,p);
                    }
                    else if(Style==3)
                    {
                        PointF[] arrow={new PointF(c-r,c-r),new PointF(c-r,c+r),new PointF(c-1,c+3),new PointF(c+4,c+r),new PointF(c+8,c+r-3),new PointF(c+3,c),new PointF(c+r,c)};
                        using(Brush b=new SolidBrush(Color)) g.FillPolygon(b,arrow);
                        using(Pen p=new Pen(Color.Black,1f)) g.DrawPolygon(p,arrow);
                    }
                    else foreach(Pen current in new Pen[]{outline,pen}){g.DrawLine(current,c-r,c,c+r,c);g.DrawLine(current,c,c-r,c,c+r);}
                }
            }
            // Percent becomes pixel over Size-1; Size 32 and HotX 50 give Math.Round(15.5), which
            // is 16.
            return CursorData.FromBitmap(bmp,(int)Math.Round((Size-1)*HotX/100.0),(int)Math.Round((Size-1)*HotY/100.0));
        }
    }
    /// <summary>
    /// The new bitmap is built before the old one is disposed, so a failing MakeBitmap leaves Image
    /// unchanged.
    /// </summary>
    internal void UseData(CursorData d)
    {
        var newImage=d.MakeBitmap(); if(Image!=null)Image.Dispose(); Image=newImage;
        // Inverse of the conversion in Data: size 32 with x 16 gives Math.Round(1600/31.0), which
        // is 52.
        NativePath=null; Style=4; Size=d.size; HotX=(int)Math.Round(d.x*100.0/(d.size-1)); HotY=(int)Math.Round(d.y*100.0/(d.size-1));
    }
    internal void Import(string path)
    {
        var ext=Path.GetExtension(path).ToLowerInvariant();
        // 2097152 bytes is 2 MiB; the check runs before the extension is tested.
        if(new FileInfo(path).Length>2097152L)throw new Exception("Файл не больше 2 МБ.");
        if(ext==".png")
        {
            using(FileStream fs=File.OpenRead(path))
            {
                byte[] h=new byte[24];
                // Checks the start of the PNG signature and the IHDR chunk name; width and height
                // follow it as big-endian 32-bit values.
                if(fs.Read(h,0,24)!=24 || h[0]!=137||h[1]!=80||h[2]!=78||h[3]!=71||h[12]!=73||h[13]!=72||h[14]!=68||h[15]!=82)
                    throw new Exception("Некорректный PNG.");
                uint w=(uint)h[16]<<24|(uint)h[17]<<16|(uint)h[18]<<8|h[19],ph=(uint)h[20]<<24|(uint)h[21]<<16|(uint)h[22]<<8|h[23];
                if(w<1||ph<1||w>512||ph>512)throw new Exception("PNG максимум 512 × 512.");
                // The header read moved the stream, and the image must be decoded from the start.
                fs.Position=0;
                using(System.Drawing.Image loaded=System.Drawing.Image.FromStream(fs,true,true))
                {
                    // A copy is kept because GDI+ needs the source stream alive for an image
                    // loaded from it, and this stream closes here.
                    var clone=new Bitmap(loaded);
                    if(Image!=null) Image.Dispose();
                    Image=clone;
                }
            }
            NativePath=null;
            Style=4;
            return;
        }
        if(ext!=".cur" && ext!=".ani")throw new Exception("Поддерживаются PNG, CUR и ANI.");
        // A test load that throws for a file Windows cannot read, before anything is copied; the
        // handle is destroyed at once.
        DestroyCursor(LoadOwned(path));
        string copy=Path.Combine(Folder,"cursor-native"+ext);
        // Copying a file onto itself fails, so re-importing the stored copy skips it.
        if(!string.Equals(Path.GetFullPath(path),copy,StringComparison.OrdinalIgnoreCase)) File.Copy(path,copy,true);
        NativePath=copy;
    }
    static IntPtr LoadOwned(string path)
    {
        // Type 2 is IMAGE_CURSOR and 0x10 is LR_LOADFROMFILE; zero width and height load the file
        // at its own size. The caller owns the returned handle.
        IntPtr c=LoadImage(IntPtr.Zero,path,2,0,0,0x00000010);
        if(c==IntPtr.Zero)throw new Exception("Windows не смог загрузить курсор ("+Marshal.GetLastWin32Error()+").");
        return c;
    }
    /// <summary>
    /// Each call returns a new handle the caller must destroy or hand over; a drawn cursor is first
    /// written as cursor-preview.cur so it can be loaded from a file.
    /// </summary>
    internal IntPtr Handle(){if(NativePath!=null)return LoadOwned(NativePath);string p=Path.Combine(Folder,"cursor-preview.cur");File.WriteAllBytes(p,Data().CurBytes());return LoadOwned(p);}
    internal void Apply()
    {
        IntPtr c=Handle();
        // The marker goes down before the system cursor changes, so a run that dies afterwards
        // still leaves it for Recover at the next start.
        try{File.WriteAllText(Marker,"active");}
        catch{DestroyCursor(c);throw;}
        // Only the arrow cursor (OCR_NORMAL) is replaced. On success SetSystemCursor takes over
        // the handle, so it is not destroyed here; on failure it is destroyed after the error code
        // is read, and the marker file is already written, so Restore can still reset the scheme.
        if(!SetSystemCursor(c,32512)){int error=Marshal.GetLastWin32Error();DestroyCursor(c);throw new Exception("Windows отклонил замену курсора. Код: "+error);}
        // Settings are persisted only after Windows accepted the cursor.
        Active=true; Save();
    }
    internal void Restore(){Recover();Active=false;}
    /// <summary>
    /// 0x0057 is SPI_SETCURSORS, which reloads the system cursors from the current scheme. The
    /// marker is deleted only after that succeeds, so a failed reset is tried again later. Without
    /// a marker nothing is reset.
    /// </summary>
    internal static void Recover()
    {
        if(!File.Exists(Marker))return;
        if(!SystemParametersInfo(0x0057,0,IntPtr.Zero,0))throw new Exception("Не удалось восстановить схему курсоров Windows. Откройте настройки указателя мыши.");
        File.Delete(Marker);
    }
    internal void Save()
    {
        // Data is rendered even when NativePath is set, so a drawn version of the settings is
        // always stored alongside.
        File.WriteAllText(SaveFile,new JavaScriptSerializer().Serialize(Data()));
        File.WriteAllText(Path.Combine(Folder,"cursor-editor.json"),new JavaScriptSerializer().Serialize(new CursorEditorState{style=Style,thickness=Thickness,color=Color.ToArgb()}));
        File.WriteAllText(Path.Combine(Folder,"cursor-native.txt"),NativePath==null?"":Path.GetExtension(NativePath).Substring(1));
    }
    public void Dispose(){if(Image!=null){Image.Dispose();Image=null;}}
}

/// <summary>
/// Preview area that owns at most one cursor handle at a time and shows it while the mouse is over
/// it.
/// </summary>
internal sealed class CursorPad : Panel
{
    IntPtr handle;
    internal CursorPad(){DoubleBuffered=true;BackColor=Color.FromArgb(32,32,32);}
    internal void UpdatePointer(IntPtr next)
    {
        // The default cursor is made current first, so the handle about to be destroyed is not the
        // one in use.
        CursorSettings.SetCursor(Cursors.Default.Handle);
        if(handle!=IntPtr.Zero)CursorSettings.DestroyCursor(handle);
        handle=next;
        Invalidate();
        // WM_SETCURSOR comes only on the next mouse event, so a pointer already over the pad gets
        // the new cursor right away.
        if(IsHandleCreated && ClientRectangle.Contains(PointToClient(Cursor.Position)) && handle!=IntPtr.Zero)CursorSettings.SetCursor(handle);
    }
    protected override void WndProc(ref Message m)
    {
        const int WM_SETCURSOR=0x0020;
        if(m.Msg==WM_SETCURSOR && handle!=IntPtr.Zero)
        {
            CursorSettings.SetCursor(handle);
            // A result of 1 marks the message handled, so default processing does not replace the
            // cursor with the class cursor.
            m.Result=(IntPtr)1;
            return;
        }
        base.WndProc(ref m);
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using(Pen grid=new Pen(Color.FromArgb(48,48,48)))
        {
            for(int x=0;x<Width;x+=22)e.Graphics.DrawLine(grid,x,0,x,Height);
            for(int y=0;y<Height;y+=22)e.Graphics.DrawLine(grid,0,y,Width,y);
        }
        TextRenderer.DrawText(e.Graphics,"Двигай мышью здесь",Font,new Rectangle(0,0,Width,Height),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    }
    /// <summary>
    /// Passing zero destroys the owned handle without taking a new one.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing)UpdatePointer(IntPtr.Zero);base.Dispose(disposing);}
}

internal sealed class CursorStudio : Form
{
    readonly CursorSettings s;
    readonly CursorPad pad;
    readonly Label status;
    readonly ComboBox type;
    readonly NumericUpDown size, thick, hx, hy;
    readonly Button color;
    /// <summary>
    /// Set during Sync so the ValueChanged and SelectedIndexChanged handlers ignore values pushed
    /// from the settings.
    /// </summary>
    bool syncing;
    internal CursorStudio(Palette p,CursorSettings settings,CommunitySession community)
    {
        s=settings; DialogKit.Init(this,p,"RustColor / Cursor Studio",720,490);
        DialogKit.Label(this,p,"03 / CURSOR STUDIO",24,16,672,30,true); DialogKit.Label(this,p,"Обычная стрелка Windows → твой курсор. Без оверлея и прицела.",24,49,672,26,false);
        pad=new CursorPad{Bounds=new Rectangle(24,86,320,210),Font=new Font("Segoe UI",11f)}; Controls.Add(pad);
        status=DialogKit.Label(this,p,"",24,403,672,50,false);
        type=new ComboBox{Bounds=new Rectangle(370,88,326,30),DropDownStyle=ComboBoxStyle.DropDownList,BackColor=p.Raised,ForeColor=p.Text};
        type.Items.AddRange(new object[]{"Крестик","Точка","Ромб","Стрелка","Свой PNG / из сообщества","Файл CUR / ANI"}); Controls.Add(type);
        // Thickness bounds match the 1..6 clamp in the CursorSettings constructor; hotspot fields
        // are percentages.
        size=Number(p,"Размер, px",126,16,64); thick=Number(p,"Толщина",165,1,6); hx=Number(p,"Точка нажатия X, %",204,0,100); hy=Number(p,"Точка нажатия Y, %",243,0,100);
        color=DialogKit.Button(this,p,"Цвет фигуры",370,278,326,34,delegate { using(ColorDialog d=new ColorDialog{Color=s.Color}) if(d.ShowDialog(this)==DialogResult.OK){s.Color=d.Color;Preview();} },false);
        DialogKit.Button(this,p,"Загрузить PNG / CUR / ANI",24,310,320,38,delegate
        {
            try{using(OpenFileDialog d=new OpenFileDialog{Filter="Курсоры (*.png;*.cur;*.ani)|*.png;*.cur;*.ani"})if(d.ShowDialog(this)==DialogResult.OK){s.Import(d.FileName);Sync();Preview();}}
            catch(Exception ex){status.Text=ex.Message;}
        },false);
        DialogKit.Button(this,p,"Библиотека курсоров",24,356,320,38,delegate{using(CursorCommunity cc=new CursorCommunity(p,community,s)) cc.ShowDialog(this);Sync();Preview();},false);
        DialogKit.Button(this,p,"Применить к Windows",370,324,326,42,delegate{
            try{s.Apply();status.Text="Курсор Windows изменён. Игры с собственным курсором могут его не использовать.";}catch(Exception ex){status.Text=ex.Message;}
        },true);
        DialogKit.Button(this,p,"Вернуть стандартный",370,374,326,30,delegate{
            try{s.Restore();status.Text="Схема курсоров Windows восстановлена.";}catch(Exception ex){status.Text=ex.Message;}
        },false);
        DialogKit.Button(this,p,"Готово",554,454,142,30,delegate{Close();},false);
        type.SelectedIndexChanged+=delegate
        {
            if(syncing)return;
            int i=type.SelectedIndex;
            // Index 5 needs an imported file and index 4 needs an image, so choosing either
            // without one just puts the combo back to the real state.
            if(i==5 || (i==4 && s.Image==null)){Sync();return;}
            s.NativePath=null;
            s.Style=i;
            Sync();Preview();
        };
        foreach(NumericUpDown n in new NumericUpDown[]{size,thick,hx,hy}) n.ValueChanged+=delegate
        {
            if(syncing)return;
            // Every field is re-read from all four controls, whichever one changed.
            s.Size=(int)size.Value;s.Thickness=(int)thick.Value;s.HotX=(int)hx.Value;s.HotY=(int)hy.Value;Preview();
        };
        Sync();Preview();
        // Closing the dialog saves the settings even if they were never applied.
        FormClosing+=delegate{try{s.Save();}catch(Exception ex){MessageBox.Show(ex.Message);}};
    }
    NumericUpDown Number(Palette p,string label,int y,int min,int max){DialogKit.Label(this,p,label,370,y,230,30,false);var n=new NumericUpDown{Bounds=new Rectangle(600,y,96,28),Minimum=min,Maximum=max,BackColor=p.Raised,ForeColor=p.Text};Controls.Add(n);return n;}
    void Sync()
    {
        syncing=true; type.SelectedIndex=s.NativePath!=null?5:s.Style; size.Value=s.Size; thick.Value=s.Thickness; hx.Value=s.HotX; hy.Value=s.HotY;
        // Size and hotspot are off for CUR/ANI files, which keep their own; thickness and colour
        // are only for the four drawn shapes.
        bool native=s.NativePath!=null; size.Enabled=hx.Enabled=hy.Enabled=!native; thick.Enabled=color.Enabled=!native && s.Style<4; syncing=false;
    }
    void Preview()
    {
        try {pad.UpdatePointer(s.Handle()); status.Text=s.NativePath!=null?"CUR / ANI: исходные размер, цвет и точка нажатия. Для публикации используйте PNG.":"Предпросмотр следует за мышью. Изменения Windows — только после «Применить».";}
        catch(Exception ex){pad.UpdatePointer(IntPtr.Zero); status.Text=ex.Message;}
    }
}

internal sealed class CursorItem
{
    public int id {get;set;}
    public string title {get;set;}
    public string author {get;set;}
    public override string ToString(){return title+"   /   @"+author;}
}
internal sealed class CursorResponse
{
    public CursorItem[] cursors {get;set;}
    public CursorData cursor {get;set;}
    public string error {get;set;}
}
}
