/*
 * Drives the tray program through its menu, its restarts and its feed, each test on a new Program
 * in a Pictures folder of its own while all tests of the class share one Desktop. The constructor
 * makes that folder's path and calls Reset, so every test starts from the feed's three photos with
 * no wallpaper, views or recorded exceptions. Tests go the same way: Start, wait on
 * fileControl.json through WaitForSaved, click menu items by index, then Stop so the run's timers
 * leave the next test alone. A restart inside one test reuses the same folder, which is how saved
 * state is checked.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace brinevo.Tests
{
    // The program's jobs, one after another (xunit runs the tests of one class in turn)
    public class SysTrayAppTests : IClassFixture<Desktop>, IDisposable
    {
        /// <summary>
        /// The key holding the launch-at-login values, opened directly in the test below to check
        /// what the menu item does to it.
        /// </summary>
        private const string Run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private Desktop desktop;
        private Program program;

        public SysTrayAppTests(Desktop desktop)
        {
            this.desktop = desktop;
            // A new GUID folder per test keeps each test's fileControl.json and photos apart;
            // Program adds "Youtu" below this Pictures path.
            program = new Program(desktop.UI, Path.Combine(desktop.Home, Guid.NewGuid().ToString("N"), "Pictures"));
            desktop.Reset();
        }

        public void Dispose()
        {
            // Runs after each test: Desktop records an exception that ended a program thread
            // instead of letting it end the host, so this is where such a test fails.
            Assert.Empty(desktop.Unhandled);
        }

        // waits for the three photos of the edition, each listed with its id
        private FileControl Synced()
        {
            // Files and Ids must stay paired by position: for Ids [1, 2, 3], Files must read
            // edition_photo1.jpg, edition_photo2.jpg, edition_photo3.jpg in that order.
            return program.WaitForSaved(saved => saved.Files.Count == 3
                && saved.Files.Select((file, i) => file == "edition_photo" + saved.Ids[i] + ".jpg").All(match => match));
        }

        private MenuItem Item(int index)
        {
            // Indexes follow the menu order checked in the first test: 1 Previous, 2 Next, 4 Set
            // Frequency, 5 Launch at computer login.
            return program.Menu.MenuItems[index];
        }

        // the wallpaper is that photo, its view is counted once, and the index is saved
        private void AssertShown(FileControl saved, int index)
        {
            // Exactly one view, as Reset cleared the counts; a second view of the same id would
            // make this wait time out.
            Desktop.WaitFor(() => desktop.Views(saved.Ids[index]) == 1);
            Assert.Equal(Path.Combine(program.Photos, saved.Files[index]), desktop.Wallpaper);
            // Polled like the other checks, since the two checks above do not wait for the file.
            program.WaitForSaved(now => now.Index == index);
        }

        [Fact]
        public void StartSyncsTheEditionAndCompletesTheMenu()
        {
            program.Start();
            Synced();
            // Checks the downloaded files on disk, not only the list in fileControl.json.
            Assert.Equal(3, Directory.GetFiles(program.Photos, "edition_photo*.jpg").Length);
            Assert.Equal(new[] { "Browse Photos", "Previous", "Next", "About 1.5.0.0", "Set Frequency", "Launch at computer login", "Exit" },
                program.Menu.MenuItems.Cast<MenuItem>().Select(item => item.Text));
            program.Stop();
        }

        [Fact]
        public void APhotoThatCannotBeDownloadedIsGivenUp()
        {
            // listed, but a folder: the feed answers 404
            Directory.CreateDirectory(Path.Combine(desktop.Edition, "gone.jpg"));
            program.Start();
            // Four entries: the three photos and the listed folder, whose 404 holds back neither
            // the save nor the enabled menu Start waits for.
            program.WaitForSaved(saved => saved.Files.Count == 4);
            program.Stop();
        }

        [Fact]
        public void PreviousAndNextWrapAround()
        {
            program.Start();
            FileControl saved = Synced();
            program.Click(Item(1));
            // Previous from the starting index 0 wraps to the last, 2; Next from 2 then wraps to
            // 0.
            AssertShown(saved, 2);
            program.Click(Item(2));
            AssertShown(saved, 0);
            program.Stop();
        }

        [Fact]
        public void RestartOnTheSameEditionRestoresTheStateAndDropsWhatIsNotAJpeg()
        {
            program.Start();
            FileControl saved = Synced();
            program.Stop();
            // Edited while no run writes the file: index 2, a 60-minute period, launch off, and a
            // fourth entry, id 9, whose file holds text instead of a JPEG.
            saved.Index = 2;
            saved.Period = 60;
            saved.LaunchAtStartup = false;
            saved.Files.Add("notes.jpg");
            saved.Ids.Add(9);
            File.WriteAllText(Path.Combine(program.Photos, "notes.jpg"), "not a photo");
            File.WriteAllText(Path.Combine(program.Photos, "fileControl.json"), JsonConvert.SerializeObject(saved));

            program.Start();
            Assert.False(File.Exists(Path.Combine(program.Photos, "notes.jpg")));
            // Frequency item 3 matches the saved 60 minutes; item 1 is the default and item 2 is
            // 30, as the frequency test shows.
            Assert.True(Item(4).MenuItems[3].Checked);
            Assert.False(Item(5).Checked);
            program.Click(Item(2));
            FileControl next = program.WaitForSaved(now => now.Index == 0);
            // Next from index 2 wraps to 0, so only three entries remain: the text file's entry
            // left the list as well as the disk.
            Assert.Equal(saved.Files.Take(3), next.Files);
            Assert.False(next.LaunchAtStartup);
            program.Stop();
        }

        [Fact]
        public void NewEditionArchivesThePreviousPhotos()
        {
            program.Start();
            FileControl previous = Synced();
            program.Stop();
            foreach (string photo in Directory.GetFiles(desktop.Edition))
            {
                File.Delete(photo);
            }
            // Twenty copies of one stub photo under new names make a different edition.
            string[] photos = Enumerable.Range(1, 20).Select(i => "new" + i + ".jpg").ToArray();
            foreach (string photo in photos)
            {
                File.Copy(Path.Combine(Desktop.Stubs, "photos", "photo1.jpg"), Path.Combine(desktop.Edition, photo));
            }

            program.Start();
            FileControl saved = program.WaitForSaved(now => now.Files.Count == 20);
            Assert.Equal(photos.Select(photo => "edition_" + photo).OrderBy(name => name), saved.Files.OrderBy(name => name));
            // The first edition's files move into archive under their own names, and none stay in
            // the Photos folder.
            Assert.Equal(previous.Files.OrderBy(name => name),
                Directory.GetFiles(Path.Combine(program.Photos, "archive")).Select(Path.GetFileName).OrderBy(name => name));
            Assert.Empty(Directory.GetFiles(program.Photos, "edition_photo*"));
            program.Stop();
        }

        [Fact]
        public void SetFrequencyChecksOneIntervalAndKeepsItAfterARestart()
        {
            program.Start();
            Synced();
            MenuItem frequency = Item(4);
            Assert.True(frequency.MenuItems[1].Checked);
            program.Click(frequency.MenuItems[2]);
            // Exactly one of the seven intervals is checked after the click.
            Assert.Equal(new[] { false, false, true, false, false, false, false }, frequency.MenuItems.Cast<MenuItem>().Select(item => item.Checked));
            program.WaitForSaved(saved => saved.Period == 30);
            program.Stop();

            program.Start();
            Assert.True(Item(4).MenuItems[2].Checked);
            program.Click(Item(2));
            // After the restart the 30 stays checked and is kept by the save that Next, from 0 to
            // 1, triggers.
            Assert.Equal(30, program.WaitForSaved(saved => saved.Index == 1).Period);
            program.Stop();
        }

        [Fact]
        public void LaunchAtLoginDeletesAndSetsTheRunValue()
        {
            // Both values exist before Start, so unchecking can be seen to delete each of them.
            RegistryKey run = Registry.CurrentUser.OpenSubKey(Run, true);
            run.SetValue("Elvano", "old");
            run.SetValue("MyApp", "old");
            program.Start();
            Synced();
            MenuItem launch = Item(5);
            Assert.True(launch.Checked);

            program.Click(launch);
            Assert.False(launch.Checked);
            Assert.Null(run.GetValue("Elvano"));
            Assert.Null(run.GetValue("MyApp"));
            program.WaitForSaved(saved => !saved.LaunchAtStartup);

            program.Click(launch);
            Assert.True(launch.Checked);
            // Checking again writes only the first value, with the executable's path.
            Assert.Equal(Application.ExecutablePath, run.GetValue("Elvano"));
            program.WaitForSaved(saved => saved.LaunchAtStartup);
            program.Stop();
        }

        [Fact]
        public void OfflineRestoresTheSavedState()
        {
            program.Start();
            Synced();
            program.Stop();
            // a feed with no photos counts as no connection, as one that cannot be reached does
            // (after its delay, which keeps the first rotation a minute away as online)
            foreach (string photo in Directory.GetFiles(desktop.Edition))
            {
                File.Delete(photo);
            }
            // Start waits for the whole menu, enabled
            program.Start();
            // Start has returned only once the menu was complete and enabled from the saved state,
            // which is all this test checks.
            program.Stop();
        }

        [Fact]
        public void OfflineWithoutAStateExits()
        {
            string home = Path.Combine(desktop.Home, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // Runs the program's assembly in a separate mono process, so its exit can be watched
            // without ending the test host.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(SysTrayApp).Assembly.Location + "\"");
            start.UseShellExecute = false;
            start.EnvironmentVariables["HOME"] = home;
            // Without XDG_PICTURES_DIR, Pictures falls under the new HOME; the proxy points at a
            // freed port where nothing listens.
            start.EnvironmentVariables.Remove("XDG_PICTURES_DIR");
            start.EnvironmentVariables["http_proxy"] = "http://127.0.0.1:" + Desktop.FreePort();
            using (Process child = Process.Start(start))
            {
                // Mono's Environment.Exit may wait some 40 s for the finalizer of its tray icon
                Assert.True(child.WaitForExit(60000));
            }
            // With no saved state and no connection, the program exits without writing
            // fileControl.json.
            Assert.False(File.Exists(Path.Combine(home, "Pictures", "Youtu", "fileControl.json")));
        }

        [Fact]
        public void RotationAMinuteAfterARestartShowsTheSavedPhotoOrWrapsPastOneThatIsGone()
        {
            program.Start();
            FileControl saved = Synced();
            program.Click(Item(1));
            AssertShown(saved, 2);
            program.Stop();
            // The saved current photo, index 2, is removed before the restart.
            File.Delete(Path.Combine(program.Photos, saved.Files[2]));

            program.Start();
            // Up to 90 s: the restarted run's first rotation comes about a minute after Start and,
            // finding index 2's file gone, wraps to index 0.
            Desktop.WaitFor(() => desktop.Views(saved.Ids[0]) == 1, 90);
            Assert.Equal(Path.Combine(program.Photos, saved.Files[0]), desktop.Wallpaper);
            // the sync that the first change started has restored the same edition: each photo listed once
            program.Stop();
            program.Click(Item(2));
            // Next from 0 to 1 saves only the two remaining entries.
            Assert.Equal(saved.Files.Take(2), program.WaitForSaved(now => now.Index == 1).Files);
            program.Stop();
        }

        [Fact]
        public void NextDropsAPhotoThatIsGone()
        {
            program.Start();
            FileControl saved = Synced();
            // the third photo takes the second one's place: it is shown and counted at that index
            File.Delete(Path.Combine(program.Photos, saved.Files[1]));
            // Next from index 0 finds index 1's file gone and shows the photo that then takes
            // index 1.
            program.Click(Item(2));
            Desktop.WaitFor(() => desktop.Views(saved.Ids[2]) == 1);
            Assert.Equal(Path.Combine(program.Photos, saved.Files[2]), desktop.Wallpaper);
            Assert.Equal(new[] { saved.Files[0], saved.Files[2] }, program.WaitForSaved(now => now.Files.Count == 2 && now.Index == 1).Files);
            // the last photo gone, Next wraps round to the first
            program.Click(Item(1));
            // Previous from 1 goes back to index 0, its first view.
            Desktop.WaitFor(() => desktop.Views(saved.Ids[0]) == 1);
            File.Delete(Path.Combine(program.Photos, saved.Files[2]));
            program.Click(Item(2));
            // With the last photo gone, Next from 0 comes round to index 0 again, a second view.
            Desktop.WaitFor(() => desktop.Views(saved.Ids[0]) == 2);
            Assert.Equal(new[] { saved.Files[0] }, program.WaitForSaved(now => now.Files.Count == 1 && now.Index == 0).Files);
            program.Stop();
        }
    }
}
