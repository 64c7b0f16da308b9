using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PdfToJpg
{
    /// <summary>
    /// 오류 신고 창. 내용을 고쳐 쓸 수 있고, 복사한 뒤 문의 게시판을 연다(파일은 거기서 첨부).
    /// </summary>
    class ReportForm : Form
    {
        readonly TextBox text;

        public ReportForm(Settings settings, IEnumerable<string> problems)
        {
            Ui.AutoScale(this);
            Text = "오류 신고 - " + AppInfo.Name;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            ClientSize = new Size(520, 420);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;

            string[] pages = { "전체", "1페이지만", "홀수 페이지만", "짝수 페이지만", "범위 " + settings.Range };
            string[] save = { "원본과 같은 위치", "원본 아래 PDF 이름 폴더 (" + (settings.SubFirst ? "첫 번째 폴더에" : "각각") + ")", "지정 폴더 " + settings.FixedDir };
            var failed = problems.ToList();
            text = new TextBox
            {
                Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = Ui.Font,
                Text = string.Join("\r\n", new[]
                {
                    "어떤 문제가 있었는지 적어 주세요:", "", "",
                    "----",
                    "프로그램: " + AppInfo.Name + " " + AppInfo.VersionText,
                    "OS: " + (Shot.Os ?? Environment.OSVersion.ToString()),
                    "페이지: " + pages[(int)settings.Pages],
                    "해상도: " + settings.Dpi + " DPI",
                    "JPG 화질: " + settings.Quality + " %",
                    "저장 위치: " + save[(int)settings.SaveTo],
                    "실패한 파일: " + (failed.Count == 0 ? "없음" : ""),
                }.Concat(failed.Select(delegate(string p) { return "  " + p; }))),
            };
            var copy = Ui.AccentButton("복사하고 게시판 열기");
            copy.Size = new Size(200, 34);
            copy.Click += delegate
            {
                Clipboard.SetText(text.Text);
                Ui.OpenUrl(AppInfo.QnaUrl);
            };
            var close = new Button { Text = "닫기", Size = new Size(80, 34), DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };
            CancelButton = close;
            var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, 8, 0, 0) };
            row.Controls.Add(close);
            row.Controls.Add(copy);
            var hint = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = AppInfo.Dim, Text = "복사한 내용을 게시판에 붙여 넣고, 문제가 된 PDF를 첨부해 주세요.", Padding = new Padding(0, 0, 0, 6) };
            Padding = new Padding(12);
            Controls.Add(text);
            Controls.Add(row);
            Controls.Add(hint);
        }
    }
}
