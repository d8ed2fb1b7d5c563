/*
 * Plain data holders: a GameCfg names one game's config file and holds a list of GameCfgChange
 * entries, plus an internal string-to-string Apply delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Cylelix.Core
{
    public sealed class GameCfgChange
    {
        public string Key, Label, Cur, Rec, Impact, Why;
        internal string NewRaw;
    }

    public sealed class GameCfg
    {
        public string Id, Game, Where, Path;
        public bool Running;
        public string BackupAt;
        public List<GameCfgChange> Changes = new List<GameCfgChange>();
        internal Func<string, string> Apply;
    }
}
