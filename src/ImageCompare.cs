using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RustColor {
 internal sealed class ImageCompare:Control{
  readonly Palette p;Bitmap source,adjusted;int[] values;
  float split=.5f;bool dragging;
  internal ImageCompare(Palette palette){p=palette;DoubleBuffered=true;TabStop=true;Cursor=Cursors.SizeWE;AccessibleName="Сравнение изображения до и после";AccessibleRole=AccessibleRole.Slider;
   SetStyle(ControlStyles.UserPaint|ControlStyles.Selectable|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}
  internal void LoadImage(string path){Bitmap loaded=null;
   using(FileStream input=File.OpenRead(path)){
    if(input.Length>41943040L)throw new IOException("Изображение больше 40 МБ.");
    using(Image image=Image.FromStream(input,true,true)){
     // Dimension and pixel-count caps are checked before any bitmap is allocated. The long cast
     // keeps Width*Height from overflowing int.
     if(image.Width<1||image.Height<1||image.Width>12000||image.Height>12000||(long)image.Width*image.Height>48000000L)throw new IOException("Слишком большое изображение.");
     // The image is shrunk to fit 800x500 and is never enlarged. For example, 1920x1080 gives
     // min(1, 0.4167, 0.463) = 0.4167, which makes an 800x450 bitmap.
     double scale=Math.Min(1d,Math.Min(800d/image.Width,500d/image.Height));
     loaded=new Bitmap(Math.Max(1,(int)Math.Round(image.Width*scale)),Math.Max(1,(int)Math.Round(image.Height*scale)),PixelFormat.Format32bppArgb);
     // Clearing to black first means transparent areas of the file show as black.
     try{using(Graphics g=Graphics.FromImage(loaded)){g.Clear(Color.Black);g.InterpolationMode=InterpolationMode.HighQualityBicubic;g.DrawImage(image,new Rectangle(0,0,loaded.Width,loaded.Height));}}
     catch{loaded.Dispose();throw;}}}
   // The previous image is released only after the new one is fully built, so a failed load keeps
   // the old picture.
   Bitmap old=source;source=loaded;if(old!=null)old.Dispose();
   Rebuild();
  }
  /// <summary>
  /// The array is cloned so later changes by the caller don't alter the stored values. Equal values
  /// skip the costly rebuild.
  /// </summary>
  internal void SetValues(int[] next){if(values!=null&&ArrayEquals(values,next))return;values=(int[])next.Clone();Rebuild();}
  static bool ArrayEquals(int[] a,int[] b){if(a.Length!=b.Length)return false;for(int i=0;i<a.Length;i++)if(a[i]!=b[i])return false;return true;}
  static byte Byte(double n){return (byte)Math.Round(Display.Clamp(n)*255d);}
  /// <summary>
  /// This builds one 256-entry table per channel index 0..2 from values e[0]..e[6], so Transfer
  /// runs 768 times instead of once per pixel.
  /// </summary>
  internal static byte[][] Lookup(int[] e){byte[][] t=new byte[3][];for(int c=0;c<3;c++){t[c]=new byte[256];for(int i=0;i<256;i++)t[c][i]=Byte(Display.Transfer(i/255d,c,e[0],e[1],e[2],e[3],e[4],e[5],e[6]));}return t;}
  void Rebuild(){
   if(adjusted!=null){adjusted.Dispose();adjusted=null;}
   if(source==null||values==null){Invalidate();return;}
   adjusted=source.Clone(new Rectangle(0,0,source.Width,source.Height),PixelFormat.Format32bppArgb);
   byte[][] tone=Lookup(values);double sat=values[7]/100d;
   BitmapData d=adjusted.LockBits(new Rectangle(0,0,adjusted.Width,adjusted.Height),ImageLockMode.ReadWrite,PixelFormat.Format32bppArgb);
   // Each row is copied out and back by Width*4 bytes, with Stride used only to find the row
   // start, so any stride padding is never written.
   try{int row=adjusted.Width*4;byte[] pixels=new byte[row];
    for(int y=0;y<adjusted.Height;y++){IntPtr where=IntPtr.Add(d.Scan0,y*d.Stride);Marshal.Copy(where,pixels,0,row);
     // Format32bppArgb is stored as B,G,R,A in memory, so pixels[i] holds blue and pixels[i+2]
     // red. A sat of 1 (value 100) keeps the toned colour and 0 gives grey. Alpha is left
     // untouched.
     for(int i=0;i<row;i+=4){double bb=tone[2][pixels[i]]/255d,gg=tone[1][pixels[i+1]]/255d,rr=tone[0][pixels[i+2]]/255d;double lum=.2126d*rr+.7152d*gg+.0722d*bb;pixels[i]=Byte(lum+(bb-lum)*sat);pixels[i+1]=Byte(lum+(gg-lum)*sat);pixels[i+2]=Byte(lum+(rr-lum)*sat);}
     Marshal.Copy(pixels,0,where,row);}
   }finally{adjusted.UnlockBits(d);}Invalidate();
  }
  /// <summary>
  /// The split stays within 2%..98% of the width so the handle chip stays visible. Max(1,Width)
  /// avoids dividing by zero.
  /// </summary>
  void Position(int x){split=Math.Max(.02f,Math.Min(.98f,(float)x/Math.Max(1,Width)));AccessibleDescription=((int)(split*100))+"% исходного изображения";Invalidate();}
  protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(e.Button==MouseButtons.Left){Focus();dragging=true;Capture=true;Position(e.X);}}
  protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(dragging)Position(e.X);}
  protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);dragging=false;Capture=false;}
  /// <summary>
  /// If capture is lost without a mouse-up, for example through focus theft, the drag ends here.
  /// </summary>
  protected override void OnMouseCaptureChanged(EventArgs e){base.OnMouseCaptureChanged(e);if(!Capture)dragging=false;}
  protected override bool IsInputKey(Keys k){if(k==Keys.Left||k==Keys.Right||k==Keys.Home||k==Keys.End)return true;return base.IsInputKey(k);}
  /// <summary>
  /// Arrow keys move the split by 4% of the width, and Home and End jump to the clamped ends.
  /// </summary>
  protected override void OnKeyDown(KeyEventArgs e){base.OnKeyDown(e);switch(e.KeyCode){case Keys.Left:Position((int)((split-.04f)*Width));break;case Keys.Right:Position((int)((split+.04f)*Width));break;case Keys.Home:Position(0);break;case Keys.End:Position(Width);break;default:return;}e.Handled=true;}
  protected override void OnGotFocus(EventArgs e){base.OnGotFocus(e);Invalidate();}
  protected override void OnLostFocus(EventArgs e){base.OnLostFocus(e);Invalidate();}
  /// <summary>
  /// This is a "cover" fit that fills dest and crops the overflow evenly. For example, an 800x450
  /// bitmap in a 400x200 dest gives z=0.5, and the source rect is 800x400, so 25 rows are cut at
  /// the top and bottom.
  /// </summary>
  void DrawCover(Graphics g,Bitmap b,Rectangle dest){float z=Math.Max(dest.Width/(float)b.Width,dest.Height/(float)b.Height);float w=dest.Width/z,h=dest.Height/z;g.DrawImage(b,dest,new RectangleF((b.Width-w)/2,(b.Height-h)/2,w,h),GraphicsUnit.Pixel);}
  protected override void OnPaint(PaintEventArgs e){
   Graphics g=e.Graphics;g.Clear(Parent==null?p.Card:Parent.BackColor);if(Width<4||Height<4)return;
   g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.HighQualityBicubic;
   Rectangle full=new Rectangle(0,0,Width,Height);using(GraphicsPath path=PaintKit.Round(new RectangleF(0,0,Width-1,Height-1),12)){g.SetClip(path);
   if(source==null){using(SolidBrush b=new SolidBrush(p.Raised))g.FillRectangle(b,full);using(Font f=PaintKit.Font(13,false))TextRenderer.DrawText(g,"Загрузите скриншот Rust",f,full,p.Text,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);g.ResetClip();return;}
   // The adjusted image fills the whole control, then the original is drawn only left of the
   // split, so the left side is "ДО".
   DrawCover(g,adjusted??source,full);int x=(int)(split*Width);GraphicsState state=g.Save();g.SetClip(new Rectangle(0,0,x,Height),CombineMode.Intersect);DrawCover(g,source,full);g.Restore(state);
   using(Pen line=new Pen(Color.White,2)){g.DrawLine(line,x,0,x,Height);}
   using(SolidBrush chip=new SolidBrush(Color.FromArgb(210,14,14,14))){g.FillEllipse(chip,x-15,Height/2-15,30,30);g.FillRectangle(chip,8,8,39,23);g.FillRectangle(chip,Width-70,8,62,23);}
   using(Pen arr=new Pen(Color.White,1.8f)){g.DrawEllipse(arr,x-15,Height/2-15,30,30);int mid=Height/2;g.DrawLines(arr,new Point[]{new Point(x-4,mid-4),new Point(x-8,mid),new Point(x-4,mid+4)});g.DrawLines(arr,new Point[]{new Point(x+4,mid-4),new Point(x+8,mid),new Point(x+4,mid+4)});}
   using(Font f=PaintKit.Font(11,true)){TextRenderer.DrawText(g,"ДО",f,new Rectangle(8,8,39,23),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);TextRenderer.DrawText(g,"ПОСЛЕ",f,new Rectangle(Width-70,8,62,23),Color.White,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);}
   g.ResetClip();using(Pen bd=new Pen(Focused?p.Accent:p.Track,1))g.DrawPath(bd,path);}
  }
  protected override void Dispose(bool disposing){if(disposing){if(source!=null)source.Dispose();if(adjusted!=null)adjusted.Dispose();source=adjusted=null;}base.Dispose(disposing);}
 }
}
