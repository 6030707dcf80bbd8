using System.Windows.Forms;

namespace DTALauncherUpdater
{
    /// <summary>
    /// The small window shown while the updater waits for the launcher and swaps the update in.
    /// </summary>
    class UIForm : Form
    {
        public UIForm()
        {
            Text = "Launcher Updater";
            ClientSize = new System.Drawing.Size(300, 60);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(new Label
            {
                Text = "Updating the launcher, please wait..",
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            });
        }
    }
}
