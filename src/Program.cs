/*
 * Runs a single-instance tray application that fetches a photo collection from a web feed and
 * rotates those photos as the desktop wallpaper. The constructor starts a sync thread
 * (retrieveLatestEdition) and a minute-tick loop (runForever). The sync either downloads fresh
 * photos through downloadPhotos or reloads the saved list from a hidden control JSON file, then
 * sets initialized and builds the full tray menu. The loop, the Previous/Next handlers and the
 * menu handlers move curIndex, call setWallpaper and save state through writeFileControlJson.
 * wallpaperImages and wallpaperIds are parallel lists shared by all these threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Drawing;

using Newtonsoft.Json;
using Microsoft.Win32;

namespace brinevo
{
    /// <summary>
    /// One feed entry: the id sent back when the photo is viewed, and the image URL that the
    /// download code turns into a local file name.
    /// </summary>
    public class Url
    {
        [JsonProperty("id")]
        public Int32 Id { get; set; }
        [JsonProperty("full_res")]
        public string FullRes { get; set; }
    }
    /// <summary>
    /// Top-level feed reply; retrieveLatestEdition counts the connection as working only when
    /// Status is "success" and Data yields at least one URL.
    /// </summary>
    public class GetResponse
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("data")]
        public List<Url> Data { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }
    }

    /// <summary>
    /// State saved in the hidden control file. retrieveLatestEdition rejects it and downloads again
    /// when Index is negative, Files is empty or Period is zero or less; Files and Ids are read as
    /// aligned by position.
    /// </summary>
    public class FileControl
    {
        [JsonProperty("index")]
        public System.Int32 Index { get; set; }

        [JsonProperty("period")]
        public System.Int32 Period { get; set; }

        [JsonProperty("files")]
        public List<string> Files { get; set; }

        [JsonProperty("ids")]
        public List<System.Int32> Ids { get; set; }
        [JsonProperty("launchAtStartup")]
        public bool LaunchAtStartup { get; set; }
    }

    public class SysTrayApp : Form
    {
        /// <summary>
        /// A global named mutex allows one running copy; WaitOne(0) returns at once, so a second
        /// launch shows a message and exits instead of waiting. The using block holds the mutex for
        /// the whole message loop.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            using (Mutex mutex = new Mutex(false, @"Global\" + appGuid))
            {
                if (!mutex.WaitOne(0, false))
                {
                    MessageBox.Show(Strings.MultipleInstances);
                    Environment.Exit(Environment.ExitCode);
                    return;
                }
                Application.Run(new SysTrayApp());
            }
        }

        /// <summary>
        /// Names the mutex, so it must stay the same across builds for the single-instance check to
        /// match.
        /// </summary>
        private static string appGuid = "364b7457-2dc7-429d-9ce2-d8d2c577dd03";
        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        /// <summary>
        /// The current user's Run key, opened writable; the launch-at-startup toggle adds or
        /// removes values here.
        /// </summary>
        private RegistryKey rkApp = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
        /// <summary>
        /// File names relative to downloadPath; wallpaperIds holds the matching feed id at the same
        /// position, so every insert or removal must touch both lists.
        /// </summary>
        private List<string> wallpaperImages = new List<string>();
        private List<int> wallpaperIds = new List<int>();

        /// <summary>
        /// SystemParametersInfo action code plus flags that together persist the new wallpaper and
        /// broadcast the change.
        /// </summary>
        private const int SPI_SETDESKWALLPAPER = 20;
        private const int SPIF_UPDATEINIFILE = 0x01;
        private const int SPIF_SENDWININICHANGE = 0x02;
        /// <summary>
        /// Static so the reload path in retrieveLatestEdition can overwrite it with the saved
        /// period before enableAllItem decides which interval item starts checked.
        /// </summary>
        private static int defaultIntervalMin = 10;
        private int curIndex = 0;
        /// <summary>
        /// Minutes since the last change; runForever adds one per tick and every wallpaper change
        /// resets it to 0.
        /// </summary>
        private int curTimer = 0;
        /// <summary>
        /// Makes the first initialized tick sync and set a wallpaper at once instead of waiting a
        /// full interval.
        /// </summary>
        private bool flagFirstTime = true;
        private int flagIntervalMin = defaultIntervalMin;
        /// <summary>
        /// False while a sync is running; runForever skips all wallpaper work until a sync path
        /// sets it true.
        /// </summary>
        private static bool initialized = false;
        private string downloadPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), @"Youtu");
        private string fileControlJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), @"Youtu", @"fileControl.json");
        /// <summary>
        /// Set only by retrieveLatestEdition from the result of the feed request.
        /// </summary>
        private bool haveInternetConnection = false;
        private bool launchAtStartup = true;
        /// <summary>
        /// Serializes control-file writes with the list appends in downloadPhotos, so a write never
        /// sees a list mid-update.
        /// </summary>
        private object fileControlLock = new object();

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        /// <summary>
        /// Starts the first sync before the menu is built. Browse, Previous and Next begin
        /// disabled, and enableAllItem enables them once photos exist. Both threads are foreground
        /// threads, so the process ends through Environment.Exit in OnExit or
        /// retrieveLatestEdition.
        /// </summary>
        public SysTrayApp()
        {
            Thread worker = new Thread(() =>
            {
                retrieveLatestEdition();
            });

            worker.Start();

            trayMenu = new ContextMenu();

            MenuItem browse;
            MenuItem prev;
            MenuItem next;

            browse = new MenuItem(Strings.BrowsePhotos);
            browse.Click += OnViewImages;
            browse.Enabled = false;

            prev = new MenuItem(Strings.Previous);
            prev.Click += OnPrev;
            prev.Enabled = false;

            next = new MenuItem(Strings.Next);
            next.Click += OnNext;
            next.Enabled = false;

            trayMenu.MenuItems.Add(browse);
            trayMenu.MenuItems.Add(prev);
            trayMenu.MenuItems.Add(next);
            trayMenu.MenuItems.Add(Strings.About + " " + GetRunningVersion(), OnAbout);

            // Create a tray icon.
            trayIcon = new NotifyIcon();
            trayIcon.Text = Strings.AppName;
            // Loads the icon from a resource named relative to this type's namespace.
            trayIcon.Icon = new Icon(GetType(), "icon.ico");

            // Add menu to tray icon and show it.
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;
            // Lets a left click open the same context menu (see OnIconClick).
            trayIcon.Click += OnIconClick;

            Thread work = new Thread(() =>
            {
                runForever();
            });

            work.Start();
        }

        /// <summary>
        /// Tries the ClickOnce deployment version first; that call throws when the app was not
        /// network-deployed. It then falls back to the assembly version, and finally to a fixed
        /// string.
        /// </summary>
        private string GetRunningVersion()
        {
            try
            {
                return System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }
            catch
            {
                try
                {
                    return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                }
                catch
                {
                    return "1.5.0.0";
                }
            }
        }

        /// <summary>
        /// Appends the interval submenu, the startup toggle and Exit, then enables every item. The
        /// menu starts with four items and has seven after this runs, so the count check turns
        /// later calls from downloadPhotos workers or retrieveLatestEdition into no-ops.
        /// </summary>
        private void enableAllItem()
        {
            if (trayMenu.MenuItems.Count >= 7)
            {
                return;
            }

            MenuItem setInterval;

            setInterval = new MenuItem(Strings.ChangeFrequency);
            // Intervals in minutes; 1440 is one day, and 1000000 minutes (about 694 days) is
            // labelled as never changing.
            int[] intervalArray = new int[7] { 5, 10, 30, 60, 120, 1440, 1000000 };

            foreach (int interval in intervalArray)
            {
                MenuItem intervalMenuItem;
                if (interval == 1000000)
                {

                    intervalMenuItem = new MenuItem(Strings.NeverChangeWallPaper);
                }
                else if (interval >= 1440)
                {
                    // Integer division builds the label: 1440 gives "1" days and 120 gives "2"
                    // hours.
                    intervalMenuItem = new MenuItem((interval / 1440).ToString() + " " + Strings.Days);
                }
                else if (interval >= 60)
                {
                    intervalMenuItem = new MenuItem((interval / 60).ToString() + " " + Strings.Hours);
                }
                else
                {
                    intervalMenuItem = new MenuItem(interval.ToString() + " " + Strings.Minutes);
                }
                // A fresh copy per iteration, so each click handler captures its own interval
                // value.
                int retained_i = interval;
                intervalMenuItem.Click += new EventHandler(delegate (Object sender, EventArgs e)
                {
                    // check which interval just got clicked
                    flagIntervalMin = retained_i;
                    // Keeps the radio behaviour by clearing every sibling before checking the
                    // clicked item.
                    foreach (MenuItem item in setInterval.MenuItems)
                    {
                        item.Checked = false;
                    }
                    MenuItem curMenuItem = (MenuItem)sender;
                    curMenuItem.Checked = true;

                    Console.WriteLine("New interval is now {0}", flagIntervalMin);
                    // save the control json
                    Thread worker = new Thread(() =>
                    {
                        writeFileControlJson();
                    });
                    worker.Start();
                });
                intervalMenuItem.RadioCheck = true;
                // Because defaultIntervalMin may already hold the saved period, that item starts
                // checked; a saved period not in the list leaves none checked.
                if (interval == defaultIntervalMin)
                {
                    intervalMenuItem.Checked = true;
                }

                setInterval.MenuItems.Add(intervalMenuItem);
            }
            //
            // Always consider append after
            // 4: "Set interval"
            //
            trayMenu.MenuItems.Add(setInterval);
            var launchAtStart = new MenuItem(Strings.LaunchAtStartup);
            if (launchAtStartup)
            {
                launchAtStart.Checked = true;
            }
            else
            {
                launchAtStart.Checked = false;
            }

            // Turning the option off removes both value names; turning it on writes the executable
            // path under one name. Either way, the new flag is saved.
            launchAtStart.Click += new EventHandler(delegate (Object sender, EventArgs e)
            {
                if (launchAtStartup)
                {
                    launchAtStartup = false;
                    launchAtStart.Checked = false;
                    try
                    {
                        // Passing false makes a missing value a no-op instead of an exception.
                        rkApp.DeleteValue("Elvano", false);
                        rkApp.DeleteValue("MyApp", false);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Registry key was never set");
                    }
                }
                else
                {
                    launchAtStartup = true;
                    launchAtStart.Checked = true;
                    rkApp.SetValue("Elvano", Application.ExecutablePath.ToString());
                }
                // save the control json
                Thread worker = new Thread(() =>
                {
                    writeFileControlJson();
                });
                worker.Start();
            });
            trayMenu.MenuItems.Add(launchAtStart);
            // Add a menu item option.
            var exit = new MenuItem(Strings.Exit);
            exit.Click += new EventHandler(this.OnExit);
            trayMenu.MenuItems.Add(exit);

            foreach (MenuItem el in trayMenu.MenuItems)
            {
                el.Enabled = true;
            }
        }

        /// <summary>
        /// Ticks once a minute forever on its own thread. It syncs when needed, and changes the
        /// wallpaper on the first tick or when curTimer reaches the chosen interval.
        /// </summary>
        private void runForever()
        {
            while (true)
            {
                if (initialized == true)
                {
                    bool flagChanging = false;
                    // A resync starts whenever a tick falls within minute 0 of the hour, which
                    // with one tick per minute is normally once an hour.
                    if ((flagFirstTime || DateTime.Now.Minute == 0))
                    {
                        // sync on the first run and at the top of every hour
                        Thread worker = new Thread(() =>
                        {
                            retrieveLatestEdition();
                        });
                        worker.Start();
                    }

                    if (flagFirstTime)
                    {
                        flagFirstTime = false;
                        flagChanging = true;

                    }
                    else if (curTimer >= flagIntervalMin)
                    {
                        flagChanging = true;
                        // Wraps around the list: with 5 images, index 4 moves to 0.
                        curIndex = (curIndex + 1) % wallpaperImages.Count;
                    }

                    if (flagChanging)
                    {
                        flagChanging = false;
                        // setWallpaper may drop missing files and move curIndex, so the worker
                        // below reads the updated index.
                        setWallpaper(curIndex);
                        curTimer = 0;
                        // set view count here:
                        Thread worker = new Thread(() =>
                        {
                            incrementViewCount();
                            writeFileControlJson();
                        });
                        worker.Start();

                    }
                }

                // Counts up even before initialization; with a 10-minute interval, a change resets
                // the timer to 0 and the tenth tick after it triggers the next change.
                curTimer++;
                //every minute, determine if we are dautomatic
                System.Threading.Thread.Sleep(60000);
            }

        }

        /// <summary>
        /// Reports the current photo's id to the feed, reading curIndex when the worker runs; any
        /// failure is only logged.
        /// </summary>
        private void incrementViewCount()
        {
            string tempId = wallpaperIds[curIndex].ToString();
            string url = "http://www.photo-feed.example/collections/viewed_wallpaper/" + tempId;
            WebRequest request = WebRequest.Create(url);
            try
            {
                Stream stream = request.GetResponse().GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                Console.WriteLine(reader.ReadLine());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Cannot reach the backend...");
            }

        }
        /// <summary>
        /// Returns 0 when the wallpaper was applied and 1 otherwise. Entries whose file is gone are
        /// removed from both lists, and the same position is kept modulo the new count: with 3
        /// entries and index 2 missing, index becomes 2 % 2 = 0. If the list empties, it deletes
        /// the control file and resyncs on the calling thread.
        /// </summary>
        private int setWallpaper(int index)
        {
            try
            {
                String curWallpaper = wallpaperImages[index];
                while (!System.IO.File.Exists(Path.Combine(downloadPath, curWallpaper)))
                {

                    // remove element curwallpaper
                    wallpaperImages.RemoveAt(index);
                    wallpaperIds.RemoveAt(index);

                    if
                        (wallpaperImages.Count > 0)
                    {
                        index = index % wallpaperImages.Count;
                        curIndex = index;
                        curWallpaper = wallpaperImages[index];

                    }
                    else
                    {
                        initialized = false;
                        File.Delete(fileControlJson);
                        retrieveLatestEdition();
                        return 1;
                    }
                }

                // The style values are written before the SystemParametersInfo call so the refresh
                // applies them; style 10 with tiling 0 selects Fill.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", true);
                key.SetValue(@"WallpaperStyle", 10.ToString());
                key.SetValue(@"TileWallpaper", 0.ToString());

                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, Path.Combine(downloadPath, curWallpaper), SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
            }
            catch (OutOfMemoryException ex)
            {
                Console.WriteLine("\nInvalid file format or the file format is not supported" + ex.ToString());
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("<unexpected error>\n\n" + ex.ToString());
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Decodes the file with GDI+ and compares its raw format with JPEG. A missing file returns
        /// false, and so does an undecodable one, which GDI+ reports as OutOfMemoryException. The
        /// using releases the file so the caller can delete it.
        /// </summary>
        private static bool IsJpegImage(String filename)
        {
            try
            {
                //if the file exists
                if (File.Exists(filename))
                {
                    using (Image img = Image.FromFile(filename))
                    {
                        //check to see if it is a jpeg
                        return img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg);
                    }
                }
                return false;
            }
            catch (OutOfMemoryException ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Pauses the loop, fetches the feed and decides between downloading and reloading the
        /// saved state. It downloads when the connection works and the cached reply differs or the
        /// control file is missing or invalid. Otherwise it reloads from the control file. With no
        /// control file and no download, it notifies and exits the process.
        /// </summary>
        private void retrieveLatestEdition()
        {
            initialized = false;
            string url = "http://www.photo-feed.example/palette/get_latest_collection_entries";
            WebRequest request = WebRequest.Create(url);
            bool flagDownload = true;
            string filePath = Path.Combine(downloadPath, @"youtu.json");
            string linkResponse = "";
            List<string> publicURLs = new List<string>();
            List<int> publicIds = new List<int>();


            try
            {
                Stream stream = request.GetResponse().GetResponseStream();
                StreamReader reader = new StreamReader(stream);
                // Only the first line is read, so the whole JSON reply is expected on one line;
                // the same single line is cached and compared later.
                linkResponse = reader.ReadLine();

                System.IO.Directory.CreateDirectory(downloadPath);

                GetResponse dataObject = JsonConvert.DeserializeObject<GetResponse>(linkResponse);
                foreach (Url item in dataObject.Data)
                {
                    publicURLs.Add(item.FullRes);
                    publicIds.Add(item.Id);
                }

                if ((dataObject.Status == "success") && (publicURLs.Count > 0))
                {
                    haveInternetConnection = true;
                }
                else
                {
                    haveInternetConnection = false;
                }
            }
            catch (Exception ex)
            {
                haveInternetConnection = false;
            }

            // The cached copy of the last feed reply: an identical reply means the existing photos
            // can be kept, provided the control file still passes the checks below.
            if (File.Exists(filePath) && haveInternetConnection)
            {
                StreamReader fileSReader = new StreamReader(filePath);
                String content = fileSReader.ReadLine();

                fileSReader.Close();
                flagDownload = !linkResponse.Equals(content, StringComparison.Ordinal);

                if (!flagDownload)
                {
                    //check the integrity of control json
                    if (File.Exists(fileControlJson))
                    {
                        try
                        {
                            StreamReader jsonControlStream = new StreamReader(fileControlJson);
                            string contentJsonStream = jsonControlStream.ReadLine();
                            jsonControlStream.Close();
                            FileControl fControl = JsonConvert.DeserializeObject<FileControl>(contentJsonStream);
                            if ((fControl.Index < 0) || (fControl.Files.Count <= 0) || (fControl.Period <= 0))
                            {
                                flagDownload = true;
                            }
                            else
                            {
                                flagDownload = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            flagDownload = true;
                        }

                    }
                    else
                    {
                        flagDownload = true;
                    }
                }
            }

            if (flagDownload && haveInternetConnection)
            {
                FileInfo fileObj = new FileInfo(filePath);
                if (File.Exists(filePath))
                {
                    // File.WriteAllText throws on a hidden file, so the flag is cleared before
                    // writing and set again afterwards.
                    fileObj.Attributes &= ~FileAttributes.Hidden;
                }
                File.WriteAllText(filePath, linkResponse);
                fileObj.Attributes = fileObj.Attributes | FileAttributes.Hidden;
                ShowNotification(Strings.DownloadingPhotos);
                downloadPhotos(publicURLs, publicIds);
            }
            else
            {
                // Offline or unchanged: rebuild the lists from the control file, keeping only
                // files that still decode as JPEG and deleting the rest.
                if (File.Exists(fileControlJson))
                {
                    StreamReader jsonControlStream = new StreamReader(fileControlJson);
                    string contentJsonStream = jsonControlStream.ReadLine();

                    jsonControlStream.Close();
                    FileControl fControl = JsonConvert.DeserializeObject<FileControl>(contentJsonStream);

                    curIndex = fControl.Index;
                    // Also feeds the checked item that enableAllItem picks in the interval menu.
                    defaultIntervalMin = fControl.Period;
                    flagIntervalMin = fControl.Period;
                    launchAtStartup = fControl.LaunchAtStartup;
                    wallpaperImages.Clear();
                    wallpaperIds.Clear();

                    for (int i = 0; i < fControl.Files.Count; i++)
                    {
                        if
                        (IsJpegImage(Path.Combine(downloadPath, fControl.Files[i])))
                        {
                            wallpaperImages.Add(fControl.Files[i]);
                            wallpaperIds.Add(fControl.Ids[i]);
                        }
                        else
                        {
                            try
                            {
                                File.Delete(Path.Combine(downloadPath, fControl.Files[i]));
                            }
                            catch
                            {
                                Console.WriteLine("Unable to delete file");
                            }
                        }
                    }

                    // Filtering can shorten the list, so an index past its end restarts at 0.
                    if (curIndex >= wallpaperImages.Count)
                    {
                        curIndex = 0;
                    }

                    // Nothing usable remains, so it downloads from the lists just fetched; when
                    // offline those lists are empty and nothing is added.
                    if (wallpaperImages.Count == 0)
                    {
                        ShowNotification(Strings.DownloadingPhotos);
                        downloadPhotos(publicURLs, publicIds);
                    }

                    if (initialized == false)
                    {
                        initialized = true;
                        enableAllItem();

                    }
                }
                else
                {
                    ShowNotification(Strings.NoInternet);
                    System.Threading.Thread.Sleep(2000);
                    Environment.Exit(Environment.ExitCode);
                }

            }
        }
        /// <summary>
        /// Moves the top-level .jpg files into the archive folder, deleting instead when the
        /// archive already has that name. It then downloads up to 10 photos at once. Entries
        /// already in the lists are not cleared; their files are now archived, so setWallpaper
        /// drops them as missing when it reaches them.
        /// </summary>
        private void downloadPhotos(List<string> urls, List<int> ids)
        {
            string archivePath = Path.Combine(downloadPath, @"archive");
            System.IO.Directory.CreateDirectory(archivePath);

            //move all files to archive
            string[] filePaths = Directory.GetFiles(downloadPath, @"*.jpg", SearchOption.TopDirectoryOnly);
            if (filePaths.Length > 0)
            {
                foreach (string filePath in filePaths)
                {
                    var filePathResult = Path.Combine(archivePath, Path.GetFileName(filePath));

                    try
                    {
                        if (File.Exists(filePathResult))
                        {
                            File.Delete(filePath);
                        }
                        else
                        {
                            File.Move(filePath, filePathResult);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Unable to move file");
                    }

                }
            }



            Parallel.ForEach(
                urls,
                new ParallelOptions { MaxDegreeOfParallelism = 10 },
                (url) =>
                {
                    // The greedy regex strips everything up to the last "collections/" and slashes
                    // become underscores, so ".../collections/12/a.jpg" becomes "12_a.jpg". This
                    // must match the name tryDownloading saves under.
                    string fileName = Path.GetFileName(Regex.Replace(url, @"http(.*)?collections/", "").Replace("/", "_"));

                    // The entry is appended even if every attempt failed; setWallpaper later
                    // removes it because the file is missing.
                    tryDownloading(url);
                    lock (fileControlLock)
                    {
                        wallpaperImages.Add(fileName);
                        // Lists fill in completion order, not feed order; IndexOf finds the first
                        // match, so duplicate URLs share the first one's id.
                        wallpaperIds.Add(ids[urls.IndexOf(url)]);
                    }

                    if (!initialized)
                    {
                        initialized = true;
                        enableAllItem();
                    }

                    // Each finished download saves the control file, so an interrupted run still
                    // leaves the photos fetched so far.
                    Thread worker = new Thread(() =>
                    {
                        writeFileControlJson();
                    });
                    worker.Start();

                });
            ShowNotification(Strings.FinishedDownloadingPhotos);
            Console.WriteLine("Finished downloading all photos");
        }

        /// <summary>
        /// Retries by recursion for up to attempts tries in total (three by default); the last
        /// failure is only logged.
        /// </summary>
        private void tryDownloading(string url, int attempts = 3)
        {
            string fileName = Path.GetFileName(Regex.Replace(url, @"http(.*)?collections/", "").Replace("/", "_"));
            string downloadFilePath = Path.Combine(downloadPath, fileName);
            using
            (WebClient client = new WebClient())
            {
                try
                {
                    client.DownloadFile(new Uri(url), downloadFilePath);
                }
                catch
                {
                    Console.WriteLine("Unable to download photo...");
                    if (attempts > 1)
                    {
                        tryDownloading(url, attempts - 1);
                    }
                }
            }
        }

        /// <summary>
        /// Snapshots the current index, interval, lists and startup flag under the lock, so
        /// concurrent writers neither interleave file writes nor serialize a list while
        /// downloadPhotos appends to it.
        /// </summary>
        private void writeFileControlJson()
        {
            lock (fileControlLock)
            {
                FileControl obj = new FileControl();
                obj.Index = curIndex;
                obj.Files = wallpaperImages;
                obj.Period = flagIntervalMin;
                obj.Ids = wallpaperIds;
                obj.LaunchAtStartup = launchAtStartup;

                string json = JsonConvert.SerializeObject(obj);
                FileInfo file = new FileInfo(fileControlJson);

                if (File.Exists(fileControlJson))
                {
                    file.Attributes &= ~FileAttributes.Hidden;
                }
                File.WriteAllText(fileControlJson, json);
                file.Attributes = file.Attributes | FileAttributes.Hidden;
            }
        }

        /// <summary>
        /// Keeps the form invisible and out of the taskbar, leaving only the tray icon.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            Visible = false; // Hide form window.
            ShowInTaskbar = false; // Remove from taskbar.

            base.OnLoad(e);
        }

        /// <summary>
        /// NotifyIcon opens its menu only on right click, so this invokes the non-public
        /// ShowContextMenu through reflection; it depends on that private method's name existing.
        /// </summary>
        void OnIconClick(object sender, EventArgs e)
        {
            MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
            mi.Invoke(trayIcon, null);
        }

        /// <summary>
        /// Shows a balloon tip requested for 3000 ms, titled with the app name.
        /// </summary>
        private void ShowNotification(string content)
        {
            trayIcon.BalloonTipTitle = Strings.AppName;
            trayIcon.BalloonTipText = content;
            trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            trayIcon.ShowBalloonTip(3000);
        }
        private void OnAbout(object sender, EventArgs e)
        {
            Process.Start("http://www.wallpaper-home.example/wallpaper");
        }
        private void OnViewImages(object sender, EventArgs e)
        {
            Process.Start(downloadPath);
        }
        /// <summary>
        /// Runs on the UI thread; stepping back from 0 wraps to the last entry, so with 5 images
        /// index 0 becomes 4.
        /// </summary>
        private void OnPrev(object sender, EventArgs e)
        {
            curIndex--;
            if (curIndex < 0)
                curIndex = wallpaperImages.Count - 1;

            setWallpaper(curIndex);
            curTimer = 0;

            Thread worker = new Thread(() =>
            {
                incrementViewCount();
                writeFileControlJson();
            });
            worker.Start();
        }
        /// <summary>
        /// Same flow as OnPrev but forward, wrapping the last entry back to 0.
        /// </summary>
        private void OnNext(object sender, EventArgs e)
        {
            curIndex = (curIndex + 1) % wallpaperImages.Count;
            setWallpaper(curIndex);
            curTimer = 0;
            Thread worker = new Thread(() =>
            {
                incrementViewCount();
                writeFileControlJson();
            });
            worker.Start();
        }
        /// <summary>
        /// Saves synchronously before Environment.Exit, because the exit also stops the foreground
        /// worker threads.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            writeFileControlJson();
            Environment.Exit(Environment.ExitCode);
        }

        /// <summary>
        /// Disposing the icon removes it from the notification area instead of leaving a stale
        /// icon.
        /// </summary>
        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Release the icon resource.
                trayIcon.Dispose();
            }

            base.Dispose(isDisposing);
        }
    }
}
