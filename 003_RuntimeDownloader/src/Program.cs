using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RuntimeDownloader
{
    public class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string url = "";
            string output = "";
            string status = "Downloading...";
            string title = "Downloading...";

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-url", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) url = args[i + 1];
                if (args[i].Equals("-output", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) output = args[i + 1];
                if (args[i].Equals("-status", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) status = args[i + 1];
                if (args[i].Equals("-title", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) title = args[i + 1];
            }

            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(output))
            {
                Environment.Exit(1);
            }

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Window window = new Window
            {
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true,
                Width = 400,
                Height = 130,
                Background = Brushes.White,
                Title = title
            };

            StackPanel panel = new StackPanel { Margin = new Thickness(20) };

            TextBlock statusText = new TextBlock
            {
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 15),
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Segoe UI"),
                Text = status
            };

            ProgressBar progress = new ProgressBar
            {
                Height = 22,
                Minimum = 0,
                Maximum = 100,
                IsIndeterminate = true
            };

            panel.Children.Add(statusText);
            panel.Children.Add(progress);

            Grid root = new Grid();
            root.Children.Add(panel);
            window.Content = root;

            WebClient client = new WebClient();
            client.Headers.Add("User-Agent", "Mozilla/5.0 (compatible; Windows NT 10.0)");

            bool done = false;
            int exitCode = 0;

            client.DownloadProgressChanged += (s, e) =>
            {
                window.Dispatcher.Invoke(new Action(() => 
                {
                    if (e.TotalBytesToReceive > 0)
                    {
                        progress.IsIndeterminate = false;
                        progress.Value = e.ProgressPercentage;
                        double mbReceived = Math.Round(e.BytesReceived / 1024.0 / 1024.0, 1);
                        double mbTotal = Math.Round(e.TotalBytesToReceive / 1024.0 / 1024.0, 1);
                        statusText.Text = string.Format("{0}\n{1} MB of {2} MB ({3}%)", status, mbReceived, mbTotal, e.ProgressPercentage);
                    }
                    else
                    {
                        progress.IsIndeterminate = true;
                        double mbReceived = Math.Round(e.BytesReceived / 1024.0 / 1024.0, 1);
                        statusText.Text = string.Format("{0}\n{1} MB downloaded...", status, mbReceived);
                    }
                }));
            };

            client.DownloadFileCompleted += (s, e) =>
            {
                window.Dispatcher.Invoke(new Action(() => 
                {
                    if (e.Error != null || e.Cancelled)
                    {
                        exitCode = 1;
                    }
                    else
                    {
                        exitCode = 0;
                        // Validate MZ header to ensure it is a valid PE executable
                        try
                        {
                            FileInfo fi = new FileInfo(output);
                            if (fi.Exists && fi.Length > 2)
                            {
                                using (FileStream fs = new FileStream(output, FileMode.Open, FileAccess.Read))
                                {
                                    byte b1 = (byte)fs.ReadByte();
                                    byte b2 = (byte)fs.ReadByte();
                                    if (b1 != 0x4D || b2 != 0x5A)
                                    {
                                        exitCode = 1; // Not a valid executable MZ header
                                    }
                                }
                            }
                            else
                            {
                                exitCode = 1;
                            }
                        }
                        catch
                        {
                            exitCode = 1;
                        }
                    }
                    done = true;
                    window.Close();
                }));
            };

            window.Loaded += (s, e) => 
            {
                string dir = Path.GetDirectoryName(output);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                client.DownloadFileAsync(new Uri(url), output); 
            };
            
            window.Closing += (s, e) => { if (!done) e.Cancel = true; };

            Application app = new Application();
            app.Run(window);

            Environment.Exit(exitCode);
        }
    }
}
