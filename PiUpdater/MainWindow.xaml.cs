/*
 * Main window of the updater. On load it wires the shared UpdaterLogic callbacks, runs the local
 * check, then connects to the server. Each connect result repaints the title, colours, status and
 * news, then re-enables the buttons and may auto-update or auto-launch. That includes the
 * reconnect that ends every update or repair. Update and repair share RunUpdate, which locks the
 * buttons through the updating flag.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PiUpdater.Pages;

namespace PiUpdater
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly UpdaterLogic logic = UpdaterLogic.Instance;
        private bool updating = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The progress callbacks go through Dispatcher.Invoke, so labels and bars are set on
            // the UI thread whichever thread reports. They and the event handler are attached
            // before Init and ConnectServer run.
            logic.MainProgress = (msg, p) => Dispatcher.Invoke(() => { lblMain.Text = msg; progMain.Value = p; });
            logic.FileProgress = (msg, p) => Dispatcher.Invoke(() => { lblFile.Text = msg; progFile.Value = p; });
            logic.OnConnectResult += Logic_OnConnectResult;
            logic.Init();
            // A failed check is only shown, and the connect still runs. Update and Repair stay
            // disabled because EnableButtons requires CheckSuccess.
            if (!logic.CheckSuccess)
            {
                MessageBox.Show(logic.CheckMessage, Title);
            }
            await logic.ConnectServer();
        }

        #region connect
        private async void Logic_OnConnectResult(bool connected)
        {
            var config = logic.ServerConfig!;
            if (!string.IsNullOrEmpty(config.ClientTitle))
            {
                Title = config.ClientTitle;
            }
            if (logic.AccentColor != default(Color))
            {
                progMain.Foreground = new SolidColorBrush(logic.MainProgColor);
                progFile.Foreground = new SolidColorBrush(logic.SubProgColor);
                btnUpdate.Background = btnRepair.Background = btnLaunch.Background = new SolidColorBrush(logic.AccentColor);
            }

            if (!connected)
            {
                lblStatus.Text = "未连接到更新服务器";
            }
            else if (logic.VersionDistance > 0)
            {
                lblStatus.Text = $"有 {logic.VersionDistance} 个新版本" + (logic.MustUpdate ? "，需要强制更新" : "");
            }
            else
            {
                lblStatus.Text = "已是最新版";
            }
            lstNews.ItemsSource = logic.NewsList?.List;

            panelPages.Visibility = Visibility.Visible;
            // aboutHost is empty only until the first result arrives, so this flag tells the first
            // connect apart from the reconnect after an update.
            bool firstConnect = aboutHost.Content == null;
            if (firstConnect)
            {
                aboutHost.Content = new PageAbout();
            }
            EnableButtons();

            // Auto-update runs only on the first connect. The reconnect after RunUpdate has
            // firstConnect false, so it cannot start another update. If that reconnect reports
            // distance 0, the AutoLaunch branch launches instead: 2 versions behind, update,
            // reconnect at 0, then Launch.
            if (firstConnect && config.AutoUpdate && logic.VersionDistance > 0 && btnUpdate.IsEnabled)
            {
                await RunUpdate(true);
            }
            else if (config.AutoLaunch && logic.VersionDistance == 0)
            {
                Launch();
            }
        }

        private void NewsButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag carries the URL, and UseShellExecute lets the shell open it with
            // its default handler.
            string? url = (sender as Button)?.Tag as string;
            if (!string.IsNullOrEmpty(url))
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }
        #endregion

        #region update & launch
        private void EnableButtons()
        {
            // Update and Repair need a passed check and a live connection; Launch is blocked only
            // while an update runs.
            btnUpdate.IsEnabled = btnRepair.IsEnabled = !updating && logic.CheckSuccess && logic.ServerConnected;
            btnLaunch.IsEnabled = !updating;
        }

        /// <summary>
        /// 更新（快速）或校验修复（慢速），错误写入 update_error.txt，之后重新连接刷新版本状态
        /// </summary>
        private async Task RunUpdate(bool fastMode)
        {
            updating = true;
            EnableButtons();
            string error = await logic.StartUpdate(fastMode);
            if (error.Length > 0)
            {
                // The error file is written only when there is an error, relative to the current
                // directory, so a successful run leaves any earlier file untouched.
                File.WriteAllText("update_error.txt", error, Encoding.UTF8);
            }
            // Buttons are not re-enabled here. ConnectServer raises OnConnectResult, and its
            // EnableButtons call reads the cleared flag.
            updating = false;
            await logic.ConnectServer();
        }

        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            await RunUpdate(true);
        }

        private async void BtnRepair_Click(object sender, RoutedEventArgs e)
        {
            await RunUpdate(false);
        }

        private void BtnLaunch_Click(object sender, RoutedEventArgs e)
        {
            // A manual launch is refused only when an update is both forced and still pending.
            if (logic.MustUpdate && logic.VersionDistance > 0)
            {
                MessageBox.Show("有强制更新，请先更新后再启动", Title);
                return;
            }
            Launch();
        }

        private void Launch()
        {
            string error = logic.Launch();
            if (error.Length > 0)
            {
                MessageBox.Show(error, Title);
            }
        }
        #endregion
    }
}
