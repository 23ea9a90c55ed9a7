/*
 * Loads the saved settings when the window is built and saves them on close. It lists the zip
 * archives of the configured mods folder as Mod objects and passes the valid, enabled ones to
 * PackLegion.Pack on a BackgroundWorker. Enabled mods persist as an array of CRCs in the interface
 * settings, read while listing and rewritten by OnSetEnabled through each mod's callback. The list
 * is rebuilt when the mods folder path changes or the NSFW toggle is clicked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ManageLegion.Source.App.Config;
using ManageLegion.Source.Classes;
using ManageLegion.Source.Classes.Xml;

namespace ManageLegion.Source.App
{
    public partial class MainWindow : Window
    {
        public Settings Settings
        {
            get { return Configuration.Settings; }
        }

        public PackReporter Reporter
        {
            get { return PackLegion.Reporter; }
        }

        public Timer Timer { get; } = new Timer();

        public ObservableCollection<Mod> Mods { get; } = new ObservableCollection<Mod>();

        private BackgroundWorker m_Worker;

        public MainWindow()
        {
            // Load comes before the subscriptions below because it replaces the Settings object;
            // handlers attached to the old one would never fire.
            Configuration.Load();
            InitializeComponent();
            ThemeBox.ItemsSource = Enum.GetValues(typeof(Theme));
            Settings.Data.PropertyChanged += (sender, e) =>
            {
                // Only a change of the mods folder path relists; other data settings leave the
                // list as it is.
                if (e.PropertyName == nameof(Settings.DataSettings.ModsFolderPath))
                {
                    ListMods();
                }
            };
            Settings.Interface.PropertyChanged += (sender, e) => ApplyTheme();
            DataContext = this;
            ApplyTheme();
            ListMods();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            Configuration.Save();
        }

        private void ApplyTheme()
        {
            bool dark = Settings.Interface.Theme == Theme.Dark;
            Background = dark ? new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20)) : Brushes.White;
            Foreground = dark ? Brushes.White : Brushes.Black;
        }

        /// <summary>
        /// Lists each archive at the top of the mods folder. One that can't be read is shown as
        /// invalid and is never packed.
        /// </summary>
        private void ListMods()
        {
            // Cleared first, so an invalid folder path leaves an empty list rather than the
            // previous folder's entries.
            Mods.Clear();
            if (!Settings.Data.IsModsFolderPathValid)
            {
                return;
            }
            foreach (string path in Directory.GetFiles(Settings.Data.ModsFolderPath, "*.zip"))
            {
                Mod mod = new Mod(path);
                try
                {
                    mod.Deserialize();
                    mod.IsValid = mod.Name != null;
                }
                catch (Exception e)
                {
                    Utility.Log(path + ": " + e.Message);
                    mod.IsValid = false;
                }
                // Hidden NSFW mods are left out of Mods entirely, so OnPack can never include
                // them; a mod whose reading failed may have no Info and is still shown.
                if (mod.Info != null && mod.Info.IsNSFW && !Settings.Interface.AllowNSFW)
                {
                    continue;
                }
                mod.OnSetEnabled = OnSetEnabled;
                mod.IsEnabled = mod.IsValid && Settings.Interface.Mods != null && Settings.Interface.Mods.Contains(mod.CRC);
                Mods.Add(mod);
            }
        }

        private void OnSetEnabled(Mod mod)
        {
            // Removing before adding keeps a single copy: with {5, 9} saved, enabling mod 9 gives
            // {5, 9} and disabling it gives {5}; a null saved list starts empty.
            List<uint> mods = new List<uint>(Settings.Interface.Mods ?? new uint[0]);
            mods.Remove(mod.CRC);
            if (mod.IsEnabled)
            {
                mods.Add(mod.CRC);
            }
            Settings.Interface.Mods = mods.ToArray();
        }

        private void OnAllowNSFW(object sender, RoutedEventArgs e)
        {
            ListMods();
        }

        private void OnSelectMod(object sender, SelectionChangedEventArgs e)
        {
            Mod mod = ModList.SelectedItem as Mod;
            XmlModInfo.Info info = mod?.Info;
            DescriptionText.Text = info?.Description;
            VersionText.Text = info?.Version;
            AuthorText.Text = info?.Author?.Name;
            FeatureList.ItemsSource = info?.Features;
            List<BitmapImage> images = new List<BitmapImage>();
            foreach (Stream stream in mod?.Images ?? new Stream[0])
            {
                // Rewound because an earlier selection may have read it to the end; OnLoad makes
                // EndInit read the whole stream at once.
                stream.Seek(0L, SeekOrigin.Begin);
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                images.Add(image);
            }
            ImageList.ItemsSource = images;
        }

        private void OnPack(object sender, RoutedEventArgs e)
        {
            // The snapshot is taken on the UI thread, so the worker never reads the
            // ObservableCollection.
            Mod[] mods = Mods.Where(m => m.IsValid && m.IsEnabled).ToArray();
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            worker.DoWork += (s, args) => PackLegion.Pack(mods, worker, args);
            worker.ProgressChanged += (s, args) => Progress.Value = args.ProgressPercentage;
            // Runs on the UI thread; an exception thrown by Pack arrives here as args.Error, while
            // a run that ends without one shows no message.
            worker.RunWorkerCompleted += (s, args) =>
            {
                Timer.Stop();
                m_Worker = null;
                if (args.Error != null)
                {
                    MessageBox.Show(this, args.Error.Message, "Packing failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            m_Worker = worker;
            Timer.Start();
            worker.RunWorkerAsync();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // Does nothing when no pack is running; CancelAsync only raises the worker's
            // cancellation flag, which Pack has to check.
            m_Worker?.CancelAsync();
        }

        private void OnRestore(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a result of 1 counts as restored; any other value is reported as no backup.
                bool restored = PackLegion.Restore() == 1;
                MessageBox.Show(this, restored ? "Backup restored." : "No backup to restore.", "Restore");
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Restore failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
