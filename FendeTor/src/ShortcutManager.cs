/*
 * Creates and removes Windows .lnk shortcuts to an executable, either in a named subfolder of the
 * user's Start Menu Programs folder or on the user's desktop, using the Windows Script Host shell
 * object to write them. Each delete method rebuilds its path from the shortcut name plus ".lnk",
 * so it must get the same name and subfolder used at creation. The class keeps no state between
 * calls.
 */
using IWshRuntimeLibrary;
using System;
using System.IO;
using File = System.IO.File;

public static class ShortcutManager
{
    public static void CreateStartMenuShortcut(string exePath, string shortcutName, string subFolderName, string description = "")
    {
        string programsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Programs);

        string companyFolderStartMenuDirectory = Path.Combine(programsDirectory, subFolderName);
        Console.WriteLine("StartMenu Path " + companyFolderStartMenuDirectory);
        // CreateDirectory also builds any missing parent folders, so a nested subFolderName still
        // works.
        if (Directory.Exists(companyFolderStartMenuDirectory) == false)
        {
            Directory.CreateDirectory(companyFolderStartMenuDirectory);
        }

        string shortcutPath = Path.Combine(companyFolderStartMenuDirectory, shortcutName + ".lnk");

        WshShell shell = new WshShell();
        // Nothing reaches disk until Save below, and saving replaces any shortcut already at this
        // path.
        IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
        shortcut.Description = description; // The description of the shortcut
        shortcut.TargetPath = exePath;                 // The path of the file that will be launched when the shortcut is run
        // Running from the executable's own folder lets relative paths the program opens resolve
        // beside it.
        shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
        shortcut.Save();
    }

    public static void DeleteStartMenuShortcut(string shortcutName, string subFolderName)
    {
        string programsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Programs);

        string companyFolderStartMenuDirectory = Path.Combine(programsDirectory, subFolderName);

        var shortcutFilename = shortcutName + ".lnk";
        string filepath = Path.Combine(companyFolderStartMenuDirectory, shortcutFilename);
        Console.WriteLine("StartMenu Path " + filepath);

        // A missing Start Menu folder means there is nothing to delete, so the call does nothing.
        if (Directory.Exists(companyFolderStartMenuDirectory) == true)
        {
            if (File.Exists(filepath) == true)
                File.Delete(filepath);

            // The folder counts as empty when no top-level files remain after the delete.
            // Subfolders are not checked, and the recursive Delete removes them along with it.
            var isEmpty = true;
            var files = Directory.EnumerateFiles(companyFolderStartMenuDirectory);
            if(files != null)
            {
                foreach (var item in files)
                {
                    isEmpty = false;
                    break;
                }
            }

            if(isEmpty)
                Directory.Delete(companyFolderStartMenuDirectory, true);

        }
    }

    public static void CreateDesktopShortcut(string exePath, string shortcutName, string description = "")
    {
        string desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        Console.WriteLine("Desktop Path " + desktopDirectory);
        string shortcutPath = Path.Combine(desktopDirectory, shortcutName + ".lnk");
        WshShell shell = new WshShell();
        IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(shortcutPath);
        shortcut.Description = description; // The description of the shortcut
        shortcut.TargetPath = exePath;                 // The path of the file that will be launched when the shortcut is run
        shortcut.WorkingDirectory = Path.GetDirectoryName(exePath);
        shortcut.Save();
    }

    public static void DeleteDesktopShortcut(string shortcutName)
    {
        string desktopDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        var shortcutFilename = shortcutName + ".lnk";
        string filepath = Path.Combine(desktopDirectory, shortcutFilename);
        Console.WriteLine("Desktop Path " + filepath);
        {
            // A shortcut that is already gone is skipped without error.
            if (File.Exists(filepath) == true)
                File.Delete(filepath);
        }
    }
}
