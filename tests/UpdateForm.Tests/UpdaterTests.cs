/*
 * Builds release trees and install folders inside a per-test temporary folder, publishes a release
 * by starting UpdateServer.exe under Mono, then runs UpdateForm.exe in --check-only or
 * --update-only mode, or as a window, and checks the files it leaves behind. Serve has to run
 * before the updater is started, because Mono copies the current endpoint into the child's
 * environment at start time. Every process goes into started, so Dispose can kill those still
 * running before it deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Each test runs the real UpdateForm.exe under Mono in a fresh install folder of its own, pointed by
// UPDATE_ENDPOINT at the stand-in update server; the window needs DISPLAY (xvfb-run).
public class UpdaterTests : IDisposable {
    /// <summary>
    /// Test output folder: UpdateForm.exe, UpdateServer.exe and game.exe are all copied or run from
    /// here.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder, and
    /// nothing is shared between tests.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updater-tests", Guid.NewGuid().ToString("N"))).FullName;
    readonly List<Process> started = new List<Process>();
    /// <summary>
    /// endpoint is set by Serve and read by Mono; site is the newest server's folder, which tests
    /// edit to tamper with the published manifest.
    /// </summary>
    string endpoint, site;

    /// <summary>
    /// The server's request loop never ends by itself, so processes are killed before the folder
    /// they use is deleted.
    /// </summary>
    public void Dispose() {
        foreach (var p in started.Where(p => !p.HasExited)) p.Kill();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Writes each (path, text) pair into a new folder, creating subfolders as needed, so
    /// ("data/a.txt", "a") becomes &lt;folder&gt;/data/a.txt; with no pairs the folder is empty.
    /// </summary>
    string Tree(params (string path, string text)[] files) {
        string folder = Directory.CreateDirectory(Path.Combine(dir, Guid.NewGuid().ToString("N"))).FullName;
        foreach (var f in files) {
            string file = Path.Combine(folder, f.path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, f.text);
        }
        return folder;
    }

    /// <summary>
    /// Install() with no pairs gives a folder holding only the updater.
    /// </summary>
    string Install(params (string path, string text)[] files) {
        string folder = Tree(files);
        File.Copy(Path.Combine(Bin, "UpdateForm.exe"), Path.Combine(folder, "UpdateForm.exe"));
        return folder;
    }

    Process Mono(string folder, string exe, params string[] args) {
        // Each argument is wrapped in quotes, with inner quotes escaped, so say "hi" is passed as
        // "say \"hi\"" and arrives unchanged; standard output is redirected so Serve can read the
        // server's first line.
        var info = new ProcessStartInfo("mono", string.Join(" ", new[] { exe }.Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\""))) {
            WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true
        };
        info.EnvironmentVariables["UPDATE_ENDPOINT"] = endpoint;
        var p = Process.Start(info);
        started.Add(p);
        return p;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is released and handed to the server;
    /// each call also gets a fresh site folder.
    /// </summary>
    void Serve(string release, string version = "2.0") {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        string port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
        free.Stop();
        site = Path.Combine(dir, Guid.NewGuid().ToString("N"));
        var server = Mono(Bin, Path.Combine(Bin, "UpdateServer.exe"), release, version, site, port);
        // ReadLine blocks until the server has written and signed the manifest and started
        // listening, so the updater can connect right after this.
        Assert.StartsWith("serving", server.StandardOutput.ReadLine());
        endpoint = "http://127.0.0.1:" + port + "/";
    }

    string Run(string install, string mode, string result) {
        // Fails if the updater has not exited within 60 s, then reads the result file it wrote.
        Assert.True(Mono(install, "UpdateForm.exe", mode).WaitForExit(60000));
        return File.ReadAllText(Path.Combine(install, ".renmetra-update", result));
    }

    static string Read(string folder, string path) => File.ReadAllText(Path.Combine(folder, path));

    [Fact]
    public void CheckOnlyCountsChangedFilesAndMakesAutoPkConfig() {
        Serve(Tree(("game.exe", "game"), ("same.txt", "same"), ("diff.txt", "new"), ("data/a.txt", "a"), ("data/b.txt", "b")));
        string install = Install(("same.txt", "same"), ("diff.txt", "old!"));
        Directory.CreateDirectory(Path.Combine(install, "jxsj2Auto"));
        // Of the five release files, only same.txt matches; diff.txt differs, and game.exe,
        // data/a.txt and data/b.txt are missing, giving 4. UpdateForm.exe exists only in the
        // install and is not counted.
        Assert.Equal("OK 2.0 changed=4", Run(install, "--check-only", "check-result.txt"));
        Assert.True(Directory.Exists(Path.Combine(install, "jxsj2Auto", "config")));
    }

    [Fact]
    public void CheckOnlyRefusesUnsafeLists() {
        Serve(Tree(("game.exe", "game")));
        // Editing the manifest after it was signed must make the signature check fail.
        File.WriteAllText(Path.Combine(site, "manifest.json"), Read(site, "manifest.json").Replace("2.0", "9.9"));
        Assert.Equal("ERROR Chữ ký bản cập nhật không hợp lệ.", Run(Install(), "--check-only", "check-result.txt"));
        Serve(Tree(("game.exe", "game"), ("config.ini", "x")));
        Assert.Equal("ERROR Không cập nhật dữ liệu cá nhân: config.ini", Run(Install(), "--check-only", "check-result.txt"));
        Serve(Tree(("game.exe", "game"), ("user/save.dat", "x")));
        Assert.Equal("ERROR Không cập nhật dữ liệu cá nhân: user/save.dat", Run(Install(), "--check-only", "check-result.txt"));
        Serve(Tree(("data.txt", "x")));
        Assert.Equal("ERROR Bản cập nhật thiếu chương trình game.", Run(Install(), "--check-only", "check-result.txt"));
    }

    [Fact]
    public void CheckReplaysAnInterruptedInstall() {
        Serve(Tree(("game.exe", "game")));
        // Models a half-finished install: pending.json marks kept.txt true (it has a backup) and
        // added.txt false (it had no earlier copy); the check is expected to restore the first,
        // delete the second and remove pending.json.
        string install = Install(("kept.txt", "half"), ("added.txt", "new"), (".renmetra-update/backup/kept.txt", "original"),
            (".renmetra-update/pending.json", "{\"kept.txt\":true,\"added.txt\":false}"));
        Assert.StartsWith("OK 2.0", Run(install, "--check-only", "check-result.txt"));
        Assert.Equal("original", Read(install, "kept.txt"));
        Assert.False(File.Exists(Path.Combine(install, "added.txt")));
        Assert.False(File.Exists(Path.Combine(install, ".renmetra-update", "pending.json")));
    }

    [Fact]
    public void UpdateOnlyInstallsAndLeavesPlayersFiles() {
        Serve(Tree(("game.exe", "game"), ("b.txt", "new"), ("data/deep/c.txt", "c")), "3.1");
        // user/save.dat and config.ini are absent from the release and must come through
        // untouched.
        string install = Install(("b.txt", "old"), ("user/save.dat", "mine"), ("config.ini", "cfg"));
        Assert.Equal("OK 3.1", Run(install, "--update-only", "install-result.txt"));
        Assert.Equal("new", Read(install, "b.txt"));
        Assert.Equal("c", Read(install, "data/deep/c.txt"));
        Assert.Equal("game", Read(install, "game.exe"));
        Assert.Equal("3.1", Read(install, ".renmetra-update/version.txt"));
        Assert.Equal("mine", Read(install, "user/save.dat"));
        Assert.Equal("cfg", Read(install, "config.ini"));
        Assert.False(File.Exists(Path.Combine(install, ".renmetra-update", "pending.json")));
    }

    [Fact]
    public void WindowInstallsThenStartsTheGameWithItsArguments() {
        string release = Tree(("b.txt", "new"));
        // The Game stub records the arguments it receives, which shows that the updater started
        // it.
        File.Copy(Path.Combine(Bin, "game.exe"), Path.Combine(release, "game.exe"));
        Serve(release);
        string install = Install(("b.txt", "old"));
        // A space and embedded quotes check that arguments survive both launches unchanged.
        string[] args = { "--server", "two words", "say \"hi\"" };
        var updater = Mono(install, "UpdateForm.exe", args);
        // Up to 60 rounds, one second apart: find the updater window by part of its title and
        // click a fixed point in it, stopping once the game has written its file.
        for (int i = 0; i < 60 && !File.Exists(Path.Combine(install, "game-args.txt")); i++) {
            Thread.Sleep(1000);
            var search = Process.Start(new ProcessStartInfo("xdotool", "search --name \"nh Ki\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string window = search.StandardOutput.ReadLine();
            search.WaitForExit();
            if (window != null) Process.Start("xdotool", "mousemove --window " + window + " 365 156 click 1").WaitForExit();
        }
        Assert.True(updater.WaitForExit(30000));
        Assert.Equal("new", Read(install, "b.txt"));
        Assert.Equal(args, File.ReadAllLines(Path.Combine(install, "game-args.txt")));
    }
}
