/*
 * Holds a square cursor image as base64 BGRA pixels plus a hotspot, converts it to and from a
 * Bitmap, and serializes it into Windows .cur bytes; both outgoing conversions run Validate first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RustColor {
internal sealed class CursorData {
 public int size {get;set;} public int x {get;set;} public int y {get;set;} public string pixels {get;set;}
 internal byte[] Validate(){
  // The 22000-character cap fits the largest allowed image: 64×64×4 = 16384 bytes encode to 21848
  // base64 characters.
  if(size<16||size>64||x<0||y<0||x>=size||y>=size||pixels==null||pixels.Length>22000)throw new Exception("Некорректный курсор.");
  byte[] b=Convert.FromBase64String(pixels);if(b.Length!=size*size*4)throw new Exception("Некорректные пиксели.");
  // Alpha is every fourth byte, and at least one alpha byte must be non-zero.
  bool visible=false;for(int i=3;i<b.Length;i+=4)if(b[i]!=0)visible=true;
  if(!visible)throw new Exception("Курсор полностью прозрачный.");return b;
 }
 internal Bitmap MakeBitmap(){byte[] b=Validate();Bitmap bmp=new Bitmap(size,size,System.Drawing.Imaging.PixelFormat.Format32bppArgb);for(int y=0;y<size;y++)for(int x=0;x<size;x++){int i=(y*size+x)*4;bmp.SetPixel(x,y,Color.FromArgb(b[i+3],b[i+2],b[i+1],b[i]));}return bmp;}
 internal static CursorData FromBitmap(Bitmap bmp,int x,int y){int size=bmp.Width;byte[] b=new byte[size*size*4];for(int py=0;py<size;py++)for(int px=0;px<size;px++){Color c=bmp.GetPixel(px,py);int i=(py*size+px)*4;b[i]=c.B;b[i+1]=c.G;b[i+2]=c.R;b[i+3]=c.A;}return new CursorData{size=size,x=x,y=y,pixels=Convert.ToBase64String(b)};}
 internal byte[] CurBytes(){
  // Mask rows are padded to whole 32-bit words. For example, size 48 gives 8 bytes per row, and
  // size 32 gives an image of 40+4096+128 = 4264 bytes.
  byte[] bgra=Validate();int maskRow=((size+31)/32)*4;int imgSize=40+size*size*4+maskRow*size;
  using(MemoryStream ms=new MemoryStream())using(BinaryWriter w=new BinaryWriter(ms)){
   // File header and single directory entry; the hotspot takes the place of planes and bit count,
   // and the image data starts at byte 22.
   w.Write((ushort)0);w.Write((ushort)2);w.Write((ushort)1);w.Write((byte)size);w.Write((byte)size);w.Write((byte)0);w.Write((byte)0);w.Write((ushort)x);w.Write((ushort)y);w.Write(imgSize);w.Write(22);
   // Height is doubled because the color rows are followed by the AND mask.
   w.Write(40);w.Write(size);w.Write(size*2);w.Write((ushort)1);w.Write((ushort)32);w.Write(0);w.Write(size*size*4);w.Write(0);w.Write(0);w.Write(0);w.Write(0);
   // Rows are written bottom-up.
   for(int y=size-1;y>=0;y--)w.Write(bgra,y*size*4,size*4);
   // Fully transparent pixels set their mask bit, most significant bit first.
   for(int y=size-1;y>=0;y--){byte[] row=new byte[maskRow];for(int x=0;x<size;x++)if(bgra[(y*size+x)*4+3]==0)row[x/8]|=(byte)(0x80>>(x%8));w.Write(row);}
   return ms.ToArray();
  }
 }
}
internal sealed class CursorEditorState {public int style {get;set;}public int thickness {get;set;}public int color {get;set;}}
}
