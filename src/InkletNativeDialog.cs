using System;
using System.Drawing;
using System.Windows.Forms;

namespace Inklet {
    /// <summary>
    /// A plain modal dialog in the window's colours for failures that the page cannot show. The
    /// second and third buttons are optional (null hides them). Returns OK, No or Cancel for the
    /// first, second and third button; closing the dialog otherwise gives Cancel.
    /// </summary>
    public static class InkletNativeDialog {
        public static DialogResult Show(IWin32Window owner,string title,string heading,string message,string detail,string button,string secondButton,string thirdButton){
            using(Form dialog=new Form()){
                dialog.Text=title;
                dialog.FormBorderStyle=FormBorderStyle.FixedDialog;
                dialog.MinimizeBox=false;dialog.MaximizeBox=false;dialog.ShowInTaskbar=false;
                dialog.StartPosition=owner==null?FormStartPosition.CenterScreen:FormStartPosition.CenterParent;
                dialog.BackColor=Color.FromArgb(243,247,242);
                dialog.ClientSize=new Size(480,250);
                TableLayoutPanel layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(18),ColumnCount=1,RowCount=4};
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(new Label{Text=heading,AutoSize=true,ForeColor=Color.FromArgb(92,110,96)});
                layout.Controls.Add(new Label{Text=message,AutoSize=true,MaximumSize=new Size(440,0),Margin=new Padding(0,6,0,8)});
                // The detail may hold a path, so it stays selectable.
                layout.Controls.Add(new TextBox{Text=detail??"",ReadOnly=true,Multiline=true,BorderStyle=BorderStyle.None,BackColor=dialog.BackColor,Dock=DockStyle.Fill});
                FlowLayoutPanel buttons=new FlowLayoutPanel{FlowDirection=FlowDirection.RightToLeft,AutoSize=true,Dock=DockStyle.Fill};
                string[] texts={button,secondButton,thirdButton};
                DialogResult[] results={DialogResult.OK,DialogResult.No,DialogResult.Cancel};
                for(int i=0;i<texts.Length;i++){
                    if(texts[i]==null)continue;
                    Button item=new Button{Text=texts[i],DialogResult=results[i],AutoSize=true};
                    buttons.Controls.Add(item);
                    if(i==0)dialog.AcceptButton=item;
                }
                layout.Controls.Add(buttons);
                dialog.Controls.Add(layout);
                dialog.ActiveControl=(Control)dialog.AcceptButton;
                return dialog.ShowDialog(owner);
            }
        }
    }
}
