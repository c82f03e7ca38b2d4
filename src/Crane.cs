/*
 * Replaces a calling program's files with those from an update folder once that program has
 * exited, then starts it again. Main reads five positional arguments and waits by polling the
 * caller's process id. It moves each update file into the executable's folder, renaming any file
 * it replaces to a .old backup, then deletes the backups, the update folder and the zip file. If
 * any step of the update throws, the backups are renamed back and newly added files are deleted.
 * An empty logPath means logging is off for the whole run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Crane
{
   class Crane
   {
      //arguments
      private const int CALLER_FILENAME = 0;
      private const int CALLER_PROCESS_ID = 1;
      private const int UPDATE_FOLDER_NAME = 2;
      private const int ZIP_FILENAME = 3;
      private const int LOG = 4;

      //log filename
      private const string LOG_FILENAME = "Crane.log";

      /// <summary>
      /// Fewer than five arguments ends the run silently, because index LOG (4) is the last one
      /// read.
      /// </summary>
      static void Main(string[] args)
      {
         //check whether it has the required number of arguments
         if (args.Length <= LOG)
            return;

         //get current execution path and file name
         string exePath = Path.GetDirectoryName(Assembly.
                                       GetExecutingAssembly().Location);

         //setup log file
         string logPath = "";

         // The fifth argument must parse as true or false, ignoring case; any other value stops
         // the updater before it waits or touches any file.
         try
         {
            if (Boolean.Parse(args[LOG]))
               logPath = Path.Combine(exePath, LOG_FILENAME);
         }
         catch (Exception)
         {
            logPath = "";
            return;
         }

         if (logPath != "")
         {
            // Each run begins with a date header and a blank line, added after earlier runs'
            // entries.
            File.AppendAllText(logPath, DateTime.Now.ToLongDateString(), Encoding.UTF8);
            File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
            File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
         }

         //get process id
         int pid = -1;

         try
         {
            // A non-numeric or out-of-range id ends the run before the update is applied.
            pid = Int32.Parse(args[CALLER_PROCESS_ID]);
         }
         catch (Exception)
         {
            if (logPath != "")
            {
               File.AppendAllText(logPath, "Process id exception", Encoding.UTF8);
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
            }

            return;
         }

         //wait for calling program to finish
         while (true)
         {
            try
            {
               // GetProcessById throws once no process has this id, which is the loop's only exit,
               // so files are replaced only after the caller has exited; until then it checks
               // every 500 ms.
               Process.GetProcessById(pid);
               Thread.Sleep(500);
            }
            catch (Exception)
            {
               //calling program closed, continue update
               break;
            }
         }

         //files the update adds, with no previous version to restore
         List<string> addedFiles = new List<string>();

         //apply update
         try
         {
            string updatePath = Path.Combine(exePath, args[UPDATE_FOLDER_NAME]);

            //move all files from update folder to root
            foreach (string file in Directory.GetFiles(
                                 updatePath, "*", SearchOption.AllDirectories))
            {
               // Only the file name is kept, so a file from a subfolder of the update lands
               // directly in the executable's folder.
               string filename = Path.GetFileName(file);
               string targetFilename = Path.Combine(exePath, filename);

               //back up the existing file before the move
               if (File.Exists(targetFilename))
                  File.Move(targetFilename, targetFilename + ".old");
               else
                  addedFiles.Add(targetFilename);

               // The rename to .old frees the target name, so this move does not collide; a file
               // with no earlier version is recorded in addedFiles so a rollback can delete it.
               File.Move(file, targetFilename);

               if (logPath != "")
               {
                  File.AppendAllText(logPath, "File updated: " + filename, Encoding.UTF8);
                  File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               }
            }

            //all files moved: the added files stay from here on
            addedFiles.Clear();

            //delete all files in root with the extension ".old"
            foreach (string file in Directory.GetFiles(exePath, "*.old"))
               File.Delete(file);

            //delete the update folder
            Directory.Delete(updatePath, true);

            //delete the update zip file
            File.Delete(Path.Combine(exePath, args[ZIP_FILENAME]));
         }
         catch (Exception e)
         {
            // Rollback for any exception thrown by the update steps above.
            if (logPath != "")
            {
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               File.AppendAllText(logPath, "Delete/move file exception", Encoding.UTF8);
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               File.AppendAllText(logPath, e.Message, Encoding.UTF8);
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
            }

            // Restoring has its own handler, so a failure here is logged and the run still goes on
            // to cleanup and restart.
            try
            {
               //restore backed up files
               foreach (string file in Directory.GetFiles(exePath, "*.old"))
               {
                  //removes the ".old" extension
                  string newFilename = file.Substring(0, file.Length - 
                                       ".old".Length);

                  //in case the file exist
                  File.Delete(newFilename);

                  // File.Move does not overwrite, so the update's copy is deleted first; for
                  // example app.dll.old becomes app.dll again.
                  File.Move(file, newFilename);

                  //loging
                  if (logPath != "")
                  {
                     File.AppendAllText(logPath, "Restoring: " + 
                                                Path.GetFileName(newFilename), Encoding.UTF8);
                     File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
                  }
               }

               //remove the files the update added
               foreach (string file in addedFiles)
                  File.Delete(file);
            }
            catch (Exception ex)
            {
               //logging
               if (logPath != "")
               {
                  File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
                  File.AppendAllText(logPath, "Delete/move file exception " + 
                                              "while restoring", Encoding.UTF8);
                  File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
                  File.AppendAllText(logPath, ex.Message, Encoding.UTF8);
                  File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               }
            }
         }

         //cleanup
         DeleteFile(exePath, "ChangeLog.txt", logPath);

         //restart caller program
         try
         {
            // The caller is started from the executable's folder with /updated as its argument,
            // whether or not the update was rolled back.
            using (Process p = new Process())
            {
               p.StartInfo.FileName = Path.Combine(exePath, args[CALLER_FILENAME]);
               p.StartInfo.Arguments = "/updated";
               p.Start();
            }
         }
         catch (Exception e)
         {
            if (logPath != "")
            {
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               File.AppendAllText(logPath, "Unable to start process", Encoding.UTF8);
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               File.AppendAllText(logPath, e.Message, Encoding.UTF8);
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
            }

            // Returning here skips the success entry, so the log ends with the start failure.
            return;
         }

         //notify update success
         if (logPath != "")
         {
            // This entry is written whenever the restart succeeds, including after a rollback.
            File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
            File.AppendAllText(logPath, "Update successful", Encoding.UTF8);
            File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
            File.AppendAllText(logPath, "--------------------------------------------------------", Encoding.UTF8);
            File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
         }
      }

      /// <summary>
      /// Deletes exePath\filename if it exists; a missing file is not an error, and an exception is
      /// only logged, so the restart that follows still runs.
      /// </summary>
      private static void DeleteFile(string exePath, string filename, string logPath)
      {
         try
         {
            string filePath = Path.Combine(exePath, filename);

            if (File.Exists(filePath))
            {
               File.Delete(filePath);

               if (logPath != "")
               {
                  File.AppendAllText(logPath, "File deleted: ChangeLog.txt", Encoding.UTF8);
                  File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               }
            }
         }
         catch (Exception e)
         {
            if (logPath != "")
            {
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               File.AppendAllText(logPath, "Unable to delete file", Encoding.UTF8);
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
               File.AppendAllText(logPath, e.Message, Encoding.UTF8);
               File.AppendAllText(logPath, Environment.NewLine, Encoding.UTF8);
            }
         }
      }
   }
}
