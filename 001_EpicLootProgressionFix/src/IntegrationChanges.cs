/*
 * Applies config changes at once, or stages them as apply/undo pairs while
 * OptionalIntegrations.Preparing holds an IntegrationPatches batch. Defer pairs each apply with an
 * undo that runs only if the apply started. ConfigValue stages a value change with autosave
 * suppressed and then stages a save. Save backs up the config file before writing, so undo can
 * restore its bytes and remove a directory the save created.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace EpicLootProgressionFix;

internal static class IntegrationChanges
{
    internal static void Defer(Action apply, Action undo)
    {
        IntegrationPatches changes = OptionalIntegrations.Preparing;
        if (changes is null)
        {
            apply();
            return;
        }

        // started is set before apply runs, so an apply that throws partway is still undone, while
        // changes the batch never reached are not.
        bool started = false;
        changes.Changes.Add(() => { started = true; apply(); });
        changes.Undo.Add(() => { if (started) undo(); });
    }

    internal static void ConfigValue(ConfigEntryBase entry, object value)
    {
        object original = entry.BoxedValue;
        // An unchanged value stages nothing, not even a save.
        if (Equals(original, value))
        {
            return;
        }

        Defer(() =>
        {
            // Autosave is off during the assignment, so the file is written only by the staged
            // Save, which backs it up first; the old setting is restored in finally.
            bool autosave = entry.ConfigFile.SaveOnConfigSet;
            try
            {
                entry.ConfigFile.SaveOnConfigSet = false;
                entry.BoxedValue = value;
            }
            finally
            {
                entry.ConfigFile.SaveOnConfigSet = autosave;
            }
        },
            () =>
            {
                bool autosave = entry.ConfigFile.SaveOnConfigSet;
                try
                {
                    entry.ConfigFile.SaveOnConfigSet = false;
                    entry.BoxedValue = original;
                }
                finally
                {
                    entry.ConfigFile.SaveOnConfigSet = autosave;
                }
            });
        Save(entry.ConfigFile);
    }

    internal static void Save(ConfigFile config)
    {
        IntegrationPatches changes = OptionalIntegrations.Preparing;
        if (changes is null)
        {
            config.Save();
            return;
        }

        // These locals are shared by the apply, undo and cleanup closures of this one call.
        string path = config.ConfigFilePath;
        string backup = null;
        bool writing = false;
        bool backupOwned = false;
        // Recorded when the save is staged, so undo removes the directory only if it did not exist
        // then and is now empty.
        bool hadDirectory = Directory.Exists(Path.GetDirectoryName(path));

        Defer(() =>
        {
            FileStream original = null;
            try
            {
                // A missing file or directory means there is no backup, and undo then deletes the
                // written file.
                original = File.OpenRead(path);
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }

            if (original is not null)
            {
                using (original)
                {
                    backup = path + ".initialization-" + Guid.NewGuid().ToString("N") + ".tmp";
                    using FileStream copy = new(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    // Set once the backup file exists, before copying, so a partial backup is
                    // still deleted later.
                    backupOwned = true;
                    original.CopyTo(copy);
                }
            }

            // Set before Save, so a save that throws partway is still undone.
            writing = true;
            config.Save();
        },
            () =>
            {
                if (writing)
                {
                    if (backup is not null)
                    {
                        // Identical bytes mean the save changed nothing, so the backup is dropped;
                        // otherwise it replaces the file, or is moved back if the file is gone.
                        if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(
                                File.ReadAllBytes(backup)))
                        {
                            File.Delete(backup);
                        }
                        else if (File.Exists(path))
                        {
                            File.Replace(backup, path, null);
                        }
                        else
                        {
                            File.Move(backup, path);
                        }
                        // The backup has been consumed, so neither undo nor cleanup deletes it.
                        backupOwned = false;
                    }
                    else
                    {
                        File.Delete(path);
                    }
                }

                // Covers a backup made before an error stopped the apply ahead of writing.
                if (backupOwned)
                {
                    File.Delete(backup);
                }
                if (!hadDirectory && Directory.Exists(Path.GetDirectoryName(path)) &&
                    Directory.GetFileSystemEntries(Path.GetDirectoryName(path)).Length == 0)
                {
                    Directory.Delete(Path.GetDirectoryName(path));
                }
            });

        // Deletes any backup that undo did not consume.
        changes.Cleanup.Add(() =>
        {
            if (backupOwned)
            {
                File.Delete(backup);
                backupOwned = false;
            }
        });
    }
}
