/*
 * End-to-end tests that run the updater under mono in a fresh temp folder. Publish zips the new
 * files, serves them from a loopback HTTP listener on a free port, and writes a version.txt that
 * lists each file's path, type and MD5. The tests then check which files changed and whether a
 * shell script named as the recorder was run, which it shows by leaving a "restarted" file.
 * Desktop.Click presses dialog buttons by their caption. xUnit builds a new instance per test, so
 * each test gets its own folder, listener and archive.
 */
using FF14TextReaderUpdater;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// Clicks the buttons of the programs' windows, as a user would.
static class Desktop
{
    public static Process Click(string button)
    {
        string script = Path.Combine(Path.GetDirectoryName(typeof(Desktop).Assembly.Location), "click");
        // Runs the click script beside the test assembly with the caption as its argument; the
        // tests treat the script's exit as proof that the button was found and pressed.
        return Process.Start(new ProcessStartInfo("sh", "\"" + script + "\" " + button) { UseShellExecute = false });
    }
}

public class UpdaterTests : IDisposable
{
    /// <summary>
    /// A new random folder for each instance, used as the updater's working directory.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
    /// <summary>
    /// Port 0 lets the OS pick a free port; Publish reads it back from LocalEndpoint.
    /// </summary>
    readonly TcpListener server = new TcpListener(IPAddress.Loopback, 0);
    // The archive served at /update.zip; null takes the request and never answers it.
    byte[] archive;
    /// <summary>
    /// Set once a request's headers are read, so a test can act while a download is in progress.
    /// </summary>
    readonly ManualResetEvent requested = new ManualResetEvent(false);

    public UpdaterTests()
    {
        // The recorder that the updater restarts: a script that leaves a mark.
        File.WriteAllText(Here("FF14MovieRecorder2.exe"), "#!/bin/sh\ntouch restarted\n");
        // Made executable so the updater can start the script as a program.
        Process.Start("chmod", "+x " + Here("FF14MovieRecorder2.exe")).WaitForExit();
        File.WriteAllText(Here("changed.txt"), "old");
        server.Start();
        // A background thread, so that it never keeps the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        // Stopping the listener makes the blocked AcceptTcpClient throw SocketException, which
        // ends Serve.
        server.Stop();
    }

    string Here(string name)
    {
        return Path.Combine(dir, name);
    }

    static string Md5(string text)
    {
        using (var md5 = System.Security.Cryptography.MD5.Create())
        {
            // 32 lowercase hex characters without dashes, the form written into version.txt.
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLower().Replace("-", "");
        }
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                var client = server.AcceptTcpClient();
                var stream = client.GetStream();
                var reader = new StreamReader(stream);
                // Reads the headers up to the blank line and ignores the request line, so any path
                // gets the archive.
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                requested.Set();
                if (null == archive)
                {
                    // With no archive the connection stays open and unanswered, which keeps the
                    // updater in the middle of its download for the cancel test.
                    Thread.Sleep(Timeout.Infinite);
                }
                // HTTP/1.0 with Content-Length, and closing the connection afterwards, marks the
                // end of the body.
                var head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + archive.Length + "\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(archive, 0, archive.Length);
                client.Close();
            }
        }
        catch (SocketException)
        {
        }
    }

    // Zips the new files under one top folder for the server and writes version.txt for them.
    string Publish(bool answer, params (string Path, string Type, string Content)[] files)
    {
        // A sibling of dir rather than a folder inside it, so the updater's own folder is never
        // zipped.
        string source = Directory.CreateDirectory(dir + "-" + Path.GetRandomFileName()).FullName;
        var version = new StringBuilder("version=2\narchive=http://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/update.zip\n");
        foreach (var file in files)
        {
            // Every file goes under "update/", so the archive has a single top folder.
            string path = Path.Combine(source, "update", file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, file.Content);
            // One line per file, in the form path, type ("update" or "add") and MD5 of the
            // content.
            version.Append("file=" + file.Path + "," + file.Type + "," + Md5(file.Content) + "\n");
        }
        // Recursive, and the empty filter takes every file.
        new FastZip().CreateZip(source + ".zip", source, true, "");
        archive = answer ? File.ReadAllBytes(source + ".zip") : null;
        File.WriteAllText(Here("version.txt"), version.ToString());
        return Here("version.txt");
    }

    Process StartUpdater(string args)
    {
        // The working directory is dir, so a relative "version.txt" argument resolves there.
        return Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" " + args) { WorkingDirectory = dir, UseShellExecute = false });
    }

    // Runs the updater until it shows a message, closes the message, and waits for the exit.
    void RunToAMessage(string args)
    {
        using (var press = Desktop.Click("OK"))
        {
            var updater = StartUpdater(args);
            Assert.True(press.WaitForExit(30000), "no message");
            Assert.True(updater.WaitForExit(10000));
        }
    }

    bool Restarted()
    {
        // Polls for up to 5 s; false means no restart was seen in that time.
        return SpinWait.SpinUntil(() => File.Exists(Here("restarted")), 5000);
    }

    [Fact]
    public void UpdateAppliesChangedAndMissingFilesThenRestartsTheRecorder()
    {
        File.WriteAllText(Here("kept.txt"), "mine");
        // "update" replaces changed.txt, an "add" file that already exists keeps its local
        // content, and a missing one is created along with its subfolder.
        Publish(true, ("changed.txt", "update", "new"), ("kept.txt", "add", "theirs"), ("sub/added.txt", "add", "added"));
        Assert.True(StartUpdater("FF14MovieRecorder2 version.txt").WaitForExit(60000));
        Assert.Equal("new", File.ReadAllText(Here("changed.txt")));
        Assert.Equal("mine", File.ReadAllText(Here("kept.txt")));
        Assert.Equal("added", File.ReadAllText(Here(Path.Combine("sub", "added.txt"))));
        Assert.True(Restarted());
    }

    [Fact]
    public void AMissingVersionFileIsToldThenTheUpdaterExits()
    {
        RunToAMessage("FF14MovieRecorder2 missing.txt");
        // Nothing is staged when the version file is missing, so no tmp folder may remain.
        Assert.False(Directory.Exists(Here("tmp")));
    }

    [Fact]
    public void AWrongMD5OrAPathOutsideTheFolderAppliesAndRestartsNothing()
    {
        string version = Publish(true, ("changed.txt", "update", "new"), ("other.txt", "add", "other"));
        // Only other.txt's hash is broken, yet changed.txt must stay "old": one failed check stops
        // the whole update.
        File.WriteAllText(version, File.ReadAllText(version).Replace(Md5("other"), Md5("broken")));
        RunToAMessage("FF14MovieRecorder2 version.txt");
        Assert.Equal("old", File.ReadAllText(Here("changed.txt")));
        Assert.False(File.Exists(Here("other.txt")));
        Assert.False(Restarted());

        // "../outside.txt" points outside the folder, and the whole update must again be refused.
        Publish(true, ("changed.txt", "update", "new"), ("../outside.txt", "add", "outside"));
        RunToAMessage("FF14MovieRecorder2 version.txt");
        Assert.Equal("old", File.ReadAllText(Here("changed.txt")));
        Assert.False(File.Exists(Here("other.txt")));
        Assert.False(Restarted());
    }

    [Fact]
    public void CancelAsksAndOKStopsTheUpdate()
    {
        // false makes the server take the request and never answer it.
        Publish(false, ("changed.txt", "update", "new"));
        var updater = StartUpdater("FF14MovieRecorder2 version.txt");
        // Cancelled in the middle of its download.
        Assert.True(requested.WaitOne(30000));
        // キャンセル is the cancel button's caption; the OK that follows confirms stopping.
        Assert.True(Desktop.Click("キャンセル").WaitForExit(30000));
        Assert.True(Desktop.Click("OK").WaitForExit(30000), "no confirmation");
        Assert.True(updater.WaitForExit(10000));
        Assert.Equal("old", File.ReadAllText(Here("changed.txt")));
        Assert.False(Restarted());
    }

    [Fact]
    public void AnUnhandledExceptionIsWrittenToAShiftJISLog()
    {
        string cwd = Directory.GetCurrentDirectory();
        // Changed because the test looks for the exception log inside dir.
        Directory.SetCurrentDirectory(dir);
        // On a thread of its own, as PerformException ends that thread's message loop.
        var thread = new Thread(() => typeof(MainForm).Assembly.GetType("FF14TextReaderUpdater.Program")
            .GetMethod("PerformException").Invoke(null, new object[] { new InvalidOperationException("更新できません") }));
        thread.Start();
        thread.Join();
        Directory.SetCurrentDirectory(cwd);
        string log = Assert.Single(Directory.GetFiles(dir, "exception_*.txt"));
        Assert.Matches(@"exception_\d{14}\.txt$", log);
        // Read as Shift_JIS; the Japanese message matches only if the file was written in that
        // encoding.
        Assert.Contains("Message: 更新できません", File.ReadAllText(log, Encoding.GetEncoding("Shift_JIS")));
    }
}
