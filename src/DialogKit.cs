/*
 * Shared builders give every dialog the same fixed, centred, palette-colored look; each one adds
 * the created control to its parent and returns it for later use.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RustColor {
internal static class DialogKit {
 internal static void Init(Form f, Palette p, string title, int w, int h){f.Text=title;f.BackColor=p.Bg;f.ForeColor=p.Text;f.Font=new Font("Segoe UI",10F);f.ClientSize=new Size(w,h);f.StartPosition=FormStartPosition.CenterParent;f.FormBorderStyle=FormBorderStyle.FixedDialog;f.MaximizeBox=false;f.MinimizeBox=false;f.AutoScroll=true;}
 /// <summary>
 /// Bold labels act as headings in the main text color, and regular ones use the muted color; the
 /// background copies the parent's so labels blend in.
 /// </summary>
 internal static Label Label(Control f, Palette p, string text, int x, int y, int w, int h, bool bold){var a=new Label{Text=text,Bounds=new Rectangle(x,y,w,h),ForeColor=bold?p.Text:p.Muted,Font=new Font("Segoe UI",bold?12F:10F,bold?FontStyle.Bold:FontStyle.Regular),BackColor=f.BackColor};f.Controls.Add(a);return a;}
 /// <summary>
 /// The main flag is passed on to SoftButton, and the action runs on every click.
 /// </summary>
 internal static SoftButton Button(Control f, Palette p, string t, int x, int y, int w, int h, Action action, bool main=false){var b=new SoftButton(p,main){Text=t,Bounds=new Rectangle(x,y,w,h),BackColor=f.BackColor};b.Click+=delegate{action();};f.Controls.Add(b);return b;}
 /// <summary>
 /// Height is fixed at 28 pixels, and password fields mask their input.
 /// </summary>
 internal static TextBox Field(Control f, Palette p, int x, int y, int w, bool password=false){var b=new TextBox{Bounds=new Rectangle(x,y,w,28),BackColor=p.Raised,ForeColor=p.Text,BorderStyle=BorderStyle.FixedSingle,UseSystemPasswordChar=password};f.Controls.Add(b);return b;}
}
}
