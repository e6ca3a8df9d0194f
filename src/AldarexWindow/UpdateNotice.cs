/*
 * Builds a fixed-size notice dialog announcing an important update, with an optional detail
 * message. Its two buttons close it with different DialogResult values, Yes for relaunching now
 * and OK for dismissing, so whoever shows it can tell them apart.
 */
using System.Drawing;
using System.Windows.Forms;

internal class UpdateNotice : Form
{
    public UpdateNotice(string message)
    {
        Text = AldarexWindow.AppName;
        // Replaces the form icon only when a shared icon exists; otherwise the default form icon
        // stays.
        if (AldarexWindow.AppIcon != null) Icon = AldarexWindow.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(420, 170);
        BackColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 10F);

        Label info = new Label();
        // A null or empty message adds nothing, not even the colon, so the text never shows a
        // dangling separator.
        info.Text = "有重要更新" + (string.IsNullOrEmpty(message) ? "" : "：" + message) + "\n\n关掉程序再打开就会换上新版（要重新登录）。";
        info.Location = new Point(24, 20);
        info.Size = new Size(372, 86);

        Button relaunch = new Button();
        relaunch.Text = "现在重开";
        relaunch.DialogResult = DialogResult.Yes;
        relaunch.Location = new Point(196, 118);
        relaunch.Size = new Size(96, 32);

        Button later = new Button();
        later.Text = "知道了";
        later.DialogResult = DialogResult.OK;
        later.Location = new Point(300, 118);
        later.Size = new Size(96, 32);

        Controls.Add(info);
        Controls.Add(relaunch);
        Controls.Add(later);
        // Enter and Escape both go to the dismiss button, so closing from the keyboard yields OK,
        // and only clicking the relaunch button yields Yes.
        AcceptButton = later;
        CancelButton = later;
    }
}
