/*
 * Builds the about-page link list from the server configuration that UpdaterLogic already fetched,
 * and opens a link when its button is clicked. Each server link is copied into an AboutLinkInfo
 * with its image loaded, and the list is bound to lstLinks; each button carries its URL in Tag,
 * which the click handler reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UpdaterCore;
namespace PiUpdater.Pages
{
    /// <summary>
    /// Adds the decoded image to the server's link record so the list template can bind to it; it
    /// stays null when there is no image or it fails to load.
    /// </summary>
    internal class AboutLinkInfo : ProductAboutLink { 
        public ImageSource ImageSrc { get; set; }
    }
    /// <summary>
    /// PageAbout.xaml 的交互逻辑
    /// </summary>
    public partial class PageAbout : UserControl
    {
        private List<AboutLinkInfo> links = new List<AboutLinkInfo>();
        public PageAbout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            List<ProductAboutLink>? aboutList = UpdaterLogic.Instance.ServerConfig?.AboutList;
            if (aboutList != null)
            {
                foreach (var l in aboutList)
                {
                    AboutLinkInfo v = new AboutLinkInfo()
                    {
                        Id = l.Id,
                        Name = l.Name,
                        Image = l.Image,
                        LinkUrl = l.LinkUrl,
                    };
                    if (!string.IsNullOrEmpty(v.Image)) {
                        if (!v.Image.StartsWith("http")) {
                            string httpPrefix = UpdaterLogic.Instance.Config?.ServerUrl??"";
                            if (!string.IsNullOrEmpty(httpPrefix) && httpPrefix.EndsWith("/")) { 
                                httpPrefix = httpPrefix.Substring(0, httpPrefix.Length-1);  
                            }
                            v.Image = httpPrefix + v.Image;
                        }
                        // Any URI or decode failure is ignored, and the entry is shown without a
                        // picture.
                        try
                        {
                            v.ImageSrc = BitmapFrame.Create(new Uri(v.Image));
                        }
                        catch { }
                    }
                    links.Add(v);
                }
            }
            lstLinks.ItemsSource = links;
        }

        private void LinkButton_Click(object sender, RoutedEventArgs e)
        {
            string? tagStr = (sender as Button)?.Tag as string;
            if (tagStr != null)
            {
                Process.Start(new ProcessStartInfo(tagStr) { UseShellExecute = true });
            }
        }
    }
}
