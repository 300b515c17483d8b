using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine is global state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MMO.Tests
{
    /// <summary>Each test gets a fresh engine and its own temporary PERSISTENT_DATA_PATH.</summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly string DataPath;

        protected GameTest()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "mmo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", DataPath);
            EngineHost.Reset();
        }

        public virtual void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}
