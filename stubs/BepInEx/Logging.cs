// Stand-in for BepInEx.Core logging (not the real assembly): ManualLogSource prints each line to
// the console in the loader's "[Level  :Source] text" layout.
// HOST-FACING: ManualLogSource.Lines keeps every formatted line logged through that source.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Warning = 4, Info = 16,
    }

    public class ManualLogSource
    {
        private readonly object _gate = new();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public List<string> Lines { get; } = new();

        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (_gate) Lines.Add(line);
            Console.WriteLine(line);
        }

        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
