/*
 * Exercises Crane.dll end to end. The constructor gives each test its own temporary folder,
 * holding copies of Crane.dll and its runtime config plus an executable shell script that records
 * its arguments, and Dispose deletes that folder. Each test lays out files with Write, starts
 * Crane through dotnet with Start or Run, then checks the files, Crane.log and the script's
 * record. Crane is passed the script name, a process id, the update folder, the zip name and a
 * flag. EndedPid supplies the id of a process that has already finished, and CallerArguments polls
 * for the record the script writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Crane.Tests
{
   /// <summary>
   /// Runs the built Crane.dll as its users do: from a fresh application folder, as a separate
   /// process, with a shell script as the caller to restart.
   /// </summary>
   public class CraneTests : IDisposable
   {
      private const string CALLER = "caller.sh";
      private const string CALLED = "called.txt";

      private readonly string app;

      public CraneTests()
      {
         // The "N" format gives a dash-free GUID, and xUnit builds a new instance for each test,
         // so no two tests share a folder.
         app = Path.Combine(Path.GetTempPath(), "crane-" + Guid.NewGuid().ToString("N"));
         Directory.CreateDirectory(app);

         // dotnet needs the runtimeconfig.json next to the dll to run it as a framework-dependent
         // application.
         foreach (string file in new[] { "Crane.dll", "Crane.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(app, file));

         //the caller records its arguments, then renames the record so it is never read half written
         Write(CALLER, "#!/bin/sh\ncd \"$(dirname \"$0\")\"\necho \"$@\" > called.tmp\n" +
                       "mv called.tmp " + CALLED + "\n");
         // The wait ensures the script has its execute bit before any test asks Crane to start it
         // by name.
         using (Process chmod = Process.Start("chmod", "+x " + Path.Combine(app, CALLER)))
            chmod.WaitForExit();
      }

      public void Dispose()
      {
         // The recursive delete also removes whatever Crane left behind, such as logs, backups and
         // the caller's record.
         Directory.Delete(app, true);
      }

      [Fact]
      public void AppliesAnUpdate()
      {
         Write("app.txt", "old app");
         Write("ChangeLog.txt", "changes");
         Write("update.zip", "zip");
         Write("update/app.txt", "new app");
         Write("update/plugins/plugin.txt", "new plugin");

         // With the flag "true" the test expects the zip, ChangeLog.txt and the update folder to
         // be gone afterwards.
         Run(CALLER, EndedPid(), "update", "update.zip", "true");

         Assert.Equal("new app", Read("app.txt"));
         // The update's plugins/plugin.txt is expected at the application root, so files are
         // matched by name, not by relative path.
         Assert.Equal("new plugin", Read("plugin.txt"));
         Assert.Empty(Directory.GetFiles(app, "*.old"));
         Assert.False(Directory.Exists(Path.Combine(app, "update")));
         Assert.False(File.Exists(Path.Combine(app, "update.zip")));
         Assert.False(File.Exists(Path.Combine(app, "ChangeLog.txt")));
         // The script echoes its arguments, so "/updated" means Crane restarted the caller with
         // that single argument.
         Assert.Equal("/updated", CallerArguments(10));

         string log = Read("Crane.log");
         Assert.Contains("File updated: app.txt", log);
         Assert.Contains("File updated: plugin.txt", log);
         // The log must end with the success line followed by a separator of 56 dashes.
         Assert.EndsWith("Update successful" + Environment.NewLine + new string('-', 56) +
                         Environment.NewLine, log);
      }

      [Fact]
      public void WaitsForTheCallerToEnd()
      {
         Write("app.txt", "old app");
         Write("update/app.txt", "new app");

         using (Process caller = Process.Start("sleep", "60"))
         using (Process crane = Start(CALLER, caller.Id.ToString(), "update", "update.zip", "false"))
         {
            // While sleep runs, Crane must still be running after 2 seconds and must not have
            // touched any file.
            Assert.False(crane.WaitForExit(2000));
            Assert.Equal("old app", Read("app.txt"));
            Assert.True(File.Exists(Path.Combine(app, "update", "app.txt")));

            caller.Kill();
            caller.WaitForExit();
            Assert.True(crane.WaitForExit(10000));
         }

         Assert.Equal("new app", Read("app.txt"));
         Assert.Equal("/updated", CallerArguments(10));
         // With the flag "false" no log file is expected.
         Assert.False(File.Exists(Path.Combine(app, "Crane.log")));
      }

      [Fact]
      public void RollsBackAFailedUpdate()
      {
         //the second app.txt in the update tree finds the backup taken and cannot be backed up
         Write("app.txt", "old app");
         Write("update/app.txt", "new app");
         Write("update/added.txt", "added before the failure");
         Write("update/sub/app.txt", "new app too");

         Run(CALLER, EndedPid(), "update", "update.zip", "true");

         // The old content is back, no backup remains, and a file added before the failure has
         // been removed.
         Assert.Equal("old app", Read("app.txt"));
         Assert.Empty(Directory.GetFiles(app, "*.old"));
         Assert.False(File.Exists(Path.Combine(app, "added.txt")));
         Assert.Contains("Restoring: app.txt", Read("Crane.log"));
         Assert.Equal("/updated", CallerArguments(10));
      }

      [Fact]
      public void RefusesBadArgumentsBeforeTouchingAnyFile()
      {
         Write("app.txt", "old app");
         Write("ChangeLog.txt", "changes");
         Write("update.zip", "zip");
         Write("update/app.txt", "new app");
         Dictionary<string, string> before = Snapshot();
         string pid = EndedPid();

         // The flag is missing here, so only four arguments reach Crane.
         Run(CALLER, pid, "update", "update.zip");
         Assert.Equal(before, Snapshot());

         // "yes" is not a valid boolean flag.
         Run(CALLER, pid, "update", "update.zip", "yes");
         Assert.Equal(before, Snapshot());

         // A non-numeric id is logged. The log is then deleted so that the snapshot comparison
         // sees no other change.
         Run(CALLER, "abc", "update", "update.zip", "true");
         Assert.Contains("Process id exception", Read("Crane.log"));
         File.Delete(Path.Combine(app, "Crane.log"));
         Assert.Equal(before, Snapshot());

         // A one-second poll is enough, since none of the three runs may have started the caller.
         Assert.Null(CallerArguments(1));
      }

      [Fact]
      public void LogsACallerThatCannotBeStarted()
      {
         Write("app.txt", "old app");
         Write("update/app.txt", "new app");

         // The update still applies, but the log reports the failed start and has no success line.
         Run("missing.sh", EndedPid(), "update", "update.zip", "true");

         Assert.Equal("new app", Read("app.txt"));
         string log = Read("Crane.log");
         Assert.Contains("Unable to start process", log);
         Assert.DoesNotContain("Update successful", log);
      }

      private void Write(string name, string text)
      {
         string path = Path.Combine(app, name);
         Directory.CreateDirectory(Path.GetDirectoryName(path));
         File.WriteAllText(path, text);
      }

      private string Read(string name)
      {
         return File.ReadAllText(Path.Combine(app, name));
      }

      private Dictionary<string, string> Snapshot()
      {
         // Relative paths map to their contents, so Assert.Equal compares both the set of files
         // and what each file holds.
         return Directory.GetFiles(app, "*", SearchOption.AllDirectories)
                         .ToDictionary(file => Path.GetRelativePath(app, file), File.ReadAllText);
      }

      /// <summary>
      /// The id of a process that has already ended, for runs that do not test the wait.
      /// </summary>
      private static string EndedPid()
      {
         using (Process p = Process.Start("true"))
         {
            p.WaitForExit();
            return p.Id.ToString();
         }
      }

      private Process Start(params string[] args)
      {
         ProcessStartInfo info = new ProcessStartInfo("dotnet");
         // ArgumentList passes each argument separately, so paths need no quoting.
         info.ArgumentList.Add(Path.Combine(app, "Crane.dll"));
         foreach (string arg in args)
            info.ArgumentList.Add(arg);
         return Process.Start(info);
      }

      private void Run(params string[] args)
      {
         // The 30-second limit makes a hung Crane fail the test instead of blocking it.
         using (Process crane = Start(args))
            Assert.True(crane.WaitForExit(30000));
      }

      /// <summary>
      /// Crane does not wait for the caller it restarts, so this polls for the caller's record.
      /// </summary>
      private string CallerArguments(int seconds)
      {
         string path = Path.Combine(app, CALLED);
         // Each pass sleeps 100 ms, so a value of 10 allows up to 100 checks, about 10 seconds.
         // Trim strips the newline echo adds, and a record that never appears gives null.
         for (int i = 0; i < seconds * 10 && !File.Exists(path); i++)
            Thread.Sleep(100);
         return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
      }
   }
}
