/*
 * Plain data types: CleanTarget describes a cleanup category through its paths, services,
 * processes, age limit and optional delegates, CleanPath names one directory and pattern, and
 * CleanResult holds counts and a note.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;

namespace Cylelix.Core {
  public sealed class CleanPath {
    public string Dir, Pattern; public bool Recursive;
    /// <summary>
    /// By default the path matches every file and descends into subdirectories.
    /// </summary>
    public CleanPath(string dir, string pattern = "*", bool recursive = true) {
      Dir = dir; Pattern = pattern; Recursive = recursive;
    }
  }

  public sealed class CleanTarget {
    public string Id, Name, Description;
    public string Group = "sistema";
    public bool DefaultChecked = false;
    public bool QuickClean;
    public int MinAgeMinutes = 0;
    public string[] StopServices = new string[0];
    public string[] BlockingProcesses = new string[0];
    /// <summary>
    /// Defaults to an empty sequence, while CustomAnalyze and CustomClean have no default and stay
    /// null unless assigned.
    /// </summary>
    public Func<IEnumerable<CleanPath>> Paths = delegate { return new CleanPath[0]; };
    public Func<long> CustomAnalyze, CustomClean;
    public long LastSize; public int LastFiles; // preenchidos pela análise
  }

  public sealed class CleanResult {
    public long BytesFreed; public int FilesDeleted; public int FilesSkipped; public string Note;
  }
}
