using System.Drawing;
using System.Windows.Forms;

namespace PdfToJpg
{
    /// <summary>
    /// 메뉴를 켜고 끈 뒤 안내. 탐색기를 지금 다시 시작할지 묻는다(예 = Yes, 아니요 = No).
    /// </summary>
    class MenuNoticeForm : Form
    {
        public MenuNoticeForm(string head)
        {
            Ui.AutoScale(this);
            Text = AppInfo.Name;
            Font = Ui.Font;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            flow.Controls.Add(new Label { Text = head, AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 12) });
            flow.Controls.Add(new Label { Text = "메뉴가 바로 보이려면 탐색기를 다시 시작해야 할 수 있습니다.\n지금 탐색기를 다시 시작할까요? (열려 있던 폴더 창은 닫혔다가 다시 열립니다)", AutoSize = true, ForeColor = AppInfo.Dim, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 12) });
            var yes = new Button { Text = "예", Size = new Size(80, 28), DialogResult = DialogResult.Yes };
            var no = new Button { Text = "아니요", Size = new Size(80, 28), DialogResult = DialogResult.No };
            var row = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
            row.Controls.Add(yes);
            row.Controls.Add(no);
            flow.Controls.Add(row);
            Controls.Add(flow);
            AcceptButton = yes;
            CancelButton = no;
        }
    }
}
