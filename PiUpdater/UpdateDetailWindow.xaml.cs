/*
 * Shows the items of the shared logic's current difference and rebinds them each time
 * OnDifferenceUpdated fires. The handler is removed on close so the singleton stops referencing a
 * closed window.
 */
using System.Windows;

namespace PiUpdater
{
    /// <summary>
    /// 更新详情：列出当前差异列表及每项进度与状态
    /// </summary>
    public partial class UpdateDetailWindow : Window
    {
        public UpdateDetailWindow()
        {
            InitializeComponent();
            UpdaterLogic.Instance.OnDifferenceUpdated += Refresh;
            Refresh();
        }

        private void Refresh()
        {
            lstItems.ItemsSource = UpdaterLogic.Instance.curDiff?.Items;
        }

        protected override void OnClosed(EventArgs e)
        {
            UpdaterLogic.Instance.OnDifferenceUpdated -= Refresh;
            base.OnClosed(e);
        }
    }
}
